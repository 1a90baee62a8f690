/*
 * Validates and applies manual corrections to a receipt, collects and hashes input files, and
 * keeps the register of all receipts as an XML file. Editor.Apply runs ParseDate, ParseRates and
 * the amount and currency checks, and writes to the Beleg only after all of them pass. Because
 * Apply changes the given Beleg in place, Diff needs a separate object holding the earlier values;
 * AppendLog then writes Diff's result as one pipe-separated line per changed field. Files.Collect
 * gathers candidate files from files and folders. Register detects duplicates by hash under its
 * Sync lock, and Save and Load use a temp file and a .bak copy so a damaged register can be
 * recovered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace LorviRia
{
    /// <summary>
    /// Stateless helpers. Apply returns before touching the Beleg whenever any input fails, so a
    /// rejected edit leaves the receipt unchanged.
    /// </summary>
    public static class Editor
    {
        /// <summary>Prueft und uebersetzt ein eingegebenes Datum. Leer ist erlaubt.</summary>
        public static bool ParseDate(string s, DateTime now, out DateTime? date, out string error)
        {
            date = null;
            error = null;
            // A null input is treated like an empty one, and an empty date is accepted as no date.
            s = (s ?? "").Trim();
            if (s.Length == 0) return true;                       // leer ist erlaubt: kein Datum

            // Erst die eigene Datumserkennung, wenn sie genau die ganze Eingabe trifft.
            var hits = Dates.Find(new[] { s }, now);
            // The recogniser's hit is used only if there is exactly one and its text, apart from
            // surrounding blanks, is the whole input. For "3.4.2024 bezahlt" a hit does not cover
            // the whole input, so parsing falls through to the fixed formats. Regex.Escape makes
            // the dots in the hit literal.
            if (hits.Count == 1 && Regex.IsMatch(s, @"^\s*" + Regex.Escape(hits[0].Text) + @"\s*$"))
            {
                date = hits[0].Date;
                return true;
            }

            // Danach die kompakten Eingabeformate.
            DateTime d;
            // Any one of these exact patterns may match. The result must still pass
            // Dates.Plausible against now, so a well-formed date can still be rejected.
            string[] pats = { "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "yyyy-MM-dd", "d/M/yyyy" };
            if (DateTime.TryParseExact(s, pats, Fmt.Inv,
                DateTimeStyles.None, out d) && Dates.Plausible(d, now))
            {
                date = d;
                return true;
            }
            error = "Das Datum '" + s + "' ist ungültig oder liegt zu weit in der Zukunft. Format: TT.MM.JJJJ.";
            return false;
        }

        /// <summary>Prueft die MwSt-Eingabe: mehrere Saetze mit ; oder , getrennt, mit Prozent.</summary>
        public static bool ParseRates(string s, out List<decimal> rates, out string error)
        {
            rates = new List<decimal>();
            error = null;
            s = (s ?? "").Trim();
            if (s.Length == 0) return true;
            // Percent signs become blanks before splitting on runs of ; / , + and spaces, so
            // "7%;19%" yields the tokens "7" and "19". Empty tokens are dropped.
            foreach (var tok in Regex.Split(s.Replace("%", " "), @"[;/,+ ]+").Where(t => t.Length > 0))
            {
                var p = Amounts.Parse(tok.Replace("%", ""));
                // Each rate must parse and lie between 0 and 30 inclusive. The first bad token
                // ends parsing with an error naming that token.
                if (p == null || p.Value < 0 || p.Value > 30)
                {
                    error = "Der MwSt-Satz '" + tok + "' ist ungültig. Beispiele: 19 oder 7 oder 7;19.";
                    return false;
                }
                // Duplicates are dropped and first-seen order is kept, so "19;7;19" gives [19, 7].
                if (!rates.Contains(p.Value)) rates.Add(p.Value);
            }
            return true;
        }

        /// <summary>Wendet die Eingaben auf das Register an. Bei einem Satz wird ein leeres
        /// MwSt-Feld aus Brutto und Satz errechnet und ist als nachgerechnet markiert.
        /// Bei mehreren Saetzen verlangen wir die vom Register erkannte Satzmenge und lassen
        /// den Betrag leer: es gibt keine sichere Regel, wie sie zu verteilen waere.</summary>
        public static bool Apply(Beleg b, EditInput e, DateTime now, out string error)
        {
            error = null;
            DateTime? d;
            if (!ParseDate(e.Date, now, out d, out error)) return false;

            decimal? gross = null;
            if (!String.IsNullOrWhiteSpace(e.Gross))
            {
                gross = Amounts.Parse(e.Gross);
                if (gross == null)
                {
                    error = "Der Bruttobetrag '" + e.Gross + "' ist ungültig. Beispiel: 1.234,56 oder 23,80.";
                    return false;
                }
                // The limit applies to the magnitude, so negative gross amounts pass up to minus
                // ten million.
                if (Math.Abs(gross.Value) > 10000000)
                {
                    error = "Der Bruttobetrag ist unplausibel groß.";
                    return false;
                }
            }

            List<decimal> rates;
            if (!ParseRates(e.Rates, out rates, out error)) return false;

            decimal? tax = null;
            if (!String.IsNullOrWhiteSpace(e.VatAmount))
            {
                tax = Amounts.Parse(e.VatAmount);
                if (tax == null)
                {
                    error = "Der MwSt-Betrag '" + e.VatAmount + "' ist ungültig.";
                    return false;
                }
            }

            // Null, empty or blank currency becomes EUR. Input is uppercased, so "eur" is accepted
            // as EUR.
            string cur = (e.Currency ?? "EUR").Trim().ToUpperInvariant();
            if (cur.Length == 0) cur = "EUR";
            if (!Regex.IsMatch(cur, @"^[A-Z]{3}$"))
            {
                error = "Die Währung muss ein dreistelliger Code sein, zum Beispiel EUR.";
                return false;
            }

            List<VatPart> vat = new List<VatPart>();
            // Without a rate, a VAT amount alone is rejected. A gross amount alone is fine and
            // leaves the VAT list empty.
            if (rates.Count == 0)
            {
                if (tax != null) { error = "Bitte zum MwSt-Betrag auch den MwSt-Satz angeben."; return false; }
            }
            else if (rates.Count == 1)
            {
                decimal r = rates[0];
                var p = new VatPart { Rate = r };
                // An entered amount wins. Otherwise the VAT contained in gross is derived as
                // gross*r/(100+r), rounded to cents with halves away from zero, and flagged
                // Computed. Example: 23.80 at 19 gives 23.80*19/119 = 3.80.
                if (tax != null) p.Amount = tax;
                else if (gross != null) { p.Amount = Math.Round(gross.Value * r / (100 + r), 2, MidpointRounding.AwayFromZero); p.Computed = true; }
                // Magnitudes are compared, so the check works for negative amounts as well.
                if (p.Amount != null && gross != null && Math.Abs(p.Amount.Value) > Math.Abs(gross.Value))
                {
                    error = "Der MwSt-Betrag ist größer als der Bruttobetrag.";
                    return false;
                }
                vat.Add(p);
            }
            else
            {
                // Mehrere Saetze verlangen die vom Register erkannte Satzmenge. Stimmt sie, bleiben
                // die Altbetraege unveraendert.
                List<decimal> old = b.Vat.OrderBy(v => v.Rate).Select(v => v.Rate).ToList();
                // Both rate lists are sorted, so "19;7" matches a register entry holding 7 and 19
                // in any order.
                List<decimal> nev = rates.OrderBy(x => x).ToList();
                if (old.SequenceEqual(nev))
                {
                    // An amount is tolerated only if it equals the current VatTotal, for example
                    // when the form sends back the shown total unchanged. If VatTotal is null, any
                    // amount is rejected.
                    if (tax != null && (b.VatTotal == null || tax.Value != b.VatTotal.Value))
                    {
                        error = "Bei mehreren Steuersätzen lässt sich der MwSt-Betrag hier nicht ändern. Tragen Sie bei Bedarf einen einzelnen Satz ein oder korrigieren Sie in der CSV.";
                        return false;
                    }
                    // Fresh VatPart objects are built with the same rate, amount and Computed flag
                    // instead of reusing the existing list.
                    vat = b.Vat.Select(v => new VatPart { Rate = v.Rate, Amount = v.Amount, Computed = v.Computed }).ToList();
                }
                else
                {
                    if (tax != null)
                    {
                        error = "Bei mehreren Steuersätzen kann kein gemeinsamer MwSt-Betrag eingetragen werden. Lassen Sie den Betrag leer.";
                        return false;
                    }
                    // neue Satzmenge ohne sicheren Betrag: CSV und Register verzichten ehrlich auf die
                    // Beträge, statt eine falsche Verteilung zu raten
                    vat = nev.Select(r => new VatPart { Rate = r }).ToList();
                }
            }

            // All checks passed; from here on the Beleg is overwritten field by field.
            b.Date = d;
            b.Gross = gross;
            b.Vat = vat;
            b.Merchant = Txt.Collapse(e.Merchant);
            b.InvoiceNo = Txt.Collapse(e.InvoiceNo);
            b.Category = Txt.Collapse(e.Category);
            // The note is only trimmed and keeps inner line breaks, unlike the fields passed
            // through Txt.Collapse.
            b.Note = (e.Note ?? "").Trim();
            b.Currency = cur;
            return true;
        }

        // ------------------------------------------------------------------
        // Protokoll

        private static string D(DateTime? d)  { return d == null ? "" : Fmt.DateDe(d.Value); }
        /// <summary>
        /// D and M render null as empty text, so Diff treats a missing value like an empty one.
        /// </summary>
        private static string M(decimal? v)   { return v == null ? "" : Fmt.Money(v.Value); }

        /// <summary>Ermittelt die geaenderten Felder, einschliesslich des abgeleiteten
        /// MwSt-Betrags und der MwSt-Saetze, damit der korrigierte Beleg aus dem
        /// Protokoll allein nachvollziehbar ist.</summary>
        public static List<Change> Diff(Beleg a, Beleg b)
        {
            List<Change> ch = new List<Change>();
            // A change is recorded only when the texts differ, with null and "" counted as equal.
            // The call order below fixes the order of lines in the log.
            Action<string, string, string> add = (f, o, n) =>
            {
                if ((o ?? "") != (n ?? "")) ch.Add(new Change { Field = f, Old = o ?? "", New = n ?? "" });
            };
            add("Belegdatum",     D(a.Date), D(b.Date));
            add("Brutto",         M(a.Gross), M(b.Gross));
            // The rates and the VAT total are compared as display text, so a recomputed amount
            // shows up even though it was not typed in.
            add("MwSt-Satz",      a.RatesText, b.RatesText);
            add("MwSt-Betrag",    M(a.VatTotal), M(b.VatTotal));
            add("Händler",        a.Merchant, b.Merchant);
            add("Rechnungsnummer",a.InvoiceNo, b.InvoiceNo);
            add("Kategorie",      a.Category, b.Category);
            add("Notiz",          a.Note, b.Note);
            add("Währung",        a.Currency, b.Currency);
            return ch;
        }

        /// <summary>Haengt die Aenderungen an das Korrekturprotokoll an. Eine neu angelegte
        /// Protokolldatei erhaelt zuerst eine Kopfzeile.</summary>
        public static void AppendLog(string root, Beleg b, IList<Change> changes, DateTime nowLocal)
        {
            // With no changes, nothing is written and no log file is created.
            if (changes.Count == 0) return;
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "Korrekturprotokoll.txt");
            // This is checked before opening because FileMode.Append creates a missing file.
            bool create = !File.Exists(path);
            // All lines are built first and written in one call. Each line starts with the same
            // timestamp and the receipt number padded to five digits, e.g. 42 becomes 00042.
            StringBuilder sb = new StringBuilder();
            foreach (Change c in changes)
                sb.Append(nowLocal.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv))
                  .Append(" | Beleg ").Append(b.No.ToString("00000", Fmt.Inv))
                  .Append(" | ").Append(Flat(b.SourceName))
                  .Append(" | ").Append(c.Field)
                  .Append(" | alt: ").Append(Flat(c.Old))
                  .Append(" | neu: ").Append(Flat(c.New)).Append("\r\n");
            // FileShare.Read lets others read the log while it is written. UTF8Encoding(create)
            // emits a byte order mark only for a new file, so appends never place one mid-file.
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(create)))
            {
                // The header goes only into a newly created file, ahead of the first entries.
                if (create) w.Write("# BelegBox Korrekturprotokoll: Zeit | Beleg | Originaldatei | Feld | alter Wert | neuer Wert\r\n");
                w.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Runs of CR, LF and pipe become one blank, so each entry stays on one line and its
        /// columns stay separable: "a|b\r\nc" becomes "a b c".
        /// </summary>
        private static string Flat(string s) { return Regex.Replace(s ?? "", @"[\r\n|]+", " ").Trim(); }

        /// <summary>
        /// One changed field with its old and new value as display text, empty rather than null.
        /// </summary>
        public sealed class Change
        {
            public string Field;
            public string Old;
            public string New;
        }
    }

    public static class Files
    {
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes; larger files are skipped by Collect.
        /// </summary>
        public const long MaxBytes = 100L * 1024 * 1024;          // 100 MB je Datei
        public static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };
        public static readonly string[] AllExt = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif", ".pdf" };

        public static bool IsSupported(string path)
        {
            // The extension is lowercased before lookup, so ".JPG" counts. A path without an
            // extension yields "" and is rejected.
            return AllExt.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());
        }
        public static bool IsPdf(string path)
        {
            return String.Equals(Path.GetExtension(path ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file is hashed in 81920-byte blocks. The cancel callback is checked after every read
        /// and aborts with OperationCanceledException. The share flags allow opening while others
        /// write to or delete the file.
        /// </summary>
        public static string Sha256(string path, Func<bool> cancel)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] buf = new byte[81920];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (cancel != null && cancel()) throw new OperationCanceledException();
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                // The empty final block completes the hash; sha.Hash is only available after it.
                sha.TransformFinalBlock(buf, 0, 0);
                // The hex digits are joined and lowercased: bytes AB 01 give "AB-01" and then
                // "ab01", so every hash is 64 lowercase characters.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string Norm(string p)
        {
            string f = Path.GetFullPath(p);
            // Trailing separators are removed except on short roots: "C:\Belege\" becomes
            // "C:\Belege", while "C:\" stays as it is.
            return f.Length > 3 ? f.TrimEnd('\\', '/') : f;
        }

        public static bool IsInside(string child, string parent)
        {
            string c = Norm(child), p = Norm(parent);
            if (String.Equals(c, p, StringComparison.OrdinalIgnoreCase)) return true;
            // The parent plus a backslash must be a prefix, so "C:\Belege2" is not inside
            // "C:\Belege". Comparison ignores case.
            return c.StartsWith(p.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sammelt unterstuetzte Dateien aus den angegebenen Dateien und Ordnern.
        /// Verborgene und Systemdateien werden uebersprungen; verborgene, System- und
        /// verlinkte Unterordner werden nicht durchsucht.</summary>
        public static List<string> Collect(IEnumerable<string> paths, bool recurse,
            string excludeRoot, List<string> skipped, int max = 5000)
        {
            List<string> res = new List<string>();
            // Normalised paths, compared ignoring case, ensure that a file reached twice is
            // returned once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Action<string> add = f =>
            {
                try
                {
                    // In folder scans add is called only for supported files, so this reason is
                    // reported only for paths given directly.
                    if (!IsSupported(f)) { if (skipped != null) skipped.Add(f + ": Dateityp wird nicht unterstützt"); return; }
                    FileInfo fi = new FileInfo(f);
                    // Files whose names start with "~$" are dropped without a skip entry.
                    if (Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal)) return;
                    // The checks run in this order, which decides the single reason reported for a
                    // file.
                    if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    { if (skipped != null) skipped.Add(f + ": versteckte oder Systemdatei"); return; }
                    if (excludeRoot != null && IsInside(f, excludeRoot))
                    { if (skipped != null) skipped.Add(f + ": liegt im Ablageordner"); return; }
                    if (fi.Length == 0) { if (skipped != null) skipped.Add(f + ": leere Datei"); return; }
                    if (fi.Length > MaxBytes) { if (skipped != null) skipped.Add(f + ": größer als 100 MB"); return; }
                    // Duplicates and files beyond max are left out without a skip entry.
                    if (seen.Add(Norm(f)) && res.Count < max) res.Add(f);
                }
                catch (Exception ex)
                {
                    // eine einzelne Datei darf das Sammeln nicht beenden
                    if (skipped != null) skipped.Add(f + ": " + ex.Message);
                }
            };

            foreach (string start in paths)
            {
                if (String.IsNullOrWhiteSpace(start)) continue;
                try
                {
                    // A path naming a file goes straight to add and is not treated as a folder.
                    if (File.Exists(start)) { add(start); continue; }
                    if (!Directory.Exists(start)) { if (skipped != null) skipped.Add(start + ": nicht gefunden"); continue; }
                    // Depth-first traversal uses an explicit stack; subfolders are popped in
                    // reverse order of GetDirectories.
                    Stack<string> stack = new Stack<string>();
                    stack.Push(start);
                    // The walk stops as soon as max files are collected.
                    while (stack.Count > 0 && res.Count < max)
                    {
                        string d = stack.Pop();
                        try
                        {
                            DirectoryInfo di = new DirectoryInfo(d);
                            // The start folder is scanned even if hidden. Hidden, system and
                            // reparse-point subfolders are skipped, so linked folders are not
                            // followed.
                            if (d != start && (di.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                                continue;
                            // A folder in the excluded root is skipped with all its contents,
                            // including when the start folder itself lies there.
                            if (excludeRoot != null && IsInside(d, excludeRoot)) continue;
                            // Files are added in case-insensitive name order, so results within
                            // one folder are stable.
                            foreach (string f in Directory.GetFiles(d).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                                if (IsSupported(f)) add(f);
                            if (recurse)
                                foreach (string sub in Directory.GetDirectories(d))
                                    stack.Push(sub);
                        }
                        catch (Exception ex)
                        {
                            // An unreadable folder is reported, and the walk continues with the
                            // rest of the stack.
                            if (skipped != null) skipped.Add(d + ": " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (skipped != null) skipped.Add(start + ": " + ex.Message);
                }
            }
            return res;
        }
    }

    /// <summary>Das Register aller eingelesenen Belege mit allen Belegfeldern. Dubletten
    /// werden am vollen SHA-256 erkannt.</summary>
    public sealed class Register
    {
        public const string FileName = "BelegBox-Register.xml";

        /// <summary>
        /// Items and NextNo are guarded by Sync in ByHash, ById and TryAdd.
        /// </summary>
        public List<Beleg> Items = new List<Beleg>();
        public int NextNo = 1;
        public string Path = "";
        public readonly object Sync = new object();

        public static string PathIn(string root) { return System.IO.Path.Combine(root, FileName); }

        /// <summary>
        /// The match is exact and case-sensitive on the stored hash text.
        /// </summary>
        public Beleg ByHash(string sha) { lock (Sync) return Items.FirstOrDefault(b => b.Sha256 == sha); }
        public Beleg ById(string id)    { lock (Sync) return Items.FirstOrDefault(b => b.Id == id); }

        public bool TryAdd(Beleg b, out Beleg existing)
        {
            lock (Sync)
            {
                // C# lock is reentrant, so calling ByHash while already holding Sync does not
                // block.
                existing = ByHash(b.Sha256);
                if (existing != null) return false;
                // A number is taken only for a new entry, so rejected duplicates never use up
                // numbers.
                b.No = NextNo++;
                Items.Add(b);
                return true;
            }
        }

        /// <summary>
        /// Characters XML cannot hold, such as U+0001, are removed so that Save does not throw on
        /// them.
        /// </summary>
        private static string Clean(string s)
        {
            if (String.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (XmlConvert.IsXmlChar(c)) sb.Append(c);
            return sb.ToString();
        }

        private static string Dec(decimal? v)
        {
            // Null stays null, so Save omits the attribute; otherwise there are always two
            // decimals: 23.8 gives "23.80".
            return v == null ? null : v.Value.ToString("0.00", Fmt.Inv);
        }

        public static Register Load(string path, out string warning)
        {
            warning = null;
            Register r = new Register { Path = path };
            // A missing register file is not an error: an empty register with no warning is
            // returned.
            if (!File.Exists(path)) return r;
            string err;
            if (TryRead(path, r, out err)) return r;

            // The damaged file is copied aside with a local timestamp, e.g.
            // path.defekt-20240105-093000 style names built from yyyyMMdd-HHmmss.
            string broken = path + ".defekt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Fmt.Inv);
            // If the copy fails, broken becomes null and the warning omits its location.
            try { File.Copy(path, broken, true); } catch { broken = null; }
            // A fresh register is used because r may hold items from the failed read.
            Register r2 = new Register { Path = path };
            string bak = path + ".bak", err2;
            if (File.Exists(bak) && TryRead(bak, r2, out err2))
            {
                warning = "Die Belegliste war beschädigt (" + err + "). Es wurde die Sicherungsdatei " + System.IO.Path.GetFileName(bak) +
                    " geladen" + (broken != null ? "; die beschädigte Datei liegt unter " + broken : "") +
                    ". Änderungen seit der letzten Sicherung können fehlen.";
                return r2;
            }
            warning = "Die Belegliste war beschädigt (" + err + ") und es gibt keine brauchbare Sicherungsdatei. " +
                "Sie beginnt leer" + (broken != null ? "; die beschädigte Datei liegt unter " + broken : "") +
                ". Die abgelegten Belegdateien selbst sind unberührt.";
            // A new register is returned rather than r, which may be partly filled.
            return new Register { Path = path };
        }

        private static bool TryRead(string path, Register r, out string error)
        {
            error = null;
            try
            {
                XElement root = XDocument.Load(path).Root;
                // The root must be named belegbox; otherwise the file counts as damaged.
                if (root == null || root.Name != "belegbox") { error = "kein BelegBox-Register"; return false; }
                int no;
                // A missing, invalid or non-positive nextNo becomes 1. It is raised later past the
                // highest number read.
                r.NextNo = int.TryParse((string)root.Attribute("nextNo"), out no) && no > 0 ? no : 1;
                foreach (XElement e in root.Elements("beleg"))
                {
                    Beleg b = new Beleg();
                    // Without an id attribute, the Beleg keeps the Id it was created with.
                    b.Id = (string)e.Attribute("id") ?? b.Id;
                    int n; b.No = int.TryParse((string)e.Attribute("no"), out n) ? n : 0;
                    b.SourcePath = (string)e.Attribute("sourcePath") ?? "";
                    b.SourceName = (string)e.Attribute("sourceName") ?? "";
                    b.Sha256 = (string)e.Attribute("sha256") ?? "";
                    long sz; b.Size = long.TryParse((string)e.Attribute("size"), out sz) ? sz : 0;
                    DateTime d;
                    if (DateTime.TryParseExact((string)e.Attribute("date"), "yyyy-MM-dd", Fmt.Inv,
                        DateTimeStyles.None, out d)) b.Date = d;
                    b.Gross = ParseDec((string)e.Attribute("gross"));
                    b.Merchant = (string)e.Attribute("merchant") ?? "";
                    b.InvoiceNo = (string)e.Attribute("invoiceNo") ?? "";
                    b.Category = (string)e.Attribute("category") ?? "";
                    b.Currency = (string)e.Attribute("currency") ?? "EUR";
                    // An unknown or missing status becomes the enum's default value.
                    BelegStatus s; b.Status = Enum.TryParse((string)e.Attribute("status"), out s) ? s : default(BelegStatus);
                    b.StoredRel = (string)e.Attribute("storedRel") ?? "";
                    DateTime stored;
                    // RoundtripKind keeps the kind written by the "o" format, and the value is
                    // then converted to UTC.
                    if (DateTime.TryParse((string)e.Attribute("storedAt"), Fmt.Inv,
                        DateTimeStyles.RoundtripKind, out stored)) b.StoredAtUtc = stored.ToUniversalTime();
                    DateTime imported;
                    if (DateTime.TryParse((string)e.Attribute("importedAt"), Fmt.Inv,
                        DateTimeStyles.RoundtripKind, out imported)) b.ImportedAtUtc = imported.ToUniversalTime();
                    b.OcrState = (string)e.Attribute("ocrState") ?? "";
                    b.DateConfidence = (string)e.Attribute("dateConf") ?? "";
                    b.GrossConfidence = (string)e.Attribute("grossConf") ?? "";
                    b.Note = (string)e.Element("note") ?? "";
                    b.OcrText = (string)e.Element("ocrText") ?? "";
                    foreach (XElement h in e.Elements("hint")) b.Hints.Add((string)h);
                    foreach (XElement v in e.Elements("vat"))
                    {
                        decimal rate;
                        // Rates are read without a sign or thousands separators. An unreadable
                        // rate drops that vat entry without error.
                        if (decimal.TryParse((string)v.Attribute("rate"), NumberStyles.AllowDecimalPoint, Fmt.Inv, out rate))
                            b.Vat.Add(new VatPart
                            {
                                Rate = rate,
                                Amount = ParseDec((string)v.Attribute("amount")),
                                Computed = (string)v.Attribute("computed") == "1"
                            });
                    }
                    // Entries without a hash are dropped. NextNo is raised past every number read:
                    // nextNo="5" with an entry no=9 gives 10.
                    if (b.Sha256.Length > 0) { r.Items.Add(b); if (b.No >= r.NextNo) r.NextNo = b.No + 1; }
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        private static decimal? ParseDec(string s)
        {
            decimal d;
            // A sign and a decimal point are allowed. Null, empty or other text gives null.
            return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Fmt.Inv, out d) ? (decimal?)d : null;
        }

        /// <summary>Schreibt das Register ueber eine Temp-Datei und ersetzt die alte Datei
        /// (Sicherung als .bak).</summary>
        public void Save()
        {
            if (String.IsNullOrEmpty(Path)) throw new InvalidOperationException("Kein Pfad für die Belegliste.");
            XElement root = new XElement("belegbox",
                new XAttribute("version", "1"),
                new XAttribute("nextNo", NextNo.ToString(Fmt.Inv)));
            foreach (Beleg b in Items)
            {
                XElement e = new XElement("beleg");
                // Empty values are not written, so they read back as the defaults TryRead assigns.
                Action<string, string> set = (n, v) => { if (!String.IsNullOrEmpty(v)) e.SetAttributeValue(n, Clean(v)); };
                set("id", b.Id);
                set("no", b.No.ToString(Fmt.Inv));
                set("sourcePath", b.SourcePath);
                set("sourceName", b.SourceName);
                set("sha256", b.Sha256);
                set("size", b.Size.ToString(Fmt.Inv));
                set("date", b.Date == null ? null : Fmt.DateIso(b.Date.Value));
                set("gross", Dec(b.Gross));
                set("merchant", b.Merchant);
                set("invoiceNo", b.InvoiceNo);
                set("category", b.Category);
                set("currency", b.Currency);
                set("status", b.Status.ToString());
                set("storedRel", b.StoredRel);
                set("storedAt", b.StoredAtUtc == null ? null : b.StoredAtUtc.Value.ToString("o", Fmt.Inv));
                set("importedAt", b.ImportedAtUtc.ToString("o", Fmt.Inv));
                set("ocrState", b.OcrState);
                set("dateConf", b.DateConfidence);
                set("grossConf", b.GrossConfidence);
                if (!String.IsNullOrEmpty(b.Note)) e.Add(new XElement("note", Clean(b.Note)));
                // OCR text is cut to its first 30000 characters before saving.
                if (!String.IsNullOrEmpty(b.OcrText))
                    e.Add(new XElement("ocrText", Clean(b.OcrText.Length > 30000 ? b.OcrText.Substring(0, 30000) : b.OcrText)));
                foreach (string h in b.Hints) e.Add(new XElement("hint", Clean(h)));
                // Null attribute arguments are ignored by XElement, so missing amounts and the
                // computed flag are simply left out.
                foreach (VatPart v in b.Vat)
                    e.Add(new XElement("vat",
                        new XAttribute("rate", v.Rate.ToString(Fmt.Inv)),
                        v.Amount == null ? null : new XAttribute("amount", v.Amount.Value.ToString("0.00", Fmt.Inv)),
                        v.Computed ? new XAttribute("computed", "1") : null));
                root.Add(e);
            }
            string dir = System.IO.Path.GetDirectoryName(Path);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = Path + ".tmp";
            // Writing to the temp file first leaves the current register intact if writing fails.
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(tmp);
            // File.Replace swaps in the new file and keeps the previous one as .bak, the copy Load
            // falls back to. On the very first save there is no .bak yet.
            if (File.Exists(Path)) File.Replace(tmp, Path, Path + ".bak");
            else File.Move(tmp, Path);
        }
    }

    public sealed class ImportOutcome
    {
        public Beleg Beleg;            // neuer Beleg, oder null bei bekanntem Dublett / Fehler
        public Beleg Existing;         // bei bekanntem Dublett der vorhandene Beleg
        /// <summary>
        /// Set when the import did not succeed; Message then holds the reason.
        /// </summary>
        public bool Failed;
        public string Message = "";
    }

    /// <summary>
    /// Result of a text recognition run: success flag, the text, the page count and a message.
    /// </summary>
    public sealed class OcrOutcome
    {
        public bool Ok;
        public string Text = "";
        public int Pages;
        public string Message = "";
    }
}
