/*
 * Checks the rules the jobs are built on, with no OCR and no command line: names from a
 * NameScheme, the CSV export's filter, what Extractor finds and how it scores text, rows built
 * from boxes, derived receipt values and editing, settings, paths under the archive root, the
 * register's backup, and the outcomes of filing. A fixed Now is passed wherever dates are judged,
 * so the results do not depend on the day the tests run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LorviRia.Tests
{
    /// <summary>The rules the jobs rest on: naming, export selection, recognition, register and archive.</summary>
    public class RulesTests
    {
        static readonly DateTime Now = new DateTime(2026, 12, 18);
        readonly string dir = Make.Dir();

        [Fact]
        public void NameScheme_PlaceholdersForMissingValuesAndReplacedCharacters()
        {
            // The folder template mixes both separators and holds .. and . segments; the result
            // shows those segments dropped and each remaining part turned into a folder level.
            var scheme = new NameScheme("{Datum}_{Haendler}_{Betrag}_{Nr}", @"{Jahr}\{Monat}/../.");
            var empty = new Beleg { No = 7 };
            Assert.Equal("kein-Datum_kein-Haendler_kein-Betrag_00007", scheme.FileName(empty));
            // Missing values become placeholders, the number is padded to five digits, and a
            // missing date fills both folder levels.
            Assert.Equal("kein-Datum" + Path.DirectorySeparatorChar + "kein-Datum", scheme.Folder(empty));

            var b = new Beleg { No = 1, Date = new DateTime(2026, 3, 10), Merchant = "A/B: \"C\" <D>?*|", Gross = 1234.5m };
            // Each of / : " < > ? * | becomes an underscore while spaces stay, and 1234.5 is
            // written 1234,50 with no thousands separator.
            Assert.Equal("2026-03-10_A_B_ _C_ _D_____1234,50_00001", scheme.FileName(b));
            Assert.Equal("2026" + Path.DirectorySeparatorChar + "03", scheme.Folder(b));
            Assert.Equal("", new NameScheme("", "").Folder(b));
            // Empty templates give no folder and a file name of date, merchant and amount, without
            // the number.
            Assert.Equal(scheme.FileName(b).Replace("_00001", ""), new NameScheme("", "").FileName(b));
        }

        [Fact]
        public void CsvSelect_BoundsIncludeTheirDay_UndatedAndUnstoredFollowTheOptions()
        {
            var items = new List<Beleg>
            {
                new Beleg { No = 3, Date = new DateTime(2026, 3, 31, 18, 0, 0), Status = BelegStatus.Abgelegt },
                new Beleg { No = 1, Date = new DateTime(2026, 3, 1), Status = BelegStatus.Abgelegt },
                new Beleg { No = 2, Date = new DateTime(2026, 2, 28), Status = BelegStatus.Abgelegt },
                new Beleg { No = 4, Date = new DateTime(2026, 4, 1), Status = BelegStatus.Abgelegt },
                new Beleg { No = 5, Status = BelegStatus.Abgelegt },
                new Beleg { No = 6, Date = new DateTime(2026, 3, 15), Status = BelegStatus.Geprueft },
            };
            var march = new CsvOptions { From = new DateTime(2026, 3, 1), To = new DateTime(2026, 3, 31) };
            // Both bounds take in their whole day, so number 3 at 18:00 on the last day counts.
            // Undated 5 and unstored 6 come in by default, and the result is in number order, not
            // list order.
            Assert.Equal(new[] { 1, 3, 5, 6 }, Csv.Select(items, march).Select(b => b.No));
            march.IncludeUndated = false;
            march.IncludeUnstored = false;
            Assert.Equal(new[] { 1, 3 }, Csv.Select(items, march).Select(b => b.No));
        }

        [Fact]
        public void Extract_MerchantInvoiceNumberAndCurrency()
        {
            // The heading RECHNUNG and the street line are passed over as merchant, and the
            // currency code beside Total gives CHF.
            var r = Extractor.Extract(string.Join("\n", "RECHNUNG", "Musterstraße 3", "Café Sonne AG", "Rechnungs-Nr.: 2026/117",
                "Datum 03.04.2026", "Total CHF 45,00"), Now);
            Assert.Equal("Café Sonne AG", r.Merchant);
            Assert.Equal("2026/117", r.InvoiceNo);
            Assert.Equal("CHF", r.Currency);
            Assert.Equal(45m, r.Gross);

            // A space as thousands separator is read, so 1 530,75 gives 1530.75; these two lines
            // give an empty merchant, not null.
            var en = Extractor.Extract("Invoice No. INV-88\nTotal 1 530,75 EUR\n", Now);
            Assert.Equal(1530.75m, en.Gross);
            Assert.Equal("INV-88", en.InvoiceNo);
            Assert.Equal("EUR", en.Currency);
            Assert.Equal("", en.Merchant);
        }

        [Fact]
        public void Extract_PrefersTheInvoiceDateAndTheTotalOverDueDateAndChange()
        {
            // The due date loses to the date on the line after Rechnungsdatum:, and Summe wins
            // over the larger Gegeben and the later Rückgeld. The net is 30,00 less 4,79, that is
            // 25,21.
            var r = Extractor.Extract(string.Join("\n", "Laden Nord", "Zahlbar bis 20.04.2026", "Rechnungsdatum:", "06.04.2026",
                "Summe 30,00", "Gegeben 50,00", "Rückgeld 20,00", "MwSt 19 % 4,79"), Now);
            Assert.Equal(new DateTime(2026, 4, 6), r.Date);
            Assert.Equal(30m, r.Gross);
            Assert.Equal(4.79m, r.VatTotal);
            Assert.Equal(25.21m, r.Net);
        }

        [Fact]
        public void Plausibility_ReceiptReachesThree_ReversedOrGarbledStaysBelow()
        {
            var text = string.Join("\n", Make.Bakery);
            // A real receipt scores at least 3, while the same text reversed, or a row of
            // look-alike marks, stays below 3.
            Assert.True(Extractor.Plausibility(text, Now) >= 3);
            Assert.True(Extractor.Plausibility(new string(text.Reverse().ToArray()), Now) < 3);
            Assert.True(Extractor.Plausibility("1l ,:. Il| ;' 0o ,, 'ı", Now) < 3);
        }

        [Fact]
        public void BuildText_JoinsBoxesOfOneRowAndKeepsRowsApart()
        {
            // Summe (Y 100, height 22) and 12,50 (Y 102) overlap in height and form one row,
            // ordered by X even though 12,50 is listed first. Bar 20,00 at Y 140 stays a row of
            // its own.
            var boxes = new List<LineBox>
            {
                new LineBox { Text = "12,50", X = 400, Y = 102, W = 60, H = 20 },
                new LineBox { Text = "Bar 20,00", X = 10, Y = 140, W = 90, H = 20 },
                new LineBox { Text = "Summe", X = 10, Y = 100, W = 70, H = 22 },
            };
            var lines = Txt.Lines(LayoutBuilder.BuildText(boxes));
            Assert.Equal(2, lines.Length);
            Assert.Equal("Summe 12,50", Txt.Collapse(lines[0]));
            Assert.Equal("Bar 20,00", lines[1]);
        }

        [Fact]
        public void Beleg_DerivedValuesAndCopyOfEditableValues()
        {
            // RatesText lists the rates rising. While the 7 % amount is unknown, VatTotal and Net
            // stay null and the receipt counts as incomplete.
            var b = new Beleg { Gross = 119m, Merchant = "X", Vat = { new VatPart { Rate = 19, Amount = 19m }, new VatPart { Rate = 7 } } };
            Assert.Equal("7;19", b.RatesText);
            Assert.Null(b.VatTotal);
            Assert.Null(b.Net);
            Assert.True(b.Incomplete);
            b.Vat[1].Amount = 0m;
            b.Date = Now;
            // Once every amount and the date are set, Net is 119 less 19 less 0, that is 100.
            Assert.Equal(100m, b.Net);
            Assert.False(b.Incomplete);

            // The copy has its own VAT parts, so changing them leaves b untouched, and Diff
            // reports one change for each edited field.
            var copy = b.CloneValues();
            copy.Vat[0].Amount = 1m;
            copy.Merchant = "Y";
            Assert.Equal(19m, b.Vat[0].Amount);
            Assert.Single(Editor.Diff(b, copy), c => c.Field == "MwSt-Betrag");
            Assert.Single(Editor.Diff(b, copy), c => c.Field == "Händler");
        }

        [Fact]
        public void Config_MissingOrDamagedFileGivesDefaults_SavedValuesComeBack()
        {
            var path = Path.Combine(dir, "k", "einstellungen.xml");
            // The file does not exist yet, so Load returns defaults; Save then writes into folder
            // k, which the later Load shows was created.
            var c = Config.Load(path);
            Assert.Equal("", c.Root);
            Assert.True(c.Recurse);
            Assert.Equal(NameScheme.DefaultFile, c.FileTemplate);

            c.Root = dir; c.Recurse = false; c.FileTemplate = "{Nr}"; c.FolderTemplate = "";
            c.Save(path);
            var back = Config.Load(path);
            Assert.Equal(dir, back.Root);
            Assert.False(back.Recurse);
            Assert.Equal("00004", back.Scheme.FileName(new Beleg { No = 4 }));
            Assert.Equal("", back.FolderTemplate);

            // An unreadable file also gives defaults instead of an error.
            File.WriteAllText(path, "<lorviria><root>");
            Assert.Equal("", Config.Load(path).Root);
        }

        [Fact]
        public void Files_RelativePathsStayUnderTheRoot()
        {
            char s = Path.DirectorySeparatorChar;
            Assert.Equal(Path.Combine(dir, "2026", "a.pdf"), Files.SafeCombineUnder(dir, "2026" + s + "a.pdf"));
            // A parent step, a rooted path, an empty segment, a drive-relative name and an empty
            // path are each refused with ArgumentException.
            foreach (var bad in new[] { ".." + s + "a.pdf", s + "a.pdf", "2026" + s + s + "a.pdf", "C:a.pdf", "" })
                Assert.Throws<ArgumentException>(() => Files.SafeCombineUnder(dir, bad));
            // A trailing separator on the root makes no difference, and a sibling folder that only
            // shares the root's name as a prefix is not inside it.
            Assert.True(Files.IsInside(Path.Combine(dir, "x"), dir + s));
            Assert.False(Files.IsInside(dir + "2", dir));
        }

        [Fact]
        public void Register_DamagedListFallsBackToItsBackup()
        {
            var path = Register.PathIn(dir);
            var reg = new Register { Path = path };
            reg.Items.Add(new Beleg { No = 1, Sha256 = "eins" });
            reg.Save();
            reg.Items.Add(new Beleg { No = 2, Sha256 = "zwei" });
            reg.Save();                                   // the first state is now the .bak
            File.WriteAllText(path, "<belegbox><beleg");

            string warning;
            // With the main file broken, Load falls back to the backup and warns about it. The
            // register can still be saved, and NextNo is 2 because the backup holds only number 1.
            var loaded = Register.Load(path, out warning);
            Assert.Contains("Sicherungsdatei", warning);
            Assert.Equal(new[] { "eins" }, loaded.Items.Select(b => b.Sha256));
            Assert.True(loaded.CanSave);
            Assert.Equal(2, loaded.NextNo);
        }

        [Fact]
        public void EditorApply_InvalidInputLeavesTheReceiptUnchanged()
        {
            var b = new Beleg { Gross = 10m, Merchant = "Alt", Vat = { new VatPart { Rate = 19, Amount = 1.6m, Computed = true } } };
            string error;
            var input = new EditInput { Date = "31.02.2026", Gross = "20,00", Rates = "19", Merchant = "Neu" };
            // The invalid 31.02.2026 makes Apply fail with that input named in the error, and none
            // of the other fields are taken over.
            Assert.False(Editor.Apply(b, input, Now, out error));
            Assert.Contains("31.02.2026", error);
            Assert.Equal("Alt", b.Merchant);
            Assert.Equal(10m, b.Gross);

            input.Date = "01.12.2026";
            Assert.True(Editor.Apply(b, input, Now, out error));
            // The computed 19 % part follows the new gross: 20,00 × 19 / 119 = 3.193..., which
            // gives 3.19. The currency is set to EUR.
            Assert.Equal(3.19m, b.VatTotal);
            Assert.Equal("EUR", b.Currency);
        }

        [Fact]
        public void ArchiveStore_RefusesAChangedOriginalAndASecondCopy_RenameKeepsANumberedName()
        {
            var root = Path.Combine(dir, "A");
            var src = Path.Combine(dir, "bon.png");
            File.WriteAllText(src, "eins");
            var reg = new Register { Path = Register.PathIn(root) };
            Beleg existing;
            var first = new Beleg { SourcePath = src, Sha256 = Files.Sha256(src, null), Merchant = "M" };
            var second = new Beleg { SourcePath = src, Sha256 = first.Sha256 };
            reg.TryAdd(first, out existing);
            reg.Items.Add(second);
            // Storing the same receipt again gives AlreadyStored, another entry with the same hash
            // gives Duplicate, and a source inside the archive gives InsideArchive.
            Assert.Equal(StoreOutcome.Stored, Archive.Store(first, root, new Config().Scheme, reg, Now).Outcome);
            Assert.Equal(StoreOutcome.AlreadyStored, Archive.Store(first, root, new Config().Scheme, reg, Now).Outcome);
            Assert.Equal(StoreOutcome.Duplicate, Archive.Store(second, root, new Config().Scheme, reg, Now).Outcome);
            Assert.Equal(StoreOutcome.InsideArchive, Archive.Store(new Beleg { SourcePath = Path.Combine(root, first.StoredRel) }, root, new Config().Scheme, reg, Now).Outcome);

            // Once the source's content has changed, it no longer matches second's hash, so Store
            // gives SourceChanged. First keeps its copy under the name built with no date and no
            // amount, with the extension taken from the source.
            File.WriteAllText(src, "zwei");
            second.Status = BelegStatus.Neu;
            var r = Archive.Store(second, root, new Config().Scheme, reg, Now);
            Assert.Equal(StoreOutcome.SourceChanged, r.Outcome);
            Assert.Equal("kein-Datum" + Path.DirectorySeparatorChar + "kein-Datum_M_kein-Betrag.png", first.StoredRel);

            // Same values as the first: filed under a numbered name, which a rename keeps.
            var third = new Beleg { SourcePath = src, Sha256 = Files.Sha256(src, null), Merchant = "M" };
            reg.TryAdd(third, out existing);
            Assert.Equal(StoreOutcome.Stored, Archive.Store(third, root, new Config().Scheme, reg, Now).Outcome);
            var numbered = third.StoredRel;
            // The first copy already uses the plain name, so (2) is added before the extension.
            Assert.EndsWith("kein-Datum_M_kein-Betrag (2).png", numbered);
            Assert.Equal("Name unverändert.", Archive.Rename(third, root, new Config().Scheme).Message);
            Assert.Equal(numbered, third.StoredRel);
        }
    }
}
