/*
 * Pulls the document date and money amounts out of plain receipt or invoice text and gathers them,
 * with hints for the user, in an ExtractResult. Text is split with Txt.Lines, and then
 * Amounts.Find and Dates.Find return hits that carry their line number and character index, so
 * later scoring can look at the surrounding words. Dates.Choose ranks the date hits by keywords in
 * their own line and the line above, then writes Date, DateConfidence and any hints into the
 * result. The keyword patterns are written in the form that Txt.Norm produces, so lines must pass
 * through Norm before they are scored. Fmt turns values back into German display strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace LorviRia
{
    // ---------------------------------------------------------------- Ergebnis
    public sealed class VatPart
    {
        /// <summary>
        /// Held as a plain percent number, so 19 means 19 %, and Fmt.Rate shows it as "19".
        /// </summary>
        public decimal Rate;            // Steuersatz in Prozent
        public decimal? Amount;         // Steuerbetrag
        public bool Computed;           // ausgerechnet, nicht aus der Rechnung gelesen
        public decimal? RowGross;       // Zeilenbrutto
    }

    public sealed class ExtractResult
    {
        public DateTime? Date;
        public string DateConfidence = "";       // hoch / mittel / niedrig
        public decimal? Gross;
        public string GrossConfidence = "";
        public decimal? Net;
        public List<VatPart> Vat = new List<VatPart>();
        /// <summary>
        /// Yields null when there are no parts or when any part lacks an amount, so a partial sum
        /// is never reported; for example, parts of 2,85 and 0,49 give 3,34.
        /// </summary>
        public decimal? VatTotal => Vat.Count == 0 ? null : (Vat.Any(v => v.Amount == null) ? (decimal?)null : Vat.Sum(v => v.Amount.Value));
        public string Merchant = "";
        public string InvoiceNo = "";
        public string Currency = "EUR";
        public List<string> Hints = new List<string>();          // Prüfhinweise für den Nutzer
    }

    // ------------------------------------------------------- Anzeigeformate
    public static class Fmt
    {
        public static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");   // deutsche Zahlen- und Datumsform
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Money(decimal v) { return v.ToString("0.00", De); }          // Geldbetrag, immer zwei Stellen, "1530,75"
        public static string MoneyShow(decimal v) { return v.ToString("#,##0.00", De); }  // Anzeige mit Tausenderpunkt
        /// <summary>
        /// Whole rates print without decimals through the invariant culture, while others use a
        /// German comma with up to two places: 19 gives "19" and 7.5 gives "7,5".
        /// </summary>
        public static string Rate(decimal r) { return r == Math.Floor(r) ? ((int)r).ToString(Inv) : r.ToString("0.##", De); }
        /// <summary>
        /// The invariant culture keeps the Gregorian calendar and the literal separators whatever
        /// the machine's culture is.
        /// </summary>
        public static string DateDe(DateTime d) { return d.ToString("dd.MM.yyyy", Inv); }
        public static string DateIso(DateTime d) { return d.ToString("yyyy-MM-dd", Inv); }
    }

    // Normalisiert Text für Suchen: klein, ä ö ü ß aufgelöst, Punkte weg.
    public static class Txt
    {
        /// <summary>
        /// Turns "Fälligkeit" into "faelligkeit", which matches the umlaut-free spelling of the
        /// keyword lists in Dates.
        /// </summary>
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            // Lowercasing comes before the switch, so capital umlauts such as "Ä" fall into the
            // same cases.
            foreach (var ch in s.ToLowerInvariant())
            {
                switch (ch)
                {
                    case 'ä': sb.Append("ae"); break;
                    case 'ö': sb.Append("oe"); break;
                    case 'ü': sb.Append("ue"); break;
                    case 'ß': sb.Append("ss"); break;
                    // Punkte fallen weg: "Rechnungsdat." und "Rechnungsdat" werden beide zu "rechnungsdat".
                    case '.': continue;
                    // A no-break space becomes an ordinary space, so keyword phrases containing a
                    // space still match.
                    case '\u00A0': sb.Append(' '); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        public static string[] Lines(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            // Windows, old Mac and Unix line ends all become one split point, and tabs become
            // spaces, so column gaps act like word gaps.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n');
        }

        public static string Collapse(string s) { return Regex.Replace(s ?? "", @"\s+", " ").Trim(); }

        // Wortgrenzen, die auch Umlaute und Ziffern als Wortzeichen zählen.
        public static Regex Kw(params string[] words)
        {
            // Each word is escaped, so a phrase is matched literally.
            var alt = string.Join("|", words.Select(Regex.Escape));
            // The lookarounds stop "am" from matching inside "amount" or "2am", because a letter
            // or digit on either side blocks the match.
            return new Regex(@"(?<![\p{L}\d])(?:" + alt + @")(?![\p{L}\d])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }
    }

    // ------------------------------------------------------- Beträge lesen
    public static class Amounts
    {
        // Deutsche und englische Schreibweise. "1 530,75" und "1.530,75" und "1530.75" und "19,00".
        // Wichtig: ".53" darf nicht als 53 gelesen werden, "9.30" muss 9,30 bleiben.
        private static readonly Regex Rx = new Regex(
            @"(?<![\d])(?<![\d][.,])(?<neg>-\s?)?(?<n>\d{1,3}(?:[. \u00A0\u202F']\d{3})+[,.]\d{2}|\d+[,.]\d{2})(?![\d])(?![.,]\d)(?!\s?%)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts one amount string in German or English notation and returns null instead of
        /// guessing when the separators are ambiguous.
        /// </summary>
        public static decimal? Parse(string s)
        {
            if (s == null) return null;
            // Grouping characters (spaces, no-break spaces, apostrophes) are dropped first, so "1
            // 530,75" becomes "1530,75".
            s = s.Trim().Replace("\u00A0", "").Replace("\u202F", "").Replace(" ", "").Replace("'", "");
            s = s.Replace("€", "").Replace("EUR", "").Replace("eur", "").Replace("Eur", "").Trim();
            bool neg = false;
            if (s.StartsWith("-", StringComparison.Ordinal)) { neg = true; s = s.Substring(1); }
            else if (s.StartsWith("+", StringComparison.Ordinal)) s = s.Substring(1);
            // A limit of 18 characters keeps the digit string well inside the range of decimal.
            if (s.Length == 0 || s.Length > 18) return null;
            string intPart, fracPart = "";
            int lastC = s.LastIndexOf(','), lastD = s.LastIndexOf('.');
            if (lastC >= 0 && lastD >= 0)
            {
                // When both separators appear, the rightmost one is the decimal mark: "1.530,75"
                // gives 1530 and 75, and "1,530.75" gives the same.
                int dec = Math.Max(lastC, lastD);
                intPart = s.Substring(0, dec).Replace(".", "").Replace(",", "");
                fracPart = s.Substring(dec + 1);
            }
            else if (lastC >= 0)
            {
                if (s.IndexOf(',') != lastC) return null;            // zwei Kommas ergeben keine Zahl
                intPart = s.Substring(0, lastC);
                fracPart = s.Substring(lastC + 1);
            }
            else if (lastD >= 0)
            {
                int dots = s.Count(c => c == '.');
                string after = s.Substring(lastD + 1);
                // Mehrere Punkte oder drei Stellen nach dem Punkt: das sind Tausenderpunkte, z. B. "1.530".
                if (dots > 1 || after.Length == 3)
                {
                    // Only well-formed thousands groups pass: "1.530" gives 1530, while "01.530"
                    // or "1.53.0" give null.
                    if (!Regex.IsMatch(s, @"^[1-9]\d{0,2}(\.\d{3})+$")) return null;
                    intPart = s.Replace(".", "");
                    fracPart = "";
                }
                else
                {
                    // A single dot with one or two digits after it is a decimal point, so "9.30"
                    // stays 9.30.
                    intPart = s.Substring(0, lastD);
                    fracPart = after;
                }
            }
            else intPart = s;
            // A bare fraction such as ",5" becomes "0,5" and is not rejected.
            if (intPart.Length == 0 && fracPart.Length > 0) intPart = "0";
            if (intPart.Length == 0 || !intPart.All(c => c >= '0' && c <= '9')) return null;
            if (fracPart.Length > 2 || !fracPart.All(c => c >= '0' && c <= '9')) return null;   // drei Nachkommastellen sind keine Beträge
            decimal val;
            // The digits are rebuilt with a dot and parsed in the invariant culture, so the
            // machine's culture cannot reinterpret them.
            if (!decimal.TryParse(intPart + (fracPart.Length > 0 ? "." + fracPart : ""), NumberStyles.AllowDecimalPoint, Fmt.Inv, out val)) return null;
            return neg ? -val : val;
        }

        public sealed class Hit { public decimal Value; public int Line; public int Index; public string Text; }

        /// <summary>
        /// Returns every amount-shaped match in order of line and position; a match that Parse
        /// rejects is skipped silently.
        /// </summary>
        public static List<Hit> Find(string[] lines)
        {
            var hits = new List<Hit>();
            for (int li = 0; li < lines.Length; li++)
                foreach (Match m in Rx.Matches(lines[li]))
                {
                    var v = Parse(m.Groups["n"].Value);
                    if (v == null) continue;
                    // The sign comes from the regex group, because Parse only ever sees the
                    // unsigned number group; Index and Text include the minus.
                    if (m.Groups["neg"].Success) v = -v;
                    hits.Add(new Hit { Value = v.Value, Line = li, Index = m.Index, Text = m.Value });
                }
            return hits;
        }

        // OCR liest bei Beträgen manchmal ein "0" als "O" oder setzt Leerzeichen um das Komma.
        // Das wird nur geändert, wenn danach ziffernartig zwei Nachkommastellen stehen, sonst nicht.
        public static string FixOcr(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The steps run in this order on purpose: the "o" to zero step also allows spaces
            // around the comma, so "o , 96" first becomes "0 , 96" and the next step closes it to
            // "0,96".
            text = Regex.Replace(text, @"(?<=\d[.,]\d)[Oo](?![\p{L}\d])", "0");   // 0.8O -> 0.80
            text = Regex.Replace(text, @"(?<![\p{L}\d])[oO](?=\s?,\s?\d{2}(?!\d))", "0");   // o,96 -> 0,96
            // The lookahead rejects three digits or a percent sign after the gap, so "19 , 5%" or
            // "1 , 234" stay unchanged.
            text = Regex.Replace(text, @"(?<=\d)(?: ,|, | , )(?=\d{2}(?![\d%]))", ",");    // 248 , 78 -> 248,78
            text = Regex.Replace(text, @"(?<![\d.,])(\d{1,2}(?:[.,]\d{1,2})?)\s(?:0/0|[oO]/[oO]|\u00b0/[oO])(?![\p{L}\d])", "$1%");  // 20 0/0 -> 20%, 20 O/O, 20 °/o
            return text;
        }

    }

    // ------------------------------------------------------- Datum
    public static class Dates
    {
        /// <summary>
        /// Day, month and year in numbers, with an optional single space around each separator;
        /// whether the two separators agree is checked later in Find.
        /// </summary>
        private static readonly Regex RxNum = new Regex(@"(?<![\d])(?<d>\d{1,2})\s?(?<s1>[./-])\s?(?<m>\d{1,2})\s?(?<s2>[./-])\s?(?<y>\d{4}|\d{2})(?![\d])", RegexOptions.CultureInvariant);
        private static readonly Regex RxIso = new Regex(@"(?<![\d])(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})(?![\d])", RegexOptions.CultureInvariant);
        /// <summary>
        /// The longer month names come before their abbreviations in the alternation, so "Januar"
        /// is taken whole rather than stopping at "Jan".
        /// </summary>
        private static readonly Regex RxWord = new Regex(
            @"(?<![\d])(?<d>\d{1,2})\.?\s*(?<mon>Januar|Jänner|Jan|Februar|Feb|März|Maerz|Mär|Mrz|Mar|April|Apr|Mai|May|Juni|Jun|Juli|Jul|August|Aug|September|Sept|Sep|Oktober|Okt|Oct|November|Nov|Dezember|Dez|Dec)\.?,?\s*(?<y>\d{4}|\d{2})(?![\d])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Works by prefix on the lowercased word; "Mär", "Maerz" and "Mrz" all map to 3, and an
        /// unknown word gives 0, which Find treats as no date.
        /// </summary>
        private static int MonthNo(string w)
        {
            w = w.ToLowerInvariant();
            if (w.StartsWith("jan") || w.StartsWith("jän")) return 1;
            if (w.StartsWith("feb")) return 2;
            if (w.StartsWith("mär") || w.StartsWith("mae") || w.StartsWith("mrz") || w.StartsWith("mar")) return 3;
            if (w.StartsWith("apr")) return 4;
            if (w.StartsWith("mai") || w.StartsWith("may")) return 5;
            if (w.StartsWith("jun")) return 6;
            if (w.StartsWith("jul")) return 7;
            if (w.StartsWith("aug")) return 8;
            if (w.StartsWith("sep")) return 9;
            if (w.StartsWith("okt") || w.StartsWith("oct")) return 10;
            if (w.StartsWith("nov")) return 11;
            if (w.StartsWith("dez") || w.StartsWith("dec")) return 12;
            return 0;
        }

        private static int Year(string y)
        {
            // A two-digit year is always placed in this century: "24" gives 2024.
            int v = int.Parse(y, Fmt.Inv);
            if (y.Length != 2) return v;
            return 2000 + v;                              // 2000-2100 ist der erlaubte Bereich
        }

        // Ein Beleg liegt höchstens eine Woche in der Zukunft und ist nie vor 2000 ausgestellt.
        public static bool Plausible(DateTime d, DateTime now) { return d.Year >= 2000 && d <= now.Date.AddDays(7); }

        private static bool TryMake(int y, int m, int d, DateTime now, out DateTime dt)
        {
            dt = default(DateTime);
            // Rejects an impossible day before DateTime is built, so 31.02. returns false and does
            // not throw.
            if (y < 2000 || y > 2100 || m < 1 || m > 12 || d < 1 || d > 31) return false;
            if (d > DateTime.DaysInMonth(y, m)) return false;
            dt = new DateTime(y, m, d);
            // Even a valid calendar date fails if it falls outside Plausible: with today as
            // 03.05.2024, dates up to 10.05.2024 pass.
            return Plausible(dt, now);
        }

        public sealed class Hit { public DateTime Date; public int Line; public int Index; public string Text; }

        /// <summary>
        /// Returns the valid, plausible dates from all lines, sorted by line and then position,
        /// with at most one hit per span of text.
        /// </summary>
        public static List<Hit> Find(string[] lines, DateTime now)
        {
            var res = new List<Hit>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // YYYY-MM-DD zuerst, dann ausgeschriebene Monate, dann die Zahlenform.
                var taken = new List<int[]>();                                    // markierte [Pos, Laenge], erster Treffer zählt
                Action<Match, DateTime> add = (m, dt) =>
                {
                    // Genau ein Treffer pro markierter Stelle, überlappende Treffer werden übergangen
                    if (taken.Any(t => m.Index < t[0] + t[1] && t[0] < m.Index + m.Length)) return;
                    taken.Add(new[] { m.Index, m.Length });
                    res.Add(new Hit { Date = dt, Line = i, Index = m.Index, Text = m.Value });
                };
                DateTime dt;
                // Jedes Format lässt schon markierte Stellen aus; die Reihenfolge ist die Rangfolge der Treffer.
                foreach (Match m in RxIso.Matches(line))
                    if (TryMake(int.Parse(m.Groups["y"].Value, Fmt.Inv), int.Parse(m.Groups["m"].Value, Fmt.Inv), int.Parse(m.Groups["d"].Value, Fmt.Inv), now, out dt)) add(m, dt);
                foreach (Match m in RxWord.Matches(line))
                {
                    int mo = MonthNo(m.Groups["mon"].Value);
                    if (mo > 0 && TryMake(Year(m.Groups["y"].Value), mo, int.Parse(m.Groups["d"].Value, Fmt.Inv), now, out dt)) add(m, dt);
                }
                foreach (Match m in RxNum.Matches(line))
                {
                    // Mixed separators such as "03.05-2024" are not taken as a date.
                    if (m.Groups["s1"].Value != m.Groups["s2"].Value) continue;
                    int d = int.Parse(m.Groups["d"].Value, Fmt.Inv), mo = int.Parse(m.Groups["m"].Value, Fmt.Inv), y = Year(m.Groups["y"].Value);
                    // Day-first order is tried first; only when it fails does the swap below
                    // apply.
                    if (TryMake(y, mo, d, now, out dt)) { add(m, dt); continue; }
                    // US-Reihenfolge nur für amerikanische Formulare mit Schrägstrich
                    if (mo > 12 && d <= 12 && TryMake(y, d, mo, now, out dt) && m.Groups["s1"].Value == "/") add(m, dt);
                }
            }
            // The sort brings hits back into reading order, because each line was searched format
            // by format.
            return res.OrderBy(h => h.Line).ThenBy(h => h.Index).ToList();
        }

        // Wortstamm-Wertungen für die Zeile eines Datums: was davorsteht, zählt.
        private static readonly Regex KwPos1 = Txt.Kw("rechnungsdatum", "belegdatum", "ausstellungsdatum", "rechnung vom",
            "rechnungsdat", "invoice date", "bon vom", "beleg vom");
        private static readonly Regex KwPos2 = Txt.Kw("datum", "date", "vom", "am");
        private static readonly Regex KwPos3 = Txt.Kw("leistungsdatum", "lieferdatum", "lieferung", "leistungszeitraum");  // Leistungs- und Lieferdatum, schwächer gewertet
        private static readonly Regex KwNeg = Txt.Kw("faellig", "faelligkeit", "zahlbar", "zahlungsziel", "zahlung bis",
            "zahlbar bis", "bis zum", "geburtsdatum", "gueltig bis", "gueltig", "mhd", "mindesthaltbar", "mindesthaltbarkeit",
            "skonto", "frist", "lieferung bis", "abholung", "angebot", "verfall", "ablauf", "lastschrift", "abbuchung");

        /// <summary>
        /// The strong document-date words score 12, and the plain words only count when no strong
        /// word is present; service-date words give at least 3, and any deadline word subtracts 14,
        /// so "zahlbar bis" ends at -14.
        /// </summary>
        private static double LineScore(string normLine)
        {
            double sc = 0;
            if (KwPos1.IsMatch(normLine)) sc = Math.Max(sc, 12);
            else if (KwPos2.IsMatch(normLine)) sc = Math.Max(sc, 6);
            if (KwPos3.IsMatch(normLine)) sc = Math.Max(sc, 3);
            if (KwNeg.IsMatch(normLine)) sc -= 14;
            return sc;
        }

        // Wählt das Belegdatum nach den Stichwörtern in seiner Zeile und der Zeile davor.
        public static void Choose(string[] lines, DateTime now, ExtractResult r)
        {
            var hits = Find(lines, now);
            if (hits.Count == 0) { r.Hints.Add("Kein Datum erkannt: bitte von Hand eintragen."); return; }

            Hit best = null;
            double bestScore = double.MinValue;
            int tie = 0;
            foreach (var h in hits)
            {
                // The line is normalized first, so that the keyword patterns written without
                // umlauts can match.
                double sc = LineScore(Txt.Norm(lines[h.Line]));
                // Steht das Datum ganz allein in einer Zeile, gehört wahrscheinlich die Zeile davor dazu.
                if (h.Line > 0)
                {
                    string prev = Txt.Norm(lines[h.Line - 1]);
                    // A line counts as holding the date alone when at most 12 characters besides
                    // the date remain: "03.05.2024" under "Rechnungsdatum" gets 12 × 0.8 = 9.6.
                    if (Txt.Collapse(lines[h.Line]).Length <= h.Text.Length + 12)
                        sc += LineScore(prev) * 0.8;
                }
                // Oben auf dem Blatt ist das Belegdatum am wahrscheinlichsten.
                if (h.Line < 20) sc += 1.5;
                // A small penalty per line means that, of two similar candidates, the higher one
                // on the page wins.
                sc -= h.Line * 0.01;
                // The comparison is strict within a small tolerance, so on equal scores the
                // earliest hit in reading order is kept.
                if (sc > bestScore + 0.0001) { best = h; bestScore = sc; tie = 1; }
                else if (Math.Abs(sc - bestScore) <= 0.0001 && h.Date != best.Date) tie++;
            }

            r.Date = best.Date;
            r.DateConfidence = bestScore >= 8 ? "hoch" : bestScore >= 0 ? "mittel" : "niedrig";
            if (bestScore < 0) { r.Hints.Add("Datum unsicher (steht wohl bei einer Frist oder Fälligkeit): bitte prüfen."); return; }
            var distinct = hits.Select(h => h.Date).Distinct().Count();
            // A single distinct date, even if found several times, gives no hint.
            if (distinct > 1 && bestScore < 8) r.Hints.Add("Mehrere Daten gefunden, das Belegdatum ist nicht sicher: bitte prüfen.");
        }
    }
}
