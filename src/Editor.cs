/*
 * Checks the text fields of a manual correction (date, gross, VAT rates, VAT amount and currency)
 * and writes them into a Beleg only when every check passes, so a rejected input never leaves a
 * half-updated receipt. Apply relies on ParseDate and ParseRates and then builds the VAT split
 * from the rate count, the given amount and the receipt's current parts. Diff compares two Beleg
 * objects as formatted strings and lists only the fields that differ. AppendLog writes that list
 * as one pipe-separated line per change into a text log inside the given root folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorviRia
{
    /// <summary>Die Texte der Eingabefelder, so wie MainForm.ReadFields sie liest.</summary>
    public sealed class EditInput
    {
        public string Date, Gross, Rates, VatAmount, Merchant, InvoiceNo, Category, Note, Currency;
    }

    /// <summary>
    /// Validierung und Anwendung manueller Korrekturen an Belegdaten sowie das Korrekturprotokoll.
    /// </summary>
    public static class Editor
    {
        /// <summary>Datum wie der Detektor oder in einem der festen Formate (z. B. 10.03.2026 oder 10.03.26);
        /// leer = kein Datum, unplausible Daten werden abgelehnt.</summary>
        public static bool ParseDate(string s, DateTime now, out DateTime? date, out string error)
        {
            date = null;
            error = null;
            // A null input becomes empty, and empty or whitespace-only input succeeds with date
            // null, which clears the date.
            s = (s ?? "").Trim();
            if (s.Length == 0) return true;
            var hits = Dates.Find(new[] { s }, now);
            // The detector's result counts only if there is exactly one hit and its text is the
            // whole input apart from surrounding whitespace. Regex.Escape makes the dots in that
            // text literal, so input with extra words falls through to the fixed formats.
            if (hits.Count == 1 && Regex.IsMatch(s, @"^\s*" + Regex.Escape(hits[0].Text) + @"\s*$"))
            { date = hits[0].Date; return true; }
            DateTime d;
            var fmts = new[] { "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "yyyy-MM-dd", "d/M/yyyy" };
            // A parsed date must still pass Dates.Plausible against now. For example, "1.3.26"
            // matches d.M.yy, and the result is then checked like any other date.
            if (DateTime.TryParseExact(s, fmts, Fmt.Inv, DateTimeStyles.None, out d) && Dates.Plausible(d, now))
            { date = d; return true; }
            error = "Das Datum '" + s + "' ist ungültig oder liegt zu weit in der Zukunft. Format: TT.MM.JJJJ.";
            return false;
        }

        /// <summary>MwSt-Saetze mit Komma, Semikolon, Schraegstrich, Plus oder Leerzeichen trennen, auf 0-30 %
        /// begrenzen, je Wert einmal. Leer = keine.</summary>
        public static bool ParseRates(string s, out List<decimal> rates, out string error)
        {
            rates = new List<decimal>();
            error = null;
            s = (s ?? "").Trim();
            if (s.Length == 0) return true;
            // Percent signs become spaces before splitting, so "7%;19 %" becomes "7 ;19  " and
            // yields the tokens 7 and 19. Runs of separators count as one and empty tokens are
            // dropped.
            foreach (string t in Regex.Split(s.Replace("%", " "), @"[;/,+ ]+").Where(t => t.Length > 0))
            {
                decimal? v = Amounts.Parse(t.Replace("%", ""));
                // The allowed range includes both ends, 0 and 30, and the error quotes the
                // offending token.
                if (!v.HasValue || v.Value < 0 || v.Value > 30)
                {
                    error = "Der MwSt-Satz '" + t + "' ist ungültig. Beispiele: 19 oder 7 oder 7;19.";
                    return false;
                }
                // Duplicates are dropped and first-seen order is kept, so "19;19" gives a single
                // rate of 19.
                if (!rates.Contains(v.Value)) rates.Add(v.Value);
            }
            return true;
        }

        /// <summary>Wendet eine manuelle Korrektur auf einen Beleg an. Bei ungueltiger Eingabe bleibt
        /// der Beleg unveraendert.</summary>
        public static bool Apply(Beleg b, EditInput e, DateTime now, out string error)
        {
            error = null;
            DateTime? date;
            // Every check returns before any field of b is written. All assignments come at the
            // end of the method.
            if (!ParseDate(e.Date, now, out date, out error)) return false;
            decimal? gross = null;
            if (!string.IsNullOrWhiteSpace(e.Gross))
            {
                gross = Amounts.Parse(e.Gross);
                if (!gross.HasValue) { error = "Der Bruttobetrag '" + e.Gross + "' ist ungültig. Beispiel: 1.234,56 oder 23,80."; return false; }
                // The limit applies to the absolute value, so negative gross amounts down to
                // -10,000,000 are accepted.
                if (Math.Abs(gross.Value) > 10000000m) { error = "Der Bruttobetrag ist unplausibel groß."; return false; }
            }
            List<decimal> rates;
            if (!ParseRates(e.Rates, out rates, out error)) return false;
            decimal? vat = null;
            if (!string.IsNullOrWhiteSpace(e.VatAmount))
            {
                vat = Amounts.Parse(e.VatAmount);
                if (!vat.HasValue) { error = "Der MwSt-Betrag '" + e.VatAmount + "' ist ungültig."; return false; }
            }
            // A null currency defaults to EUR, and whitespace-only input also ends up as EUR.
            // Upper-casing comes first, so "eur" passes as "EUR".
            string cur = (e.Currency ?? "EUR").Trim().ToUpperInvariant();
            if (cur.Length == 0) cur = "EUR";
            if (!Regex.IsMatch(cur, @"^[A-Z]{3}$")) { error = "Die Währung muss ein dreistelliger Code sein, zum Beispiel EUR."; return false; }

            // MwSt-Aufteilung: zum einzelnen Steuersatz kann ein Betrag angegeben oder berechnet werden.
            // Mehrere unveraenderte Steuersaetze behalten ihre bisherige Aufteilung.
            var vatParts = new List<VatPart>();
            // With no rate an amount is rejected, and with no rate and no amount the receipt ends
            // up with an empty VAT list.
            if (rates.Count == 0)
            {
                if (vat.HasValue) { error = "Bitte zum MwSt-Betrag auch den MwSt-Satz angeben."; return false; }
            }
            else if (rates.Count == 1)
            {
                decimal r = rates[0];
                var p = new VatPart { Rate = r };
                // A typed amount stays flagged as computed only if the old part at the same rate
                // was computed with exactly that amount. Sending the form back unchanged therefore
                // keeps the flag, while a new amount counts as manual.
                if (vat.HasValue) { p.Amount = vat; var old = b.Vat.FirstOrDefault(v => v.Rate == r); if (old != null && old.Computed && old.Amount == vat) p.Computed = true; }
                else if (gross.HasValue) { p.Amount = Math.Round(gross.Value * r / (100 + r), 2, MidpointRounding.AwayFromZero); p.Computed = true; }
                // Magnitudes are compared, so the check works the same for negative amounts.
                if (p.Amount.HasValue && gross.HasValue && Math.Abs(p.Amount.Value) > Math.Abs(gross.Value))
                { error = "Der MwSt-Betrag ist größer als der Bruttobetrag."; return false; }
                vatParts.Add(p);
            }
            else
            {
                // Both rate lists are sorted before comparing, so the order in which rates were
                // typed does not matter.
                var existingRates = b.Vat.Select(v => v.Rate).OrderBy(x => x).ToList();
                var wanted = rates.OrderBy(x => x).ToList();
                if (existingRates.SequenceEqual(wanted))
                {
                    // An amount is allowed here only if it equals the current VatTotal, which is
                    // what the unchanged form sends back.
                    if (vat.HasValue && vat.Value != b.VatTotal)
                    { error = "Bei mehreren Steuersätzen lässt sich der MwSt-Betrag hier nicht ändern. Tragen Sie bei Bedarf einen einzelnen Satz ein oder korrigieren Sie in der CSV."; return false; }
                    // New VatPart objects are created, so the new list shares no part instances
                    // with the old one.
                    vatParts = b.Vat.Select(v => new VatPart { Rate = v.Rate, Amount = v.Amount, Computed = v.Computed }).ToList();
                }
                else
                {
                    // Steuersaetze geaendert: die neuen Saetze bekommen keine Betraege, ein gemeinsamer
                    // Betrag liesse sich nicht aufteilen.
                    if (vat.HasValue) { error = "Bei mehreren Steuersätzen kann kein gemeinsamer MwSt-Betrag eingetragen werden. Lassen Sie den Betrag leer."; return false; }
                    vatParts = wanted.Select(r => new VatPart { Rate = r }).ToList();
                }
            }

            b.Date = date;
            b.Gross = gross;
            b.Vat = vatParts;
            b.Merchant = Txt.Collapse(e.Merchant);
            b.InvoiceNo = Txt.Collapse(e.InvoiceNo);
            b.Category = Txt.Collapse(e.Category);
            b.Note = (e.Note ?? "").Trim();
            b.Currency = cur;
            return true;
        }

        /// <summary>Aenderungsliste fuer Dialog und Protokoll: nur geaenderte Felder, mit alten Werten.</summary>
        public sealed class Change
        {
            public string Field;
            public string Old;
            public string New; // Old/New leer heisst "war nicht gesetzt"
        }

        /// <summary>
        /// D and M turn null into an empty string, so Diff treats unset values as "".
        /// </summary>
        static string D(DateTime? d)
        {
            return d.HasValue ? Fmt.DateDe(d.Value) : "";
        }

        static string M(decimal? v)
        {
            return v.HasValue ? Fmt.Money(v.Value) : "";
        }

        public static List<Change> Diff(Beleg a, Beleg b)
        {
            var changes = new List<Change>();
            // Null and empty count as equal, and the stored Old and New values are never null.
            Action<string, string, string> add = (f, o, n) =>
            {
                if ((o ?? "") != (n ?? "")) changes.Add(new Change { Field = f, Old = o ?? "", New = n ?? "" });
            };
            // The order of these calls fixes the order of the list shown in the dialog and written
            // to the log.
            add("Belegdatum", D(a.Date), D(b.Date));
            add("Brutto", M(a.Gross), M(b.Gross));
            add("MwSt-Satz", a.RatesText, b.RatesText);
            // Money values are compared after formatting, so the VAT total is compared rather than
            // the individual parts.
            add("MwSt-Betrag", M(a.VatTotal), M(b.VatTotal));
            add("Händler", a.Merchant, b.Merchant);
            add("Rechnungsnummer", a.InvoiceNo, b.InvoiceNo);
            add("Kategorie", a.Category, b.Category);
            add("Notiz", a.Note, b.Note);
            add("Währung", a.Currency, b.Currency);
            return changes;
        }

        /// <summary>Korrekturprotokoll im Ablageordner: wann was geaendert wurde.</summary>
        public static void AppendLog(string root, Beleg b, IList<Change> changes, DateTime nowLocal)
        {
            // With no changes nothing is written and the folder and file are not created.
            if (changes.Count == 0) return;
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "Korrekturprotokoll.txt");
            // The file's existence is checked before opening. A new file gets a UTF-8 byte order
            // mark and the header, while appends to an existing file write no mark in the middle
            // of the text.
            bool create = !File.Exists(path);
            var sb = new StringBuilder();
            // Every line of one call carries the same timestamp, and No is padded to five digits,
            // so 42 becomes 00042.
            foreach (Change c in changes)
                sb.Append(nowLocal.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv)).Append(" | Beleg ").Append(b.No.ToString("00000", Fmt.Inv)).Append(" | ")
                  .Append(Flat(b.SourceName)).Append(" | ").Append(c.Field).Append(" | alt: ").Append(Flat(c.Old)).Append(" | neu: ").Append(Flat(c.New)).Append("\r\n");
            // Append mode writes at the end of the file, and FileShare.Read lets others read the
            // log while it is being written.
            using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(create)))
            {
                if (create) sw.Write("# BelegBox Korrekturprotokoll: Zeit | Beleg | Originaldatei | Feld | alter Wert | neuer Wert\r\n");
                sw.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Runs of CR, LF and pipe characters become one space, so each entry stays on one line and
        /// the pipe remains the column separator. For example, "a|b\r\nc" becomes "a b c".
        /// </summary>
        static string Flat(string s) { return Regex.Replace(s ?? "", @"[\r\n|]+", " ").Trim(); }
    }
}
