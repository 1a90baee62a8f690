/*
 * Turns recognised receipt text into an ExtractResult: date and amounts through Dates and Money,
 * the merchant, invoice number and currency read here. Plausibility scores how receipt-like a
 * text is, so WinOcr can tell the upright reading from a turned one. LayoutBuilder puts OCR line
 * boxes back into reading order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorviRia
{
    public static class Extractor
    {
        static readonly Regex RxInvoice = new Regex(
            @"(?:rechnungs?\s?-?\s?(?:nummer|nr\.?)|beleg\s?-?\s?(?:nummer|nr\.?)|bon\s?-?\s?(?:nummer|nr\.?)|invoice\s?(?:no\.?|number|nr\.?|#))\s*[:#]?\s*(?<n>[A-Z0-9][A-Z0-9/._-]*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex RxAddress = new Regex(
            @"(?:str\.|stra(?:ss|ß)e|weg|platz|allee|gasse|ring|damm)\s*\d|^\s*(?:D-)?\d{5}\s+\p{L}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex KwNotMerchant = Txt.Kw("rechnung", "quittung", "kassenbon", "kassenbeleg", "beleg", "bon", "datum",
            "uhrzeit", "kasse", "tel", "telefon", "fax", "www", "http", "https", "e-mail", "email", "ust-id", "ust-idnr",
            "steuernummer", "st-nr", "summe", "gesamt", "total", "mwst", "willkommen", "invoice", "receipt", "kunde", "filiale");
        static readonly Regex RxCurrency = new Regex(@"(?<![\p{L}])(?<c>EUR|CHF|USD|GBP)(?![\p{L}])|(?<c>[€$£])", RegexOptions.CultureInvariant);

        public static ExtractResult Extract(string text, DateTime now)
        {
            var r = new ExtractResult();
            text = Amounts.FixOcr(text ?? "");
            var lines = Txt.Lines(text);
            Dates.Choose(lines, now, r);
            Money.Analyse(lines, r);
            r.Merchant = Merchant(lines, now);
            r.InvoiceNo = InvoiceNo(lines);
            r.Currency = Currency(text);
            return r;
        }

        /// <summary>The first of the top lines that reads like a name: enough letters, and no
        /// address, date, amount or keyword on it.</summary>
        static string Merchant(string[] lines, DateTime now)
        {
            foreach (var raw in lines.Select(Txt.Collapse).Where(l => l.Length > 0).Take(8))
            {
                if (raw.Count(char.IsLetter) < 3 || raw.Count(char.IsLetter) * 2 < raw.Length) continue;
                if (RxAddress.IsMatch(raw) || KwNotMerchant.IsMatch(Txt.Norm(raw)) || raw.Contains("@")) continue;
                if (Dates.Find(new[] { raw }, now).Count > 0 || Amounts.Find(new[] { raw }).Count > 0) continue;
                return raw.Length > 60 ? raw.Substring(0, 60).Trim() : raw;
            }
            return "";
        }

        /// <summary>The value after a label such as Rechnungsnummer or Bon-Nr.; it must hold a digit.</summary>
        static string InvoiceNo(string[] lines)
        {
            foreach (var line in lines)
                foreach (Match m in RxInvoice.Matches(line))
                {
                    var n = m.Groups["n"].Value.TrimEnd('.', '-', '/');
                    if (n.Any(char.IsDigit)) return n;
                }
            return "";
        }

        /// <summary>EUR unless the text names another currency and no euro.</summary>
        static string Currency(string text)
        {
            var found = RxCurrency.Matches(text).Cast<Match>().Select(m => m.Groups["c"].Value)
                .Select(c => c == "€" ? "EUR" : c == "$" ? "USD" : c == "£" ? "GBP" : c).ToList();
            return found.Count == 0 || found.Contains("EUR") ? "EUR" : found[0];
        }

        static readonly Regex KwTotal = Txt.Kw("summe", "gesamt", "total", "betrag", "zu zahlen", "gesamtbetrag", "bar", "brutto");

        /// <summary>One point each for a plausible date, an amount, a total keyword, and a VAT rate
        /// or keyword: 0 to 4.</summary>
        public static int Plausibility(string text, DateTime now)
        {
            text = Amounts.FixOcr(text ?? "");
            var lines = Txt.Lines(text);
            var norm = Txt.Norm(text);
            int score = 0;
            if (Dates.Find(lines, now).Count > 0) score++;
            if (Amounts.Find(lines).Count > 0) score++;
            if (KwTotal.IsMatch(norm)) score++;
            if (Money.RxRate.IsMatch(text) || Money.KwVat.IsMatch(norm)) score++;
            return score;
        }
    }

    /// <summary>One recognised line with its box in pixels.</summary>
    public sealed class LineBox
    {
        public string Text;
        public double X, Y, W, H;
    }

    public static class LayoutBuilder
    {
        /// <summary>
        /// Boxes whose heights overlap by at least half the smaller one form a row, joined left to
        /// right with a gap; rows come from top to bottom, one text line each.
        /// </summary>
        public static string BuildText(List<LineBox> boxes)
        {
            var rows = new List<List<LineBox>>();
            foreach (var b in boxes.OrderBy(b => b.Y + b.H / 2))
            {
                var row = rows.LastOrDefault();
                if (row != null && row.Any(o => Math.Min(o.Y + o.H, b.Y + b.H) - Math.Max(o.Y, b.Y) >= Math.Min(o.H, b.H) / 2)) row.Add(b);
                else rows.Add(new List<LineBox> { b });
            }
            var sb = new StringBuilder();
            foreach (var row in rows)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(string.Join("   ", row.OrderBy(b => b.X).Select(b => b.Text)));
            }
            return sb.ToString();
        }
    }
}
