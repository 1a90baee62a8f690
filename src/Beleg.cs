/*
 * One receipt entry of the register: where it came from, its checksum, the values recognised or
 * typed in, and where its copy was filed. Register.Save writes every field and TryRead reads it
 * back; the derived values (rates text, VAT total, net, incompleteness) are computed on access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorviRia
{
    /// <summary>Neu is the default, which TryRead falls back to for an unknown status.</summary>
    public enum BelegStatus { Neu, Geprueft, Abgelegt }

    public sealed class Beleg
    {
        public string Id = Guid.NewGuid().ToString("N");
        public int No;
        public string SourcePath = "";
        public string SourceName = "";
        public string Sha256 = "";
        public long Size;
        public DateTime? Date;
        public decimal? Gross;
        public string Merchant = "";
        public string InvoiceNo = "";
        public string Category = "";
        public string Currency = "EUR";
        public BelegStatus Status;
        public string StoredRel = "";            // Ablagepfad relativ zum Ablageordner
        public DateTime? StoredAtUtc;
        public DateTime ImportedAtUtc = DateTime.UtcNow;
        public string OcrState = "";             // Ok, KeinText, Fehler, NichtVerfuegbar
        public string DateConfidence = "";
        public string GrossConfidence = "";
        public string Note = "";
        public string OcrText = "";
        public List<string> Hints = new List<string>();
        public List<VatPart> Vat = new List<VatPart>();

        /// <summary>The rates in ascending order, for example "7;19".</summary>
        public string RatesText { get { return string.Join(";", Vat.OrderBy(v => v.Rate).Select(v => Fmt.Rate(v.Rate))); } }

        /// <summary>Null when there is no part or a part has no amount, as ExtractResult.VatTotal.</summary>
        public decimal? VatTotal { get { return Vat.Count == 0 || Vat.Any(v => v.Amount == null) ? (decimal?)null : Vat.Sum(v => v.Amount.Value); } }

        public decimal? Net { get { return Gross != null && VatTotal != null ? Gross - VatTotal : null; } }

        /// <summary>Date, gross or merchant missing.</summary>
        public bool Incomplete { get { return Date == null || Gross == null || string.IsNullOrWhiteSpace(Merchant); } }

        public void ApplyExtract(ExtractResult r)
        {
            Date = r.Date; DateConfidence = r.DateConfidence;
            Gross = r.Gross; GrossConfidence = r.GrossConfidence;
            Vat = r.Vat;
            Merchant = r.Merchant; InvoiceNo = r.InvoiceNo; Currency = r.Currency;
            Hints.AddRange(r.Hints);
        }

        /// <summary>A copy of the values the user can edit; the VAT parts are copied too.</summary>
        public Beleg CloneValues()
        {
            return new Beleg
            {
                Date = Date, Gross = Gross, Merchant = Merchant, InvoiceNo = InvoiceNo,
                Category = Category, Note = Note, Currency = Currency,
                Vat = Vat.Select(v => new VatPart { Rate = v.Rate, Amount = v.Amount, Computed = v.Computed, RowGross = v.RowGross }).ToList(),
            };
        }
    }
}
