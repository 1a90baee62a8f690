/*
 * Stand-in for the parts of Windows.Media.Ocr that LorviRia's WinOcr calls. Off Windows the text
 * is recognised by tesseract (Debian's tesseract-ocr with its language packs): the languages are
 * those tesseract has installed, and each recognised word comes back with its bounding box from
 * tesseract's TSV output. Without tesseract no language is available.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        public string Text { get; internal set; }
        public Rect BoundingRect { get; internal set; }
    }

    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; internal set; }
        public string Text { get { return string.Join(" ", Words.Select(w => w.Text)); } }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public sealed class OcrEngine
    {
        /// <summary>Longest side of a picture passed to RecognizeAsync.</summary>
        public static uint MaxImageDimension { get { return 10000; } }

        public Language RecognizerLanguage { get; private set; }

        OcrEngine(Language language) { RecognizerLanguage = language; }

        /// <summary>The languages tesseract lists, each with the tag of the language it names
        /// ("deu" gives "de"); empty when tesseract is not installed.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                string output, error;
                try
                {
                    if (Tool.Run("tesseract", new[] { "--list-langs" }, out output, out error) != 0) return new Language[0];
                }
                catch (System.ComponentModel.Win32Exception) { return new Language[0]; }
                var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
                return output.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0 && l != "osd")
                    .Select(code =>
                    {
                        var c = cultures.FirstOrDefault(x => x.ThreeLetterISOLanguageName == code && x.Name.Length > 0);
                        return new Language(c != null ? c.Name : code, code);
                    }).ToList();
            }
        }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            return AvailableRecognizerLanguages.Any(l => l.Code == language.Code) ? new OcrEngine(language) : null;
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            string mine = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var lang = AvailableRecognizerLanguages.FirstOrDefault(l => l.LanguageTag.StartsWith(mine, StringComparison.OrdinalIgnoreCase));
            return lang == null ? null : new OcrEngine(lang);
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Done<OcrResult>(() =>
            {
                string dir = Tool.TempDir();
                try
                {
                    string png = Path.Combine(dir, "bild.png");
                    bitmap.Bitmap.Save(png, ImageFormat.Png);
                    // Lines are read across only and whole, as the Windows engine does: the page
                    // is one column of lines (psm 4), so wide gaps don't split a line into
                    // blocks; turned text is left to the caller's rotations.
                    string tsv, error;
                    if (Tool.Run("tesseract", new[] { png, "stdout", "-l", RecognizerLanguage.Code, "--psm", "4", "-c", "textord_tabfind_vertical_text=0", "tsv" }, out tsv, out error) != 0)
                        throw new InvalidOperationException("Texterkennung fehlgeschlagen: " + error.Trim());
                    return new OcrResult { Lines = ParseTsv(tsv) };
                }
                finally { Tool.Delete(dir); }
            });
        }

        /// <summary>Word rows (level 5) grouped into lines by page, block, paragraph and line
        /// number, in tesseract's reading order.</summary>
        static List<OcrLine> ParseTsv(string tsv)
        {
            var lines = new List<OcrLine>();
            var words = new List<OcrWord>();
            string key = null;
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var c = row.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                string k = c[1] + "/" + c[2] + "/" + c[3] + "/" + c[4];
                if (k != key && words.Count > 0) { lines.Add(new OcrLine { Words = words }); words = new List<OcrWord>(); }
                key = k;
                words.Add(new OcrWord
                {
                    Text = c[11].Trim(),
                    BoundingRect = new Rect(double.Parse(c[6], CultureInfo.InvariantCulture), double.Parse(c[7], CultureInfo.InvariantCulture),
                        double.Parse(c[8], CultureInfo.InvariantCulture), double.Parse(c[9], CultureInfo.InvariantCulture)),
                });
            }
            if (words.Count > 0) lines.Add(new OcrLine { Words = words });
            return lines;
        }
    }
}
