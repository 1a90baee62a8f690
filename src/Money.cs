/*
 * Chooses the total amount of a receipt from its text lines, then fills in VAT parts, net amount
 * and German hint texts on an ExtractResult. Analyse is the entry point. It gets amount hits from
 * Amounts.Find, and ParseVatLines turns lines with a rate and a VAT keyword into r.Vat. FindNet
 * and FindOrphanVat collect a labelled net amount and unlabelled VAT amounts. Every hit is then
 * scored by the keywords on its line and checked against those VAT findings, and the best hit
 * becomes r.Gross. FinishVat then uses that gross to derive, check or correct VAT and set r.Net,
 * so it must run after ParseVatLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorviRia
{
    public static class Money
    {
        /// <summary>
        /// RateOf accepts only percentages found in this list, so a rate match with any other value
        /// is dropped and yields no VatPart.
        /// </summary>
        static readonly decimal[] Rates = { 19, 7, 16, 5, 0 };
        /// <summary>
        /// One or two digits with an optional one or two decimals after a dot or comma, then an
        /// optional space and a percent sign, e.g. "7,5 %" captures r = "7,5". The lookbehind stops
        /// a match from starting inside a longer number, so "119%" does not give "19".
        /// </summary>
        internal static readonly Regex RxRate = new Regex(@"(?<![\d.,])(?<r>\d{1,2}(?:[.,]\d{1,2})?)\s?%", RegexOptions.CultureInvariant);
        internal static readonly Regex KwVat = Txt.Kw("mwst", "ust", "vat", "steuer", "umsatzsteuer", "mehrwertsteuer", "mw st", "m w st");
        static readonly Regex KwNetLabel = Txt.Kw("netto", "nettobetrag", "nettosumme", "summe netto", "gesamt netto", "netto gesamt", "net");
        static readonly Regex KwSmall = Txt.Kw("kleinunternehmer", "kleinunternehmerregelung", "steuerfrei", "umsatzsteuerbefreit");
        /// <summary>
        /// These two patterns are only tested on the whole normalized text in FinishVat, and only
        /// when no VAT part was found by any other route.
        /// </summary>
        static readonly Regex RxPar19 = new Regex(@"§\s?19\s?ustg|keine\s+umsatzsteuer|nicht\s+umsatzsteuerpflichtig|ohne\s+ausweis\s+(?:der\s+)?umsatzsteuer", RegexOptions.CultureInvariant);
        static readonly Regex KwReverse = new Regex(@"reverse\s?charge|steuerschuldnerschaft|innergemeinschaftlich", RegexOptions.CultureInvariant);

        /// <summary>
        /// The groups from here down feed Analyse: payable, gross, sum and amount give a base score
        /// of 12, 10, 8 or 3, payment words give at least 4, and the groups after that give
        /// penalties.
        /// </summary>
        static readonly Regex KwPayable = Txt.Kw("zu zahlen", "zu zahlender betrag", "zahlbetrag", "zahlungsbetrag", "rechnungsbetrag",
            "endbetrag", "gesamtbetrag", "gesamtsumme", "endsumme", "rechnungssumme", "amount due", "total due",
            "offener betrag", "fuer sie zu zahlen");
        static readonly Regex KwGross = Txt.Kw("brutto", "bruttobetrag", "summe brutto", "gesamt brutto", "bruttosumme");
        static readonly Regex KwSum = Txt.Kw("summe", "gesamt", "total", "umsatz", "zusammen");
        static readonly Regex KwAmount = Txt.Kw("betrag");
        static readonly Regex KwPayment = Txt.Kw("bar", "ec-karte", "ec karte", "ec", "girocard", "karte", "visa",
            "mastercard", "kartenzahlung", "bezahlt", "paid", "kreditkarte", "maestro", "paypal");

        static readonly Regex KwSubtotal = Txt.Kw("zwischensumme", "zwischensummen", "teilsumme", "subtotal");
        static readonly Regex KwNet = Txt.Kw("netto", "nettobetrag", "nettosumme", "net");
        static readonly Regex KwTax = Txt.Kw("mwst", "ust", "umsatzsteuer", "mehrwertsteuer", "steuer", "vat", "mw st");
        static readonly Regex KwDeduction = Txt.Kw("rabatt", "skonto", "anzahlung", "gutschein", "bonus", "treuepunkte", "punkte", "pfand");
        static readonly Regex KwChange = Txt.Kw("rueckgeld", "wechselgeld", "zurueck", "change");
        static readonly Regex KwTendered = Txt.Kw("gegeben", "erhalten", "gezahlt von", "kunde zahlt");
        /// <summary>
        /// The bare "x" catches quantity-times-price lines, which then lose 3 points.
        /// </summary>
        static readonly Regex KwUnitPrice = Txt.Kw("einzelpreis", "e-preis", "epreis", "stueck", "stk", "menge", "preis je", "preis pro", "x");

        /// <summary>
        /// The tolerance is inclusive, so a difference of exactly tol still counts as close.
        /// </summary>
        static bool Close(decimal a, decimal b, decimal tol) => Math.Abs(a - b) <= tol;
        /// <summary>
        /// Rounds half away from zero, e.g. 1.005 becomes 1.01 and -1.005 becomes -1.01.
        /// </summary>
        static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        static decimal? RateOf(Match m)
        {
            // The captured rate text goes through Amounts.Parse, and a value it can't parse gives
            // null.
            var v = Amounts.Parse(m.Groups["r"].Value);
            if (!v.HasValue) return null;
            foreach (var rate in Rates) if (rate == v.Value) return rate;
            return null;
        }

        /// <summary>
        /// Looks for three different positions where cand[i] times rate/100 is within 0.03 of
        /// cand[j], and cand[i] plus cand[j] is within 0.03 of cand[k], i.e. net, VAT and gross.
        /// With [100, 19, 119] and rate 19, i=0 and j=1 give 19, and 100+19 matches cand[2]. The
        /// first fit in i, j, k order wins.
        /// </summary>
        static bool TryTriple(List<decimal> cand, decimal rate, out decimal vat, out decimal gross)
        {
            vat = 0; gross = 0;
            var tol = 0.03m;
            for (int i = 0; i < cand.Count; i++)
                for (int j = 0; j < cand.Count; j++)
                    for (int k = 0; k < cand.Count; k++)
                    {
                        // Indices must differ, but equal values at different positions may still
                        // pair up.
                        if (i == j || j == k || i == k) continue;
                        if (Close(cand[i] * rate / 100m, cand[j], tol) && Close(cand[i] + cand[j], cand[k], tol))
                        {
                            vat = cand[j]; gross = cand[k];
                            return true;
                        }
                    }
            return false;
        }

        static void ParseVatLines(string[] lines, List<Amounts.Hit> amounts, ExtractResult r)
        {
            var all = new List<VatPart>();
            // A line with no hits gives an empty sequence from the lookup, not an error.
            var byLine = amounts.ToLookup(a => a.Line);
            for (int i = 0; i < lines.Length; i++)
            {
                var raw = lines[i];
                var nl = Txt.Norm(raw);
                bool kwHere = KwVat.IsMatch(nl);
                bool kwAbove = false;
                // A VAT keyword on any of the up to three previous lines counts, so rows under a
                // table header qualify.
                for (int m = Math.Max(0, i - 3); m < i; m++) if (KwVat.IsMatch(Txt.Norm(lines[m]))) kwAbove = true;
                var rates = RxRate.Matches(raw);
                // Positive amounts in left-to-right order, which the two-amount tests below depend
                // on.
                var cand = byLine[i].Where(a => a.Value > 0).OrderBy(a => a.Index).Select(a => a.Value).ToList();
                if (rates.Count == 0)
                {
                    // With no percent sign, a line is used only if it has keyword context, at
                    // least three amounts and no tax-ID or tax-office wording. 19 is tried before
                    // 7, and the first fit is kept.
                    if ((kwHere || kwAbove) && cand.Count >= 3 && !NotVatLine.IsMatch(nl))
                        foreach (var rt in new[] { 19m, 7m })
                        {
                            if (TryTriple(cand, rt, out var v, out var g))
                            { all.Add(new VatPart { Rate = rt, Amount = v, RowGross = g }); break; }
                        }
                    continue;
                }
                // Lines with a percentage but no VAT keyword nearby are skipped.
                if (!kwHere && !kwAbove) continue;
                foreach (Match m in rates)
                {
                    var rt = RateOf(m);
                    if (rt == null) continue;
                    var part = new VatPart { Rate = rt.Value };
                    // A 0 rate gets amount 0 without looking at the amounts on the line.
                    if (rt.Value == 0) { part.Amount = 0m; all.Add(part); continue; }
                    if (cand.Count >= 3 && TryTriple(cand, rt.Value, out var vat, out var gross))
                    { part.Amount = vat; part.RowGross = gross; }
                    else if (cand.Count == 2)
                    {
                        if (Close(cand[0] * rt.Value / 100m, cand[1], 0.03m))
                        { part.Amount = cand[1]; part.RowGross = cand[0] + cand[1]; }
                        else if (Close(cand[1] * rt.Value / (100 + rt.Value), cand[0], 0.03m))
                        { part.Amount = cand[0]; part.RowGross = cand[1]; }
                        else if (Close(cand[0] * rt.Value / (100 + rt.Value), cand[1], 0.03m))
                        { part.Amount = cand[1]; part.RowGross = cand[0]; }
                        else if (Close(cand[1] * rt.Value / 100m, cand[0], 0.03m))
                        { part.Amount = cand[0]; part.RowGross = cand[0] + cand[1]; }
                    }
                    else if (cand.Count == 1) part.Amount = cand[0];
                    // The part is added even with a null Amount, so the rate is still known and
                    // FinishVat can compute the amount from the gross.
                    all.Add(part);
                }
            }
            // Keeps one part per rate: the first one, in line order, that has an amount, or else
            // the first one. The parts are appended to whatever r.Vat already holds.
            foreach (var g in all.GroupBy(p => p.Rate))
            {
                var best = g.FirstOrDefault(p => p.Amount != null) ?? g.First();
                r.Vat.Add(best);
            }
            // Replaces r.Vat with a new list ordered from highest rate down.
            r.Vat = r.Vat.OrderByDescending(v => v.Rate).ToList();
        }

        static decimal? FindNet(string[] lines, List<Amounts.Hit> amounts)
        {
            // Returns the first hit in Amounts.Find order whose line has a net label, no subtotal
            // word and no percentage, and whose value is positive.
            foreach (var a in amounts)
            {
                var nl = Txt.Norm(lines[a.Line]);
                if (KwNetLabel.IsMatch(nl) && !KwSubtotal.IsMatch(nl) && a.Value > 0 && !RxRate.IsMatch(lines[a.Line])) return a.Value;
            }
            return null;
        }

        public static void Analyse(string[] lines, ExtractResult r)
        {
            var amounts = Amounts.Find(lines);
            var whole = Txt.Norm(string.Join("\n", lines));
            ParseVatLines(lines, amounts, r);
            var net = FindNet(lines, amounts);
            // Unlabelled VAT amounts are only looked for when ParseVatLines found nothing.
            var orphanVat = r.Vat.Count == 0 ? FindOrphanVat(lines, amounts) : new List<decimal>();
            // With no hits, FinishVat still runs with a null gross, so only the keyword hints and
            // the labelled net are applied.
            if (amounts.Count == 0)
            {
                r.Hints.Add("Kein Betrag erkannt: bitte von Hand eintragen.");
                FinishVat(r, null, net, whole, orphanVat);
                return;
            }
            var scored = new List<Tuple<Amounts.Hit, double>>();
            for (int ai = 0; ai < amounts.Count; ai++)
            {
                var a = amounts[ai];
                var nl = Txt.Norm(lines[a.Line]);
                double score = 0;
                if (KwPayable.IsMatch(nl)) score = 12;
                else if (KwGross.IsMatch(nl)) score = 10;
                else if (KwSum.IsMatch(nl)) score = 8;
                else if (KwAmount.IsMatch(nl)) score = 3;
                // Payment words raise a weaker score to 4 but never lower a higher one.
                if (KwPayment.IsMatch(nl)) score = Math.Max(score, 4);
                double neg = 0;
                if (KwSubtotal.IsMatch(nl)) neg -= 10;
                if (KwNet.IsMatch(nl)) neg -= 8;
                if (KwTax.IsMatch(nl)) neg -= 8;
                if (KwDeduction.IsMatch(nl)) neg -= 6;
                if (KwChange.IsMatch(nl)) neg -= 14;
                if (KwTendered.IsMatch(nl)) neg -= 10;
                if (KwUnitPrice.IsMatch(nl)) neg -= 3;
                // A percentage on the line costs 4, so VAT rows lose to total rows.
                if (RxRate.IsMatch(lines[a.Line])) neg -= 4;
                // E.g. "Summe netto" scores 8 - 8 = 0, and a change line scores 0 - 14 = -14.
                var final = score + neg;
                // When a line has no keyword and is little more than the amount itself (collapsed
                // length at most the amount text plus 6), a keyword on the previous line scores
                // minus 2 and replaces final, penalties included. E.g. "Gesamtbetrag" above
                // "23,80" gives 10. This is skipped when the previous line has a subtotal, net or
                // tax word.
                if (score == 0 && a.Line > 0 && Txt.Collapse(lines[a.Line]).Length <= a.Text.Length + 6)
                {
                    var prev = Txt.Norm(lines[a.Line - 1]);
                    double ps = KwPayable.IsMatch(prev) ? 12 : KwGross.IsMatch(prev) ? 10 : KwSum.IsMatch(prev) ? 8 : 0;
                    if (ps > 0 && !KwSubtotal.IsMatch(prev) && !KwNet.IsMatch(prev) && !KwTax.IsMatch(prev)) final = ps - 2;
                }
                scored.Add(Tuple.Create(a, final));
            }
            var adjusted = new List<Tuple<Amounts.Hit, double>>();
            var amtCnt = new Dictionary<decimal, int>();
            // Counts how often each value occurs among all hits.
            foreach (var s in scored) { int c = 0; amtCnt.TryGetValue(s.Item1.Value, out c); amtCnt[s.Item1.Value] = c + 1; }
            foreach (var s in scored)
            {
                double adjustedScore = s.Item2;
                decimal amount = s.Item1.Value;
                int cnt = amtCnt[amount] - 1;
                // Each extra occurrence adds 1.5, capped at two, so a value seen three or more
                // times gains 3.
                adjustedScore += Math.Min(cnt, 2) * 1.5;
                foreach (var vat in r.Vat)
                    if (vat.Amount != null && vat.Rate > 0 && Close(vat.Amount.Value, amount * vat.Rate / (100 + vat.Rate), 0.03m) && amount > vat.Amount.Value)
                    { adjustedScore += 6; break; }
                // Adds 6 if the labelled net plus r.VatTotal lands within 0.02 of this amount.
                if (net != null && r.Vat.Count > 0 && r.VatTotal != null && Close(net.Value + r.VatTotal.Value, amount, 0.02m))
                    adjustedScore += 6;
                foreach (var o in orphanVat)
                    if (amount > o && (Close(o, Round2(amount * 19m / 119m), 0.03m) || Close(o, Round2(amount * 7m / 107m), 0.03m)))
                    { adjustedScore += 5; break; }
                adjusted.Add(Tuple.Create(s.Item1, adjustedScore));
            }
            // Drops hits scoring -6 or less and zero values, so a net line at -8 can never be
            // chosen.
            var keep = adjusted.Where(t => t.Item2 > -6.0 && t.Item1.Value != 0).ToList();
            Amounts.Hit chosen = null;
            double chosenScore = 0;
            if (keep.Count > 0)
            {
                // Ties are broken by the larger value, then by the later line.
                var best = keep.OrderByDescending(t => t.Item2).ThenByDescending(t => t.Item1.Value).ThenByDescending(t => t.Item1.Line).First();
                chosen = best.Item1; chosenScore = best.Item2;
                // A best score of 0.5 or less counts as no evidence, so the largest absolute value
                // wins, with score 0, which maps to "niedrig".
                if (chosenScore <= 0.5)
                {
                    chosen = keep.OrderByDescending(t => Math.Abs(t.Item1.Value)).First().Item1;
                    chosenScore = 0;
                }
            }
            else { chosen = adjusted.OrderByDescending(t => Math.Abs(t.Item1.Value)).First().Item1; chosenScore = -1; }
            r.Gross = chosen.Value;
            // A score of 10 or more is "hoch", 4 up to 10 is "mittel", and anything lower is
            // "niedrig".
            r.GrossConfidence = chosenScore >= 10 ? "hoch" : chosenScore >= 4 ? "mittel" : "niedrig";
            if (r.GrossConfidence == "niedrig")
                r.Hints.Add("Gesamtbetrag unsicher (kein Stichwort wie Summe oder Gesamtbetrag gefunden): bitte prüfen.");
            if (chosen.Value < 0) r.Hints.Add("Negativer Betrag: möglicherweise eine Gutschrift oder Stornierung.");
            FinishVat(r, chosen.Value, net, whole, orphanVat);
        }

        /// <summary>
        /// Excludes tax-ID and tax-office lines, which contain "ust" or "steuer" without being VAT
        /// rows.
        /// </summary>
        static readonly Regex NotVatLine = new Regex(@"ust-?\s?id|steuer-?\s?nr|steuernummer|ustg|identifikation|finanzamt|ust-?idnr", RegexOptions.CultureInvariant);

        /// <summary>
        /// Collects the single positive amount from each line that has a VAT keyword but no
        /// percentage, no tax-ID wording and no net label. Lines with two or more amounts are
        /// ignored.
        /// </summary>
        static List<decimal> FindOrphanVat(string[] lines, List<Amounts.Hit> amounts)
        {
            var res = new List<decimal>();
            var byLine = amounts.ToLookup(a => a.Line);
            for (int i = 0; i < lines.Length; i++)
            {
                var nl = Txt.Norm(lines[i]);
                if (!KwVat.IsMatch(nl) || NotVatLine.IsMatch(nl) || RxRate.IsMatch(lines[i]) || KwNetLabel.IsMatch(nl)) continue;
                var cand = byLine[i].Where(a => a.Value > 0).ToList();
                if (cand.Count == 1) res.Add(cand[0].Value);
            }
            return res;
        }

        static void FinishVat(ExtractResult r, decimal? gross, decimal? net, string whole, List<decimal> orphans)
        {
            // The first unlabelled amount that is below the gross and matches its 19 or 7 percent
            // share sets r.Vat. E.g. G = 10.70 and amount 0.70: 19 gives 1.71 and fails, 7 gives
            // 0.70 and passes.
            if (gross != null && gross.Value > 0 && r.Vat.Count == 0 && orphans != null)
            {
                decimal G = gross.Value;
                foreach (var o in orphans)
                {
                    foreach (var rt in new[] { 19m, 7m })
                    {
                        decimal derived = Round2(G * rt / (100 + rt));
                        if (o < G && Close(o, derived, 0.03m))
                        {
                            r.Vat.Add(new VatPart { Rate = rt, Amount = o });
                            r.Hints.Add("MwSt-Satz fehlte im erkannten Text und wurde aus dem Betrag abgeleitet (" + Fmt.Rate(rt) + " %): bitte prüfen.");
                            break;
                        }
                    }
                    if (r.Vat.Count > 0) break;
                }
            }
            if (r.Vat.Count == 0)
            {
                // Only reached when no VAT part exists, and then adds a 0 percent part.
                if (RxPar19.IsMatch(whole) || KwSmall.IsMatch(whole))
                {
                    r.Vat.Add(new VatPart { Rate = 0, Amount = 0m });
                    r.Hints.Add("Hinweis auf fehlenden Steuerausweis erkannt (zum Beispiel Kleinunternehmer, steuerfrei): MwSt 0 eingetragen, bitte prüfen.");
                }
            }
            // The reverse-charge hint is added independently of every other branch.
            if (KwReverse.IsMatch(whole)) r.Hints.Add("Hinweis auf Reverse-Charge oder innergemeinschaftliche Leistung erkannt: Steuer nicht vom Händler ausgewiesen.");
            if (gross != null && r.Vat.Count > 0)
            {
                decimal G = gross.Value;
                // With a single positive rate, derived is the VAT share of the gross, e.g. G = 119
                // at 19 gives 19.00. A null amount is filled with derived. A row that covers less
                // than the gross keeps its amount and only gets a hint. A read amount off by more
                // than 0.05 is replaced.
                if (r.Vat.Count == 1)
                {
                    var v = r.Vat[0];
                    if (v.Rate > 0)
                    {
                        decimal derived = Round2(G * v.Rate / (100 + v.Rate));
                        if (v.Amount == null)
                        {
                            v.Amount = derived; v.Computed = true;
                            r.Hints.Add("MwSt-Betrag aus Brutto und Satz berechnet, nicht auf dem Beleg gelesen.");
                        }
                        else if (v.RowGross != null && v.RowGross.Value < G - 0.005m && v.RowGross.Value > 0)
                            r.Hints.Add("Nur ein Steuersatz wurde gelesen, die Zeile deckt nicht den ganzen Gesamtbetrag ab (es gibt wohl weitere Steuersätze): bitte MwSt prüfen und ergänzen.");
                        else if (!Close(v.Amount.Value, derived, 0.05m))
                        {
                            v.Amount = derived; v.Computed = true;
                            r.Hints.Add("Gelesener MwSt-Betrag passte nicht zum Brutto; aus Brutto und Satz berechnet: bitte prüfen.");
                        }
                    }
                }
                else
                {
                    // With several rates, an amount above |G| or below zero is cleared and treated
                    // as missing, and sum is only compared when every amount is valid.
                    decimal sum = 0; bool miss = false;
                    foreach (var v in r.Vat)
                    {
                        if (v.Amount == null) miss = true;
                        else if (v.Amount.Value > Math.Abs(G) || v.Amount.Value < 0) { v.Amount = null; miss = true; }
                        else sum += v.Amount.Value;
                    }
                    if (miss) r.Hints.Add("Mehrere Steuersätze erkannt, aber nicht alle MwSt-Beträge lesbar: bitte ergänzen.");
                    else if (sum > Math.Abs(G)) r.Hints.Add("MwSt-Summe größer als der Gesamtbetrag: bitte prüfen.");
                }
            }
            else if (gross != null && r.Vat.Count == 0)
                r.Hints.Add("Keine MwSt erkannt: bitte Satz und Betrag von Hand ergänzen, falls auf dem Beleg ausgewiesen.");
            // Net is the gross minus r.VatTotal when both exist, otherwise the labelled net. If
            // neither exists, r.Net is left unchanged.
            if (r.VatTotal != null && gross != null) r.Net = gross.Value - r.VatTotal.Value;
            else if (net != null) r.Net = net;
        }
    }
}
