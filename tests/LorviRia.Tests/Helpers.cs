/*
 * Makes the test material: two receipt texts, a fresh temporary folder, a PNG with text drawn on
 * it, a small PDF with one text page per entry, and a run of the command line with its console
 * output caught. The PDF is written by hand as a list of objects followed by an xref table. The
 * table's offsets are byte counts in Windows-1252, the same encoding the file is saved in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

// The command line writes to the console and the window reads the user's settings path from the
// environment, both shared by the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRia.Tests
{
    /// <summary>Files the tests make: folders, receipt texts, images and PDFs, and the command line's output.</summary>
    static class Make
    {
        public static readonly string[] Bakery =
        {
            "Bäckerei Müller GmbH", "Hauptstraße 12", "10115 Berlin", "Datum: 10.03.2026  14:32", "Bon-Nr. 4711",
            "Kaffee                   2,80", "Kuchen                   9,70", "Summe                   12,50",
            "MwSt 7 %  Netto 11,68  MwSt 0,82  Brutto 12,50", "Bar                     20,00", "Rückgeld                 7,50",
        };

        public static readonly string[] Electrics =
        {
            "Elektro Schmidt KG", "Industrieweg 5", "80331 München", "Rechnungsnummer: RE-2026-0815",
            "Rechnungsdatum: 02.02.2026", "Kabel 10 m              119,00", "Gesamtbetrag            119,00",
            "Nettobetrag 100,00  19 % MwSt 19,00",
        };

        public static string Dir()
        {
            // The GUID in format N gives 32 hex digits, so each call makes a new folder; the
            // folders are not removed here.
            var d = Path.Combine(Path.GetTempPath(), "lorviria-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The lines drawn black on white, turned clockwise by the given degrees.</summary>
        public static string Image(string path, string[] lines, int turn = 0)
        {
            // The height allows 30 pixels above and below plus 44 per line, so Bakery's 11 lines
            // make a picture of 900 by 544.
            using (var bmp = new Bitmap(900, 60 + lines.Length * 44))
            using (var g = Graphics.FromImage(bmp))
            using (var f = new Font("DejaVu Sans Mono", 20))
            {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], f, Brushes.Black, 30, 30 + i * 44);
                // Only 90 turns the picture; any other value leaves it upright.
                if (turn == 90) bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>A PDF with one page of Courier text per entry.</summary>
        public static string Pdf(string path, params string[][] pages)
        {
            // Objects are numbered from 1 in list order: the catalog is 1, the page tree 2 and the
            // font 3. Page i takes 4+2i, with its content stream at 5+2i, so two pages use objects
            // 4 to 7.
            var objs = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
            };
            for (int i = 0; i < pages.Length; i++)
            {
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                // Each line is shown with the ' operator, which moves down by the 18-point leading
                // before drawing, so the first line sits at 772. Backslashes and parentheses are
                // escaped as PDF strings require.
                var s = "BT /F1 14 Tf 50 790 Td 18 TL " + string.Join(" ", pages[i].Select(l => "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '")) + " ET";
                objs.Add("<< /Length " + Latin1.GetByteCount(s) + " >>\nstream\n" + s + "\nendstream");
            }
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // Every character is one byte in Windows-1252, so the byte count of the text so
                // far is the offset of the next object.
                offsets.Add(Latin1.GetByteCount(sb.ToString()));
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = Latin1.GetByteCount(sb.ToString());
            // The free entry for object 0, and each entry written after it, is exactly 20 bytes
            // long, as the xref format requires.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append(o.ToString("0000000000")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Latin1.GetBytes(sb.ToString()));
            return path;
        }

        static readonly Encoding Latin1 = Encoding.GetEncoding(1252);

        /// <summary>Runs the command line as the program does and returns its exit code and output.</summary>
        public static int Cli(out string output, params string[] args)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            // Console.Out is restored even when Cli.Run throws, so later tests write to the real
            // console again.
            try { return LorviRia.Cli.Run(args); }
            finally { Console.SetOut(old); output = w.ToString(); }
        }
    }
}
