/*
 * Recognizes text in image and PDF files with the Windows OCR engine. The constructor picks a
 * recognizer once, preferring a German one, and records whether it is available along with a
 * status text for the user. Recognize runs one file at a time under a lock and reads the whole
 * file into memory. PDFs are rendered page by page to PNG, up to MaxPages, and other files are
 * decoded as one image. Each bitmap is tried in four rotations, and the text with the best
 * plausibility score is kept. Errors other than cancellation become a failed OcrOutcome with a
 * readable message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace LorviRia
{
    /// <summary>
    /// OCR über Windows.Media.Ocr. Init ist mit [MethodImpl(NoInlining)] markiert,
    /// damit ein Fehler beim Laden der WinRT-Typen im Konstruktor abgefangen wird.
    /// </summary>
    public sealed class WinOcr : IOcr
    {
        /// <summary>
        /// Limits how many PDF pages are recognized per file; pages beyond this are only reported
        /// as a count appended to the text.
        /// </summary>
        public const int MaxPages = 5;

        // nur im Konstruktor gefüllt, danach unveränderlich
        private object engine;
        /// <summary>
        /// Set to true only when Init finds a recognizer; while false, Recognize returns status
        /// without touching the engine.
        /// </summary>
        private bool available;
        public bool Available { get { return available; } }

        /// <summary>
        /// Serializes Recognize so the single shared engine handles one file at a time.
        /// </summary>
        private readonly object gate = new object();
        private string status = "";
        public string Status { get { return status; } }

        /// <summary>
        /// Never throws: any exception from Init, including failure to load the WinRT types, leaves
        /// available false and puts the exception type and message into status.
        /// </summary>
        public WinOcr()
        {
            try
            {
                Init();
            }
            catch (Exception ex)
            {
                available = false;
                status = "Die Windows-Texterkennung ist auf diesem System nicht nutzbar ("
                       + ex.GetType().Name + ": " + ex.Message
                       + "). Mindestens Windows 10 Version 1809 wird benötigt.";
            }
        }

        /// <summary>
        /// Kept out of line so the WinRT types it uses are resolved when Init is called, inside the
        /// constructor's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Init()
        {
            OcrEngine e = null;
            string name = null;

            // The engine is chosen in this order: a language whose tag starts with "de", then the
            // user profile languages, then the first installed recognizer language. Each step runs
            // only if the previous one produced no engine.
            IReadOnlyList<Language> langs = OcrEngine.AvailableRecognizerLanguages;
            Language lang = langs.FirstOrDefault(l => l.LanguageTag.StartsWith(
                             "de", StringComparison.OrdinalIgnoreCase));
            if (lang != null)
            {
                e = OcrEngine.TryCreateFromLanguage(lang);
                name = lang.DisplayName;
            }
            if (e == null)
            {
                e = OcrEngine.TryCreateFromUserProfileLanguages();
                if (e != null) name = e.RecognizerLanguage.DisplayName;
            }
            if (e == null && langs.Count > 0)
            {
                e = OcrEngine.TryCreateFromLanguage(langs[0]);
                if (e != null) name = langs[0].DisplayName;
            }

            // With no recognizer at all, available stays false and status explains how to install
            // the language pack.
            if (e == null)
            {
                available = false;
                status = "Kein Texterkennungs-Sprachpaket installiert. Installieren Sie es unter "
                       + "Einstellungen > Zeit und Sprache > Sprache und Region > Deutsch > "
                       + "Sprachoptionen > Optionale Funktionen > Texterkennung. "
                       + "Bis dahin können Sie alle Felder von Hand eintragen.";
                return;
            }

            engine = e;
            available = true;
            // The engine may come from a fallback, so the language actually chosen is checked
            // here. If it is not German, the status warns that umlauts and ß may be misread.
            var de = e.RecognizerLanguage.LanguageTag.StartsWith("de",
                        StringComparison.OrdinalIgnoreCase);
            status = de
                ? "Texterkennung bereit (" + name + ")"
                : "Texterkennung bereit mit " + name + ". Das deutsche Sprachpaket fehlt: "
                  + "Umlaute und ß können falsch erkannt werden.";
        }

        public OcrOutcome Recognize(string path, Func<bool> cancel)
        {
            if (!available)
                return new OcrOutcome { Ok = false, Message = status };
            lock (gate)
            {
                try
                {
                    return RecognizeCore(path, cancel);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return new OcrOutcome { Ok = false, Message = Describe(ex) };
                }
            }
        }

        /// <summary>
        /// Turns exceptions into German messages. Access and IO errors are matched by type, and the
        /// listed HResult values by number. Anything else falls back to the raw exception message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
                return "Kein Zugriff auf die Datei.";
            if (ex is IOException)
                return "Die Datei ist nicht lesbar: " + ex.Message;
            if (ex.HResult == unchecked((int)0x80070056))
                return "Die PDF-Datei ist passwortgeschützt.";
            if (ex.HResult == unchecked((int)0x88982F50) || ex.HResult == unchecked((int)0x88982F60)
                || ex.HResult == unchecked((int)0x88982F8B))
                return "Das Bildformat wird von Windows nicht erkannt oder die Datei ist beschädigt.";
            return ex.Message;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private OcrOutcome RecognizeCore(string path, Func<bool> cancel)
        {
            // Datei in den Speicher lesen: PDF-Renderer und Bilddecoder schließen
            // Handles nicht zuverlässig, die Datei muss hinterher löschbar sein.
            byte[] bytes = ReadAll(path);
            // engine is set only when available is true, and Recognize checks that before calling
            // here.
            var eng = (OcrEngine)engine;
            var sb = new StringBuilder();
            int pages = 0;

            if (Files.IsPdf(path))
            {
                using (IRandomAccessStream ras = new MemoryStream(bytes).AsRandomAccessStream())
                {
                    PdfDocument doc = PdfDocument.LoadFromStreamAsync(ras).AsTask().GetAwaiter().GetResult();
                    if (doc.IsPasswordProtected)
                        return new OcrOutcome { Ok = false, Message = "Die PDF-Datei ist passwortgeschützt." };
                    // For example, a 12-page PDF renders pages 0 to 4, then appends a note that 7
                    // pages were not read.
                    uint count = Math.Min(doc.PageCount, MaxPages);
                    for (uint i = 0; i < count; i++)
                    {
                        // Cancellation is checked before each page, so an abort takes effect
                        // between pages.
                        if (cancel != null && cancel()) throw new OperationCanceledException();
                        byte[] png = RenderPage(doc, i, 2480);
                        using (IRandomAccessStream ps = new MemoryStream(png).AsRandomAccessStream())
                        {
                            string t = OcrStream(eng, ps, cancel);
                            // Pages with no recognized text add nothing, and a newline goes only
                            // between non-empty page texts.
                            if (t.Length > 0)
                            {
                                if (sb.Length > 0) sb.Append("\n");
                                sb.Append(t);
                            }
                        }
                        // Counts every rendered page, including those that yielded no text.
                        pages++;
                    }
                    if (doc.PageCount > MaxPages)
                        sb.Append("\n[Weitere Seiten (" + (doc.PageCount - MaxPages) + ") wurden nicht gelesen.]");
                }
            }
            else
            {
                // Any file that is not a PDF goes to the bitmap decoder as a single page; an
                // unsupported format fails there and is reported through Describe.
                using (IRandomAccessStream ras = new MemoryStream(bytes).AsRandomAccessStream())
                    sb.Append(OcrStream(eng, ras, cancel));
                pages = 1;
            }

            return new OcrOutcome { Ok = true, Text = sb.ToString(), Pages = pages };
        }

        /// <summary>
        /// Opens the file with ReadWrite and Delete sharing, so a file another process holds open
        /// can still be read. Files larger than Files.MaxBytes are rejected before the buffer is
        /// allocated.
        /// </summary>
        private static byte[] ReadAll(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                           FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length > Files.MaxBytes)
                    throw new IOException("Datei größer als 100 MB.");
                var ms = new MemoryStream((int)fs.Length);
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Scales the page to the requested width but caps the height at 8000 pixels. A 595 by 842
        /// page at width 2480 gets a scale of about 4.17, giving about 2480 by 3509. A 100 by 1000
        /// page would be 24800 tall, so its scale drops to 8 and it renders at 800 by 8000.
        /// </summary>
        private static byte[] RenderPage(PdfDocument doc, uint index, uint width)
        {
            using (PdfPage page = doc.GetPage(index))
            {
                double pw = page.Size.Width, ph = page.Size.Height;
                // Rejecting pages under one unit in either dimension keeps the width division and
                // the height cap away from zero.
                if (pw < 1 || ph < 1) throw new InvalidOperationException("Leere PDF-Seite.");
                double scale = width / pw;
                if (ph * scale > 8000) scale = 8000 / ph;
                var opt = new PdfPageRenderOptions
                {
                    DestinationWidth  = (uint)Math.Max(1, Math.Round(pw * scale)),
                    DestinationHeight = (uint)Math.Max(1, Math.Round(ph * scale)),
                    BackgroundColor   = Windows.UI.Colors.White
                };
                using (var ras = new InMemoryRandomAccessStream())
                {
                    page.RenderToStreamAsync(ras, opt).AsTask().GetAwaiter().GetResult();
                    // Rewinds after rendering so the copy starts at the first byte.
                    ras.Seek(0);
                    using (var mem = new MemoryStream())
                    {
                        ras.AsStreamForRead().CopyTo(mem);
                        return mem.ToArray();
                    }
                }
            }
        }

        /// <summary>Rendert die erste Seite eines PDFs als PNG (null, wenn nicht lesbar).</summary>
        public static byte[] PdfPreview(string path, uint width)
        {
            // Any failure, including password protection, an empty document or an oversized file,
            // yields null rather than an exception.
            try
            {
                using (IRandomAccessStream ras = new MemoryStream(ReadAll(path)).AsRandomAccessStream())
                {
                    PdfDocument doc = PdfDocument.LoadFromStreamAsync(ras).AsTask().GetAwaiter().GetResult();
                    if (doc.IsPasswordProtected || doc.PageCount == 0) return null;
                    return RenderPage(doc, 0, width);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a line's box as the union of its word rectangles. A line without words leaves x1
        /// below x0 and returns null, which OcrStream filters out.
        /// </summary>
        private static LineBox Box(OcrLine l)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue,
                   x1 = double.MinValue, y1 = double.MinValue;
            foreach (OcrWord wd in l.Words)
            {
                Windows.Foundation.Rect r = wd.BoundingRect;
                x0 = Math.Min(x0, r.X); y0 = Math.Min(y0, r.Y);
                x1 = Math.Max(x1, r.X + r.Width); y1 = Math.Max(y1, r.Y + r.Height);
            }
            if (x1 < x0) return null;
            return new LineBox { Text = l.Text, X = x0, Y = y0, W = x1 - x0, H = y1 - y0 };
        }

        private static string OcrStream(OcrEngine eng, IRandomAccessStream ras, Func<bool> cancel)
        {
            BitmapDecoder dec = BitmapDecoder.CreateAsync(ras).AsTask().GetAwaiter().GetResult();
            uint w0 = dec.PixelWidth, h0 = dec.PixelHeight;
            // Images larger than the engine's limit are shrunk to fit it. Images under 1000 pixels
            // on the longer side are enlarged, at most twofold and never past the limit; for
            // example, 600 by 400 becomes 1200 by 800.
            double lim = OcrEngine.MaxImageDimension;
            double scale = 1;
            if (Math.Max(w0, h0) > lim) scale = lim / Math.Max(w0, h0);
            else if (Math.Max(w0, h0) < 1000) scale = Math.Min(2, lim / Math.Max(w0, h0));

            // A higher plausibility score replaces the kept text. On a tie, the text with more
            // non-whitespace characters wins.
            string best = null;
            int bestScore = -1, bestLen = -1;
            foreach (BitmapRotation rot in new[] {
                BitmapRotation.None, BitmapRotation.Clockwise90Degrees,
                BitmapRotation.Clockwise270Degrees, BitmapRotation.Clockwise180Degrees })
            {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                BitmapTransform tr = new BitmapTransform
                {
                    ScaledWidth  = (uint)Math.Max(1, Math.Round(w0 * scale)),
                    ScaledHeight = (uint)Math.Max(1, Math.Round(h0 * scale)),
                    InterpolationMode = BitmapInterpolationMode.Fant,
                    Rotation = rot
                };
                // EXIF orientation is respected as well as the requested rotation, and the pixels
                // are converted to Bgra8 for the engine.
                SoftwareBitmap sb = dec.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, tr,
                        ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)
                    .AsTask().GetAwaiter().GetResult();
                try
                {
                    OcrResult res = eng.RecognizeAsync(sb).AsTask().GetAwaiter().GetResult();
                    List<LineBox> boxes = res.Lines.Select(Box).Where(b => b != null).ToList();
                    // Lines with word boxes go through LayoutBuilder; if no line has any, the raw
                    // line texts are joined with newlines.
                    string text = boxes.Count > 0 ? LayoutBuilder.BuildText(boxes)
                                                  : string.Join("\n", res.Lines.Select(l => l.Text));
                    int nonSpace = text.Count(c => !char.IsWhiteSpace(c));
                    int score = Extractor.Plausibility(text, DateTime.Now);
                    if (best == null || score > bestScore || (score == bestScore && nonSpace > bestLen))
                    {
                        best = text; bestScore = score; bestLen = nonSpace;
                    }
                    // A score of 3 or more stops trying the remaining rotations.
                    if (bestScore >= 3) break;
                }
                finally { sb.Dispose(); }
            }
            return best ?? "";
        }
    }
}
