/*
 * Runs the command-line jobs through Make.Cli, which catches what Cli.Run writes to the console,
 * and checks each exit code and the lines printed. Every test works in a folder of its own and
 * points --konfig at a settings file inside it. The cases here expect 0 for success, 1 when
 * --ablegen meets receipts already filed, and 2 for an unknown option, an unsupported file, a
 * changed copy or a CSV file that already exists. FiledArchive builds an archive through Register
 * and Archive directly, so --pruefen is checked against copies that no command-line run filed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LorviRia.Tests
{
    /// <summary>Each command-line job, run through Cli.Run on files made here.</summary>
    public class CliTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh temporary folder.
        /// </summary>
        readonly string dir = Make.Dir();
        string Konfig { get { return Path.Combine(dir, "einstellungen.xml"); } }

        [Fact]
        public void HelpVersionAndUnknownOption()
        {
            string o;
            Assert.Equal(0, Make.Cli(out o, "--help"));
            Assert.StartsWith("LorviRia 1.1.1 - Belege einlesen", o);
            Assert.Equal(0, Make.Cli(out o, "--version"));
            Assert.Equal("LorviRia 1.1.1", o.Trim());
            // An unknown option gives exit code 2, with the message first and the usage text after
            // it.
            Assert.Equal(2, Make.Cli(out o, "--gibtsnicht"));
            Assert.StartsWith("Unbekannte Option: --gibtsnicht", o);
            Assert.Contains("Aufruf:", o);
        }

        [Fact]
        public void Text_PrintsRecognisedValuesOrAsksForManualEntry()
        {
            var f = Path.Combine(dir, "beleg.txt");
            File.WriteAllLines(f, Make.Bakery);
            string o;
            Assert.Equal(0, Make.Cli(out o, "--text", f, "--konfig", Konfig));
            // These values come from Make.Bakery: the net 11,68 is the gross 12,50 less the VAT
            // 0,82, and the invoice number is taken from the line Bon-Nr. 4711.
            Assert.Contains("Datum:       10.03.2026", o);
            Assert.Contains("Händler:     Bäckerei Müller GmbH", o);
            Assert.Contains("Brutto:      12,50 EUR", o);
            Assert.Contains("MwSt-Satz:   7 %", o);
            Assert.Contains("MwSt-Betrag: 0,82", o);
            Assert.Contains("Netto:       11,68", o);
            Assert.Contains("Rechnungsnr: 4711", o);

            // A text with no date and no amount still exits with 0, and each missing value is
            // printed as not recognised together with a hint.
            File.WriteAllText(f, "*** --- ***\n");
            Assert.Equal(0, Make.Cli(out o, "--text", f, "--konfig", Konfig));
            Assert.Contains("Datum:       (nicht erkannt)", o);
            Assert.Contains("Brutto:      (nicht erkannt)", o);
            Assert.Contains("Hinweis:     Kein Datum erkannt", o);
            Assert.Contains("Hinweis:     Kein Betrag erkannt", o);
        }

        [Fact]
        public void Lesen_ReadsATurnedImageAndSkipsText()
        {
            var png = Make.Image(Path.Combine(dir, "quer.png"), Make.Bakery, 90);
            string o;
            // The turned image can only be read when recognition is ready, which --ocr-status
            // checks first; --mit-text adds the recognised text after the values.
            Assert.Equal(0, Make.Cli(out o, "--ocr-status"));
            Assert.StartsWith("Texterkennung bereit (", o);
            Assert.Equal(0, Make.Cli(out o, "--lesen", png, "--mit-text", "--konfig", Konfig));
            Assert.Contains("Datum:       10.03.2026", o);
            Assert.Contains("Händler:     Bäckerei Müller GmbH", o);
            Assert.Contains("Brutto:      12,50 EUR", o);
            Assert.Contains("--- erkannter Text ---", o);

            var txt = Path.Combine(dir, "notiz.txt");
            File.WriteAllText(txt, "Summe 1,00");
            // A text file given to --lesen is skipped with a message, and the run exits with 2.
            Assert.Equal(2, Make.Cli(out o, "--lesen", txt, "--konfig", Konfig));
            Assert.Contains("übersprungen: " + txt + ": Dateityp wird nicht unterstützt", o);
        }

        [Fact]
        public void Ablegen_FilesCopiesUnderTheSchemeOnce()
        {
            var png = Make.Image(Path.Combine(dir, "a.png"), Make.Bakery);
            var pdf = Make.Pdf(Path.Combine(dir, "b.pdf"), Make.Electrics);
            var root = Path.Combine(dir, "A");
            string o;
            // The copies are named date_merchant_gross inside a folder for the year, and the
            // register is written into the archive root.
            Assert.Equal(0, Make.Cli(out o, "--ablegen", png, pdf, "--ablage", root, "--konfig", Konfig));
            Assert.Contains("2 Kopie(n) abgelegt, 0 schon vorhanden, 0 Fehler.", o);
            Assert.True(File.Exists(Path.Combine(root, "2026", "2026-03-10_Bäckerei Müller GmbH_12,50.png")), o);
            Assert.True(File.Exists(Path.Combine(root, "2026", "2026-02-02_Elektro Schmidt KG_119,00.pdf")), o);
            Assert.True(File.Exists(Path.Combine(root, "BelegBox-Register.xml")));

            // Running again with the same files stores nothing: each file is matched to its entry,
            // numbered in the order the files were first given, and the exit code is 1.
            Assert.Equal(1, Make.Cli(out o, "--ablegen", png, pdf, "--ablage", root, "--konfig", Konfig));
            Assert.Contains("a.png: schon erfasst als Beleg 00001", o);
            Assert.Contains("b.pdf: schon erfasst als Beleg 00002", o);
        }

        /// <summary>Two receipts filed through Archive.Store, as --ablegen does, and the register saved.</summary>
        string FiledArchive()
        {
            var root = Path.Combine(dir, "A");
            // Both receipts share the same date and the gross 10, so the default scheme files them
            // as 2026/2026-01-05_kasse_10,00.pdf and 2026/2026-01-05_werkstatt_10,00.pdf.
            var reg = new Register { Path = Register.PathIn(root) };
            foreach (var name in new[] { "kasse", "werkstatt" })
            {
                var src = Path.Combine(dir, name + ".pdf");
                File.WriteAllText(src, "Inhalt " + name);
                var b = new Beleg { SourcePath = src, SourceName = name + ".pdf", Sha256 = Files.Sha256(src, null), Merchant = name, Gross = 10m, Date = new DateTime(2026, 1, 5) };
                Beleg existing;
                Assert.True(reg.TryAdd(b, out existing));
                Assert.Equal(StoreOutcome.Stored, Archive.Store(b, root, new Config().Scheme, reg, DateTime.UtcNow).Outcome);
            }
            reg.Save();
            return root;
        }

        [Fact]
        public void Pruefen_NamesTheChangedCopy()
        {
            var root = FiledArchive();
            string o;
            Assert.Equal(0, Make.Cli(out o, "--pruefen", "--ablage", root, "--konfig", Konfig));
            Assert.Contains("2 abgelegte Belege geprüft: 2 in Ordnung, 0 mit Problem.", o);

            // Appending one byte to the copy is enough for --pruefen to report it as changed, with
            // its number and its path relative to the root, and to exit with 2.
            File.AppendAllText(Path.Combine(root, "2026", "2026-01-05_werkstatt_10,00.pdf"), "!");
            Assert.Equal(2, Make.Cli(out o, "--pruefen", "--ablage", root, "--konfig", Konfig));
            Assert.Contains("Beleg 00002: Datei wurde verändert (2026" + Path.DirectorySeparatorChar + "2026-01-05_werkstatt_10,00.pdf)", o);
        }

        [Fact]
        public void Csv_WritesTheSelectionAndKeepsAnExistingFile()
        {
            var root = Path.Combine(dir, "A");
            var reg = new Register { Path = Register.PathIn(root) };
            // The merchant holds a quote and a semicolon, so its CSV field is put in quotes with
            // the inner quotes doubled.
            reg.Items.Add(new Beleg { No = 1, Sha256 = "a1", Date = new DateTime(2026, 3, 10), Gross = 12.5m, Merchant = "Café \"Sonne\"; Mitte",
                Status = BelegStatus.Abgelegt, StoredRel = "x.png", Vat = { new VatPart { Rate = 7, Amount = 0.82m } } });
            // This entry has no stored copy, so its row is expected to show nicht abgelegt.
            reg.Items.Add(new Beleg { No = 2, Sha256 = "b2", Date = new DateTime(2026, 2, 2), Gross = 119m, Merchant = "Elektro" });
            reg.Save();
            var csv = Path.Combine(dir, "out.csv");
            string o;
            Assert.Equal(0, Make.Cli(out o, "--csv", csv, "--ablage", root, "--konfig", Konfig));
            Assert.Contains("2 Beleg(e) nach", o);
            var bytes = File.ReadAllBytes(csv);
            // The file must start with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            var rows = File.ReadAllLines(csv, Encoding.UTF8);
            Assert.Equal(3, rows.Length);
            Assert.StartsWith("Nr;Belegdatum;Händler;", rows[0]);
            Assert.StartsWith("00001;10.03.2026;\"Café \"\"Sonne\"\"; Mitte\";;12,50;7;0,82;11,68;EUR;;;abgelegt;x.png;", rows[1]);
            Assert.Contains(";nicht abgelegt;", rows[2]);

            Assert.Equal(2, Make.Cli(out o, "--csv", csv, "--ablage", root, "--konfig", Konfig));
            Assert.Contains("Die Datei existiert schon", o);

            // --von 01.03.2026 drops the February receipt and --ueberschreiben replaces the file,
            // which leaves the header and one row.
            Assert.Equal(0, Make.Cli(out o, "--csv", csv, "--ablage", root, "--von", "01.03.2026", "--ueberschreiben", "--konfig", Konfig));
            Assert.Equal(2, File.ReadAllLines(csv).Length);
        }
    }
}
