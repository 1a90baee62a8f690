/*
 * Runs the real WinOcr through Importer.Import on a picture and a PDF drawn by Make, so these
 * tests need a working recognition engine. The image test checks the OCR state and the values read
 * from the Bakery text. The PDF test checks that the pages are read in order and that the merchant
 * and the invoice number come from the first page.
 */
using System;
using System.IO;
using Xunit;

namespace LorviRia.Tests
{
    /// <summary>WinOcr through IOcr, as Importer calls it for --lesen, --ablegen and the window.</summary>
    public class OcrTests
    {
        readonly string dir = Make.Dir();
        readonly IOcr ocr = new WinOcr();

        [Fact]
        public void Image_IsReadAndItsValuesRecognised()
        {
            var png = Make.Image(Path.Combine(dir, "bon.png"), Make.Bakery);
            var oc = Importer.Import(png, null, ocr, DateTime.Now, null);
            Assert.False(oc.Failed, oc.Message);
            Assert.Equal("Ok", oc.Beleg.OcrState);
            Assert.Contains("Bäckerei Müller GmbH", oc.Beleg.OcrText);
            Assert.Equal(new DateTime(2026, 3, 10), oc.Beleg.Date);
            Assert.Equal(12.5m, oc.Beleg.Gross);
        }

        [Fact]
        public void Pdf_IsReadPageByPage()
        {
            var pdf = Make.Pdf(Path.Combine(dir, "zwei.pdf"), Make.Electrics, Make.Bakery);
            var oc = Importer.Import(pdf, null, ocr, DateTime.Now, null);
            Assert.Equal("Ok", oc.Beleg.OcrState);
            var text = oc.Beleg.OcrText;
            Assert.Contains("Bäckerei Müller", text);
            // The first page's invoice number must come before the second page's text, so the
            // pages are joined in page order.
            Assert.True(text.IndexOf("RE-2026-0815", StringComparison.Ordinal) < text.IndexOf("Bäckerei Müller", StringComparison.Ordinal), text);
            Assert.Equal("RE-2026-0815", oc.Beleg.InvoiceNo);
            Assert.Equal("Elektro Schmidt KG", oc.Beleg.Merchant);
        }
    }
}
