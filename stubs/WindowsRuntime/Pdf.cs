/*
 * Stand-in for the parts of Windows.Data.Pdf that LorviRia's WinOcr calls. Off Windows the work is
 * handed to Debian's poppler-utils: pdfinfo gives the page count, the page sizes and whether a
 * password is needed, and pdftoppm renders a page to PNG at the asked size.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
    }

    public sealed class PdfDocument
    {
        readonly byte[] data;

        public bool IsPasswordProtected { get; private set; }
        public uint PageCount { get; private set; }

        PdfDocument(byte[] bytes)
        {
            data = bytes;
            string info = null, error = null;
            if (InTemp(file => Tool.Run("pdfinfo", new[] { file }, out info, out error)) != 0)
            {
                if (error.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new InvalidDataException("Die PDF-Datei ist nicht lesbar: " + error.Trim());
                IsPasswordProtected = true;
                return;
            }
            PageCount = uint.Parse(Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value, CultureInfo.InvariantCulture);
        }

        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream stream)
        {
            return new Done<PdfDocument>(() => new PdfDocument(((InMemoryRandomAccessStream)stream).ReadAll()));
        }

        /// <summary>The page's size in device-independent pixels (1/96 inch), turned as the page
        /// is shown.</summary>
        public PdfPage GetPage(uint index)
        {
            string n = (index + 1).ToString(CultureInfo.InvariantCulture), info = null, error = null;
            if (InTemp(file => Tool.Run("pdfinfo", new[] { "-f", n, "-l", n, file }, out info, out error)) != 0)
                throw new InvalidDataException("Die PDF-Seite ist nicht lesbar: " + error.Trim());
            var size = Regex.Match(info, @"size:\s*([\d.]+) x ([\d.]+) pts");
            var rot = Regex.Match(info, @"rot:\s*(\d+)");
            double w = double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72;
            double h = double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72;
            bool turned = rot.Success && (rot.Groups[1].Value == "90" || rot.Groups[1].Value == "270");
            return new PdfPage(this, index + 1, turned ? new Size(h, w) : new Size(w, h));
        }

        /// <summary>Hands a temporary copy of the document to work, in a folder of its own that
        /// is deleted afterwards.</summary>
        internal T InTemp<T>(Func<string, T> work)
        {
            string dir = Tool.TempDir();
            try
            {
                string file = Path.Combine(dir, "beleg.pdf");
                File.WriteAllBytes(file, data);
                return work(file);
            }
            finally { Tool.Delete(dir); }
        }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly PdfDocument doc;
        readonly uint number;

        public Size Size { get; private set; }

        internal PdfPage(PdfDocument document, uint pageNumber, Size size) { doc = document; number = pageNumber; Size = size; }

        /// <summary>Writes the page as PNG at the asked size into the stream, which is left at its
        /// end.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream stream, PdfPageRenderOptions options)
        {
            return new Done<bool>(() =>
            {
                string n = number.ToString(CultureInfo.InvariantCulture);
                byte[] png = doc.InTemp(file =>
                {
                    string output, error, prefix = Path.Combine(Path.GetDirectoryName(file), "seite");
                    if (Tool.Run("pdftoppm", new[] { "-f", n, "-l", n, "-png", "-singlefile",
                            "-scale-to-x", options.DestinationWidth.ToString(CultureInfo.InvariantCulture),
                            "-scale-to-y", options.DestinationHeight.ToString(CultureInfo.InvariantCulture), file, prefix },
                            out output, out error) != 0)
                        throw new InvalidDataException("Die PDF-Seite konnte nicht gezeichnet werden: " + error.Trim());
                    return File.ReadAllBytes(prefix + ".png");
                });
                ((InMemoryRandomAccessStream)stream).Inner.Write(png, 0, png.Length);
                return true;
            });
        }

        public void Dispose() { }
    }
}
