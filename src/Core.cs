/*
 * Keeps the receipt list as an XML file beside the filed receipts and moves new receipts from
 * reading to filing. Loading retries short lock errors, then falls back from a damaged list to its
 * .bak copy, and marks the result unsaveable whenever overwriting could lose data. Saving writes a
 * temporary file and swaps it in. Importing hashes a file, reports an already known checksum as a
 * duplicate, and otherwise builds an unnumbered entry from recognised text. Filing copies the
 * original, re-hashes the copy and moves it to a free generated name, while a batch saves the list
 * after every copied receipt. Separate passes re-hash filed copies and rename them after field
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace LorviRia {
// ------------------------------------------------------------------ Register
public sealed class Register {
    public const string FileName = "BelegBox-Register.xml";

    /// <summary>
    /// Target of Save, which throws while this is empty; Load sets it on every register it returns,
    /// including the empty fallback ones.
    /// </summary>
    public string Path = "";
    public List<Beleg> Items = new List<Beleg>();
    /// <summary>
    /// Number that TryAdd hands out next; loading raises it above the highest stored number.
    /// </summary>
    public int NextNo = 1;
    public int Dropped;                  // beim Laden aussortierte Einträge ohne Prüfsumme
    public string LoadError;             // Lesefehler beim letzten Laden (temporärer Lesefehler) -> nichts überschreiben
    public bool ReadOnly;                // dieselbe Liste ist anderswo geöffnet -> nichts überschreiben
    public readonly object Sync = new object();   // Batches und die Zähler-Suche sperren, Nummern bleiben lückenlos

    /// <summary>
    /// True exactly when Save would pass its LoadError and ReadOnly checks, so callers can test
    /// before saving instead of catching the exception.
    /// </summary>
    public bool CanSave { get { return LoadError == null && !ReadOnly; } }

    public static string PathIn(string root) { return System.IO.Path.Combine(root, FileName); }

    /// <summary>
    /// Returns the first entry whose checksum text is exactly equal (ordinal ==), or null when
    /// there is none.
    /// </summary>
    public Beleg ByHash(string sha) { lock (Sync) return Items.FirstOrDefault(b => b.Sha256 == sha); }
    /// <summary>
    /// Unlike ByHash this takes no lock.
    /// </summary>
    public Beleg ById(string id) { return Items.FirstOrDefault(b => b.Id == id); }

    // Hängt den Beleg nur an, wenn die Prüfsumme noch nicht vorhanden ist. Die Suche und die
    // Nummernvergabe laufen gemeinsam unter dem Sperrobjekt, damit zwei Hintergrund-Batches nicht
    // dieselbe Nummer vergeben (Nummern bleiben lückenlos und eindeutig).
    public bool TryAdd(Beleg b, out Beleg existing) {
        // Monitor locks are re-entrant, so the nested lock in ByHash on the same thread does not
        // block here.
        lock (Sync) {
            existing = ByHash(b.Sha256);
            if (existing != null) return false;
            // Post-increment: with NextNo at 7 the new entry gets 7 and the counter becomes 8.
            b.No = NextNo++;
            Items.Add(b);
            return true;
        }
    }

    /// <summary>
    /// Drops every character XmlConvert.IsXmlChar rejects, such as control characters in recognised
    /// text, so writing the XML does not fail on them; null or empty input gives "".
    /// </summary>
    static string Clean(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s) if (XmlConvert.IsXmlChar(ch)) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// Two decimals, invariant culture: 12.5 becomes "12.50". Null stays null, so Save leaves the
    /// attribute out.
    /// </summary>
    static string Dec(decimal? v) { return v == null ? null : v.Value.ToString("0.00", Fmt.Inv); }

    /// <summary>
    /// Outcomes in order: no main file gives an empty, saveable list; a readable main file is
    /// returned; lock or access errors end in an empty list with LoadError set; any other read
    /// error copies the main file aside and tries the .bak file.
    /// </summary>
    public static Register Load(string path, out string warning) {
        warning = null;
        var reg = new Register { Path = path };
        if (!File.Exists(path)) {
            // Hauptdatei fehlt: gibt es noch die Sicherung, wird die Liste trotzdem leer begonnen. Die .bak
            // NICHT automatisch einlesen und beim nächsten Speichern per Move an den Hauptpfad
            // verschieben (der alte Stand käme zurück und frühere Einträge würden stillschweigend
            // aus der Anzeige verschwinden). Die Sicherung bleibt unangetastet im Ablageordner, der
            // Nutzer kann sie bei Bedarf von Hand zurückholen.
            if (File.Exists(path + ".bak")) warning =
                "Die Belegliste BelegBox-Register.xml fehlt, aber die Sicherungsdatei BelegBox-Register.xml.bak "
                + "ist vorhanden. Die Liste beginnt leer. Nächster Schritt: bei Bedarf die .bak-Datei "
                + "im Ablageordner in BelegBox-Register.xml umbenennen und BelegBox neu starten.";
            return reg;
        }
        // Hold the result of the last read attempt, which decides the branch taken after the loop.
        string mainError = null; bool mainIo = false;
        for (int attempt = 0; ; attempt++) {
            // A new Register for every attempt, so entries half-read by a failed attempt are not
            // carried over.
            reg = new Register { Path = path };
            if (TryRead(path, reg, out mainError, out mainIo)) {
                if (reg.Dropped > 0) warning = reg.Dropped +
                    " Eintrag/Einträge der Belegliste ohne Prüfsumme wurden nicht geladen und "
                    + "gehen beim nächsten Speichern verloren. Die Datei BelegBox-Register.xml.bak " +
                    "enthält noch den früheren Stand.";
                return reg;
            }
            // Only lock or access errors are retried: attempts 0 to 5 give six reads with at most
            // five pauses of 150 ms.
            if (!mainIo || attempt >= 5) break;
            Thread.Sleep(150);
        }
        if (mainIo) {
            // Temporärer Lesefehler: die Datei bleibt unverändert liegen. Speichern wird verweigert,
            // bis die Datei wieder einlesbar ist.
            warning = "Die Belegliste konnte nicht gelesen werden ("
                + mainError + "). Sie ist wahrscheinlich nur vorübergehend gesperrt "
                + "(OneDrive, Virenscanner oder ein zweites Fenster). Es wird nichts gespeichert, damit "
                + "nichts überschrieben wird. Nächster Schritt: Ablageordner erneut wählen oder "
                + "BelegBox neu starten.";
            // LoadError set makes CanSave false and Save throw, so the unreadable file cannot be
            // replaced.
            return new Register { Path = path, LoadError = mainError };
        }
        // Nicht-sperrbarer Fehler an der Hauptdatei. Die Hauptdatei wird nur kopiert, nicht umbenannt
        // (die Sicherung kann selbst gerade gesperrt, aber gültig sein).
        string corrupted = path + ".defekt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Fmt.Inv);
        // The copy overwrites a file of the same name; if it fails, corrupted becomes null and the
        // messages leave out the location.
        try { File.Copy(path, corrupted, true); } catch { corrupted = null; }

        // Stays an empty register when there is no .bak file; then bakError stays null and bakIo
        // false.
        var bak = new Register { Path = path };
        string bakError = null; bool bakIo = false;
        string bakPath = path + ".bak";
        if (File.Exists(bakPath)) {
            for (int attempt = 0; ; attempt++) {
                bak = new Register { Path = path };
                if (TryRead(bakPath, bak, out bakError, out bakIo)) break;
                if (!bakIo || attempt >= 5) break;
                Thread.Sleep(150);
            }
        }
        // True only if the last read of the .bak file failed with a lock or access error.
        if (bakIo) {
            // Sicherung ist nur vorübergehend gesperrt, die Hauptdatei ist unlesbar: Speichern wird
            // verweigert, damit die Sicherung nicht überschrieben wird.
            warning = "Die Belegliste war beschädigt (" + mainError + ") und die Sicherungsdatei "
                + "ist gerade nicht lesbar (" + bakError + "). Es wird nichts gespeichert, "
                + "damit die Sicherung nicht überschrieben wird. Nächster Schritt: "
                + "Ablageordner erneut wählen oder BelegBox neu starten.";
            return new Register { Path = path, LoadError = bakError };
        }
        // The file exists and no error was recorded, so the backup was read. Its register carries
        // the main path, so the next Save writes to the main file.
        if (File.Exists(bakPath) && bakError == null) {
            warning = "Die Belegliste war beschädigt (" + mainError + "). Es wurde die Sicherungsdatei "
                + System.IO.Path.GetFileName(bakPath) + " geladen"
                + (corrupted != null ? "; die beschädigte Datei liegt unter " + corrupted : "") +
                ". Änderungen seit der letzten Sicherung können fehlen.";
            return bak;
        }
        // Reached when the .bak file is missing or fails for other than lock reasons; the empty
        // list has no LoadError and can be saved.
        warning = "Die Belegliste war beschädigt (" + mainError
            + ") und es gibt keine brauchbare Sicherungsdatei. Sie beginnt leer"
            + (corrupted != null ? "; die beschädigte Datei liegt unter " + corrupted : "")
            + ". Die abgelegten Belegdateien selbst sind unberührt.";
        return new Register { Path = path };
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, so a document with a DTD fails with an
    /// XmlException, which TryRead counts as a non-retryable error.
    /// </summary>
    public static XDocument LoadXml(string path) {
        using (var reader = XmlReader.Create(path, new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        })) {
            return XDocument.Load(reader);
        }
    }

    // Liest ein Register; io = true bei Sperr-/Zugriffsfehlern (eine Wiederholung kann helfen).
    static bool TryRead(string path, Register r, out string error, out bool io) {
        // On success error stays null; Load depends on that to see that a backup was read.
        error = null; io = false;
        try {
            var doc = LoadXml(path);
            var root = doc.Root;
            // A wrong root element is a content error with io false, so it is not retried and
            // counts as a damaged file.
            if (root == null || root.Name != "belegbox") { error = "kein BelegBox-Register"; return false; }
            // Missing, non-numeric or non-positive nextNo becomes 1; the entry loop raises it if
            // needed.
            int nn; r.NextNo = int.TryParse((string)root.Attribute("nextNo"), out nn) && nn > 0 ? nn : 1;
            foreach (var e in root.Elements("beleg")) {
                var b = new Beleg();
                // Without an id attribute the new entry keeps the Id it already has.
                b.Id = (string)e.Attribute("id") ?? b.Id;
                // A missing or invalid number becomes 0.
                int no; b.No = int.TryParse((string)e.Attribute("no"), out no) ? no : 0;
                b.SourcePath = (string)e.Attribute("sourcePath") ?? "";
                b.SourceName = (string)e.Attribute("sourceName") ?? "";
                b.Sha256 = (string)e.Attribute("sha256") ?? "";
                long sz; b.Size = long.TryParse((string)e.Attribute("size"), out sz) ? sz : 0;
                DateTime d;
                // Only exactly "yyyy-MM-dd" is accepted; otherwise Date stays unset.
                if (DateTime.TryParseExact((string)e.Attribute("date"), "yyyy-MM-dd", Fmt.Inv, DateTimeStyles.None, out d))
                    b.Date = d;
                // Sign and decimal point only: "-3.20" parses, while "1,234.50" gives null.
                b.Gross = ParseDec((string)e.Attribute("gross"));
                b.Merchant = (string)e.Attribute("merchant") ?? "";
                b.InvoiceNo = (string)e.Attribute("invoiceNo") ?? "";
                b.Category = (string)e.Attribute("category") ?? "";
                // Save leaves empty values out, so an empty currency is read back as "EUR".
                b.Currency = (string)e.Attribute("currency") ?? "EUR";
                // An unknown status text gives the enum's default value.
                BelegStatus st; b.Status = Enum.TryParse((string)e.Attribute("status"), out st) ? st : default(BelegStatus);
                b.StoredRel = (string)e.Attribute("storedRel") ?? "";
                DateTime sa;
                // RoundtripKind keeps the "Z" or offset written with the "o" format, so the
                // conversion to UTC restores the stored instant.
                if (DateTime.TryParse((string)e.Attribute("storedAt"), Fmt.Inv, DateTimeStyles.RoundtripKind, out sa))
                    b.StoredAtUtc = sa.ToUniversalTime();
                DateTime ia;
                if (DateTime.TryParse((string)e.Attribute("importedAt"), Fmt.Inv, DateTimeStyles.RoundtripKind, out ia))
                    b.ImportedAtUtc = ia.ToUniversalTime();
                b.OcrState = (string)e.Attribute("ocrState") ?? "";
                b.DateConfidence = (string)e.Attribute("dateConf") ?? "";
                b.GrossConfidence = (string)e.Attribute("grossConf") ?? "";
                b.Note = (string)e.Element("note") ?? "";
                b.OcrText = (string)e.Element("ocrText") ?? "";
                foreach (var h in e.Elements("hint")) b.Hints.Add((string)h);
                foreach (var v in e.Elements("vat")) {
                    decimal rate;
                    // The rate allows only a decimal point, no sign; an unparsable rate skips the
                    // whole VAT part, while an unparsable amount just leaves Amount null.
                    if (decimal.TryParse((string)v.Attribute("rate"), NumberStyles.AllowDecimalPoint, Fmt.Inv, out rate))
                        b.Vat.Add(new VatPart {
                            Rate = rate, Amount = ParseDec((string)v.Attribute("amount")),
                            Computed = (string)v.Attribute("computed") == "1"
                        });
                }
                // Runs after parsing, so a dropped entry's number does not raise NextNo.
                if (b.Sha256.Length == 0) { r.Dropped++; continue; }   // ohne Prüfsumme kein Duplikat und kein Zugriff
                r.Items.Add(b);
                // NextNo ends as the larger of the attribute and the highest number plus one:
                // nextNo 5 with entries up to 9 gives 10.
                if (b.No >= r.NextNo) r.NextNo = b.No + 1;
            }
            return true;
        } catch (IOException ex) { error = ex.Message; io = true; return false; }
        catch (UnauthorizedAccessException ex) { error = ex.Message; io = true; return false; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    static decimal? ParseDec(string s) {
        decimal d;
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Fmt.Inv, out d) ? (decimal?)d : null;
    }

    // Atomar: in Temp schreiben, dann ersetzen (die alte Datei bleibt als .bak stehen).
    public void Save() {
        // The three checks run before anything is written, so a refused save leaves every file
        // untouched.
        if (string.IsNullOrEmpty(Path)) throw new InvalidOperationException("Kein Pfad für die Belegliste.");
        if (LoadError != null) throw new InvalidOperationException("Die Belegliste war beim Laden nicht lesbar "
            + "und wird deshalb nicht überschrieben: " + LoadError);
        if (ReadOnly) throw new InvalidOperationException("Dieselbe Belegliste ist in einem anderen BelegBox-"
            + "Fenster oder Kommandozeilenlauf geöffnet; Änderungen werden nicht gespeichert, um nichts "
            + "zu überschreiben.");
        var root = new XElement("belegbox", new XAttribute("version", "1"),
            new XAttribute("nextNo", NextNo.ToString(Fmt.Inv)));
        foreach (var b in Items) {
            var e = new XElement("beleg");
            // Null or empty values write no attribute, and TryRead then falls back to its defaults
            // for them.
            Action<string, string> a = (n, v) => { if (!string.IsNullOrEmpty(v)) e.SetAttributeValue(n, Clean(v)); };
            a("id", b.Id); a("no", b.No.ToString(Fmt.Inv));
            a("sourcePath", b.SourcePath); a("sourceName", b.SourceName);
            a("sha256", b.Sha256); a("size", b.Size.ToString(Fmt.Inv));
            a("date", b.Date == null ? null : Fmt.DateIso(b.Date.Value));
            a("gross", Dec(b.Gross)); a("merchant", b.Merchant); a("invoiceNo", b.InvoiceNo);
            a("category", b.Category); a("currency", b.Currency);
            a("status", b.Status.ToString()); a("storedRel", b.StoredRel);
            a("storedAt", b.StoredAtUtc == null ? null : b.StoredAtUtc.Value.ToString("o", Fmt.Inv));
            // Always written, because ImportedAtUtc is not nullable.
            a("importedAt", b.ImportedAtUtc.ToString("o", Fmt.Inv));
            a("ocrState", b.OcrState); a("dateConf", b.DateConfidence); a("grossConf", b.GrossConfidence);
            if (!string.IsNullOrEmpty(b.Note)) e.Add(new XElement("note", Clean(b.Note)));
            if (!string.IsNullOrEmpty(b.OcrText)) e.Add(new XElement("ocrText",
                Clean(b.OcrText.Length > 30000 ? b.OcrText.Substring(0, 30000) : b.OcrText)));
            foreach (var h in b.Hints) e.Add(new XElement("hint", Clean(h)));
            foreach (var v in b.Vat)
                e.Add(new XElement("vat", new XAttribute("rate", v.Rate.ToString(Fmt.Inv)),
                    v.Amount == null ? null : new XAttribute("amount", v.Amount.Value.ToString("0.00", Fmt.Inv)),
                    v.Computed ? new XAttribute("computed", "1") : null));
            root.Add(e);
        }
        var dir = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A random name in the same folder keeps Replace and Move on one volume and keeps two
        // savers from sharing a temporary file.
        var tmp = Path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        try {
            // If writing fails here, the main file is untouched and the finally block removes the
            // partial temporary file.
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(tmp);
            for (int attempt = 0; ; attempt++) {
                try {
                    // Replace puts the new file in place and moves the previous main file to .bak,
                    // overwriting an older .bak. The first save uses Move and leaves no .bak.
                    if (File.Exists(Path)) File.Replace(tmp, Path, Path + ".bak");
                    else File.Move(tmp, Path);
                    break;
                }
                catch (IOException) {
                    // Attempts 0 to 3: four tries with three pauses; only IOException is retried,
                    // and the last one is passed on.
                    if (attempt >= 3) throw;
                    Thread.Sleep(150);      // kurz wegen Sperre (OneDrive, Virenscanner, zweites Fenster)
                }
            }
        } finally {
            // After success the temporary file no longer exists. After failure it is removed, and
            // a failed delete is swallowed so the original exception reaches the caller.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}

// ------------------------------------------------------------------ Import
public sealed class ImportOutcome {
    public Beleg Beleg;          // neuer Eintrag (noch nicht im Register, kein Ablagedatum)
    public Beleg Existing;       // Doublette: schon erfasst
    public string Message = "";
    /// <summary>
    /// When set, Message holds the reason and neither Beleg nor Existing is filled.
    /// </summary>
    public bool Failed;
}

public static class Importer {
    // Liest eine Datei ein und erkennt ihren Text. Nichts am Archiv wird verändert.
    // cancel: ein Abbruch endet mit der Meldung "Abgebrochen.".
    public static ImportOutcome Import(string path, Register reg, IOcr ocr, DateTime now, Func<bool> cancel) {
        var oc = new ImportOutcome();
        try {
            // Checks run cheapest first, so an empty, missing, unsupported or oversized file is
            // never hashed.
            if (!File.Exists(path)) { oc.Failed = true; oc.Message = "Datei nicht gefunden: " + path; return oc; }
            if (!Files.IsSupported(path)) { oc.Failed = true; oc.Message = "Dateityp wird nicht unterstützt: " + Path.GetFileName(path); return oc; }
            var fi = new FileInfo(path);
            if (fi.Length == 0) { oc.Failed = true; oc.Message = "Leere Datei: " + fi.Name; return oc; }
            // The limit is 104857600 bytes; a file of exactly that size passes.
            if (fi.Length > Files.MaxBytes) { oc.Failed = true; oc.Message = "Datei größer als 100 MB: " + fi.Name; return oc; }

            // A cancellation that ends in OperationCanceledException is turned into the
            // "Abgebrochen." message below.
            var sha = Files.Sha256(path, cancel);
            // Ohne Register keine Doublettensuche.
            var existing = reg == null ? null : reg.ByHash(sha);
            // Original wurde verschoben oder umbenannt: den vorhandenen Eintrag auf die gefundene Datei zeigen lassen.
            if (existing != null && !File.Exists(existing.SourcePath)) {
                // Changes only the in-memory entry; nothing is saved here.
                existing.SourcePath = Path.GetFullPath(path); existing.SourceName = fi.Name;
            }
            if (existing != null) {
                // Doublette wird nicht registriert.
                oc.Existing = existing;
                // "00000" pads the number to five digits: 42 becomes "00042".
                oc.Message = fi.Name + ": schon erfasst als Beleg " + existing.No.ToString("00000", Fmt.Inv);
                return oc;
            }

            // The entry has no number yet; TryAdd assigns one when it is added to the register.
            var b = new Beleg { SourcePath = Path.GetFullPath(path), SourceName = fi.Name, Sha256 = sha, Size = fi.Length };
            // Each OCR outcome sets its own OcrState text and, except for success, a hint asking
            // for manual entry.
            if (ocr == null || !ocr.Available) {
                b.OcrState = "NichtVerfuegbar";
                b.Hints.Add("Texterkennung nicht verfügbar" + (ocr != null && !string.IsNullOrEmpty(ocr.Status) ? " (" + ocr.Status + ")" : "")
                    + ": bitte alle Felder von Hand eintragen.");
            } else {
                var o = ocr.Recognize(path, cancel);
                if (!o.Ok) {
                    b.OcrState = "Fehler";
                    b.Hints.Add("Texterkennung fehlgeschlagen: " + o.Message + " Bitte Felder von Hand eintragen.");
                } else if (string.IsNullOrWhiteSpace(o.Text)) {
                    b.OcrState = "KeinText";
                    b.Hints.Add("Es wurde kein Text erkannt (Bild zu unscharf, zu klein oder leer?): bitte Felder von Hand eintragen.");
                } else {
                    b.OcrState = "Ok";
                    b.OcrText = o.Text;
                    // The extractor gets the import time as well as the text.
                    b.ApplyExtract(Extractor.Extract(o.Text, now));
                }
            }
            oc.Beleg = b;
        } catch (OperationCanceledException) {
            oc.Failed = true; oc.Message = "Abgebrochen.";
        } catch (Exception ex) {
            // Any other failure is reported with the file name in front of the exception message.
            oc.Failed = true; oc.Message = Path.GetFileName(path) + ": " + ex.Message;
        }
        return oc;
    }
}

// ------------------------------------------------------------------ Ablage
public enum StoreOutcome { Stored, AlreadyStored, Duplicate, SourceMissing, SourceChanged, InsideArchive, Error }

public sealed class StoreResult {
    public StoreOutcome Outcome;
    /// <summary>
    /// Only Stored counts as success; AlreadyStored, Duplicate and the other outcomes are not Ok.
    /// </summary>
    public bool Ok { get { return Outcome == StoreOutcome.Stored; } }
    public string Message = "";
    public string FullPath = "";
}

public static class Archive {
    // Legt mehrere Belege in einem Lauf ab: kopieren, dann Register sichern. Schlägt das Sichern fehl,
    // endet der Lauf; der dritte Wert ist dann die Nummer des betroffenen Belegs, sonst 0.
    internal static (int Stored, int Failed, int FirstUnsavedNumber) StoreBatch(IEnumerable<Beleg> items,
            Func<Beleg, StoreResult> copy, Func<bool> saveRegister,
            Action<Beleg, StoreResult> record) {
        // A failed copy is recorded and counted and the batch goes on. A failed save stops it
        // before that item is recorded, although its copy has already been made. Example: A saved,
        // B fails to copy, C copies but the save fails gives (1, 1, C's number).
        int stored = 0, failed = 0;
        foreach (var b in items) {
            var r = copy(b);
            if (!r.Ok) { record(b, r); failed++; continue; }
            if (!saveRegister()) return (stored, failed, b.No);
            record(b, r);
            stored++;
        }
        // 0 means no save failed; numbers from TryAdd start at 1, so 0 cannot stand for an entry.
        return (stored, failed, 0);
    }

    /// <summary>
    /// Tries "Name.pdf", then "Name (2).pdf" up to "Name (9999).pdf", skipping files and folders
    /// alike, and throws once all are taken.
    /// </summary>
    static string UniquePath(string dir, string name, string ext) {
        var p = System.IO.Path.Combine(dir, name + ext);
        if (!File.Exists(p) && !Directory.Exists(p)) return p;
        for (int i = 2; i < 10000; i++) {
            p = System.IO.Path.Combine(dir, name + " (" + i + ")" + ext);
            if (!File.Exists(p) && !Directory.Exists(p)) return p;
        }
        throw new IOException("Kein freier Dateiname für " + name + ext);
    }

    // Kopiert die Originaldatei unverändert unter einem neuen Namen. Die Datei kann gerade von einem
    // anderen Programm geöffnet sein: es wird mit geteiltem Lese-/Schreib-/Lösch-Zugriff kopiert
    // (nur lesend) und dann per Prüfsumme verglichen. Bestehende Dateien werden nie überschrieben.
    public static StoreResult Store(Beleg b, string root, NameScheme scheme, Register reg, DateTime nowUtc) {
        var r = new StoreResult();
        try {
            // Each refusal returns at once with its own outcome, before any folder or file is
            // created.
            if (b.Status == BelegStatus.Abgelegt) { r.Outcome = StoreOutcome.AlreadyStored;
                r.Message = "Beleg " + b.No.ToString("00000", Fmt.Inv) + " ist bereits abgelegt."; return r; }
            if (string.IsNullOrWhiteSpace(root)) { r.Outcome = StoreOutcome.Error; r.Message = "Es ist kein Ablageordner gewählt."; return r; }
            if (!File.Exists(b.SourcePath)) { r.Outcome = StoreOutcome.SourceMissing;
                r.Message = "Die Originaldatei fehlt: " + b.SourcePath + ". Bitte erneut einlesen."; return r; }
            if (Files.IsInside(b.SourcePath, root)) { r.Outcome = StoreOutcome.InsideArchive;
                r.Message = "Die Datei liegt bereits im Ablageordner und wird nicht noch einmal kopiert."; return r; }
            // Das Original darf sich seit dem Einlesen nicht verändert haben.
            if (!string.Equals(Files.Sha256(b.SourcePath, null), b.Sha256, StringComparison.OrdinalIgnoreCase)) {
                r.Outcome = StoreOutcome.SourceChanged;
                r.Message = "Die Originaldatei wurde seit dem Einlesen verändert. "
                    + "Bitte entfernen Sie den Eintrag und lesen Sie die Datei erneut ein.";
                return r;
            }
            // Only other entries that are already filed with the same checksum count; the entry
            // itself is excluded by reference.
            var dup = reg == null ? null : reg.Items.FirstOrDefault(x => x != b && x.Status == BelegStatus.Abgelegt && x.Sha256 == b.Sha256);
            if (dup != null) { r.Outcome = StoreOutcome.Duplicate; r.Message = "Dieselbe Datei ist schon als Beleg " + dup.No.ToString("00000", Fmt.Inv) + " abgelegt."; return r; }

            var folder = scheme.Folder(b);
            var fileName = scheme.FileName(b);
            // The extension is lowercased, so ".PDF" is filed as ".pdf".
            var ext = System.IO.Path.GetExtension(b.SourcePath).ToLowerInvariant();
            var normRoot = Files.Norm(root);
            var targetDir = folder.Length > 0 ? System.IO.Path.Combine(normRoot, folder) : normRoot;
            // A folder pattern that would lead out of the root is refused before any folder is
            // created.
            if (!Files.IsInside(targetDir, normRoot)) { r.Outcome = StoreOutcome.Error; r.Message = "Ungültiges Ordnermuster."; return r; }
            // Ziel unter MAX_PATH halten (ohne LongPathsEnabled)
            int maxFile = 250 - targetDir.Length - 1 - ext.Length - 7;   // 7 = Platz für " (9999)"
            if (maxFile < 12) { r.Outcome = StoreOutcome.Error; r.Message = "Der Ablagepfad ist zu lang. Wählen Sie einen kürzeren Ablageordner."; return r; }
            // Cutting can leave a trailing separator, which is trimmed, so the name may end up
            // shorter than maxFile.
            if (fileName.Length > maxFile) fileName = fileName.Substring(0, maxFile).Trim(new char[] { '_', '.', ' ', '-' });

            Directory.CreateDirectory(targetDir);
            string dest = null, tmp = null;
            // Up to 20 attempts, each with a fresh free name and a fresh temporary file.
            for (int attempt = 0; attempt < 20; attempt++) {
                dest = UniquePath(targetDir, fileName, ext);
                tmp = dest + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".bbtmp";
                try {
                    // The wide sharing lets other programs keep the original open; CreateNew fails
                    // instead of overwriting an existing temporary file.
                    using (var src = new FileStream(b.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        src.CopyTo(dst, 81920);
                    // The copy is checked while it still has its temporary name, so a bad copy
                    // never appears under the final name; a mismatch ends the attempt without
                    // retrying.
                    if (!string.Equals(Files.Sha256(tmp, null), b.Sha256, StringComparison.OrdinalIgnoreCase)) {
                        TryDelete(tmp);
                        r.Outcome = StoreOutcome.Error; r.Message = "Die Kopie stimmt nicht mit dem Original überein (Prüfsumme). Es wurde nichts abgelegt.";
                        return r;
                    }
                    File.Move(tmp, dest);   // wirft, wenn es den Namen inzwischen gibt -> neuer Versuch
                    break;
                } catch (IOException) when (File.Exists(dest) && attempt < 19) {
                    TryDelete(tmp);       // Namen inzwischen belegt
                } catch {
                    TryDelete(tmp);
                    throw;
                }
            }
            // Der Zeitstempel des Originals gehört zu seiner Herkunft und bleibt erhalten.
            try { File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(b.SourcePath)); } catch { }

            // Relative to the normalized root: root "D:\Belege" and dest "D:\Belege\Kasse\a.pdf"
            // give "Kasse\a.pdf", with the platform's separator.
            b.StoredRel = dest.Substring(normRoot.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
            // The entry changes only after the file is in place; the register is not saved here.
            b.Status = BelegStatus.Abgelegt;
            b.StoredAtUtc = nowUtc;
            r.Outcome = StoreOutcome.Stored; r.FullPath = dest; r.Message = "Abgelegt: " + b.StoredRel;
        } catch (UnauthorizedAccessException ex) { r.Outcome = StoreOutcome.Error; r.Message = "Kein Zugriff: " + ex.Message + " Prüfen Sie die Rechte des Ablageordners."; }
        catch (IOException ex) { r.Outcome = StoreOutcome.Error; r.Message = (IsDiskFull(ex) ? "Der Datenträger ist voll: " : "Dateifehler: ") + ex.Message; }
        catch (Exception ex) { r.Outcome = StoreOutcome.Error; r.Message = ex.Message; }
        return r;
    }

    static bool IsDiskFull(IOException ex) {
        // The low 16 bits of HResult hold the Windows error code.
        int code = ex.HResult & 0xFFFF;
        return code == 0x70 || code == 0x27;   // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL
    }

    static void TryDelete(string p) { try { if (p != null && File.Exists(p)) File.Delete(p); } catch { } }

    public sealed class VerifyResult {
        public int Checked;
        public int Ok;
        public List<string> Problems = new List<string>();
        public string Summary() { return Checked + " abgelegte Belege geprüft: " + Ok + " in Ordnung, " + Problems.Count + " mit Problem."; }
    }

    // Prüft die abgelegten Dateien: vorhanden und Prüfsumme unverändert. cancel: Abbruch der Prüfung.
    public static VerifyResult Verify(string root, Register reg, Func<bool> cancel) {
        var r = new VerifyResult();
        // Cancellation is checked before each entry, so Checked counts only the entries that were
        // started.
        foreach (var b in reg.Items.Where(x => x.Status == BelegStatus.Abgelegt)) {
            if (cancel != null && cancel()) break;
            r.Checked++;
            try {
                // An ArgumentException thrown here is reported below as a rejected path.
                var full = Files.SafeCombineUnder(root, b.StoredRel);
                if (!File.Exists(full)) { r.Problems.Add("Beleg " + b.No.ToString("00000", Fmt.Inv) + ": Datei fehlt (" + b.StoredRel + ")"); continue; }
                if (!string.Equals(Files.Sha256(full, cancel), b.Sha256, StringComparison.OrdinalIgnoreCase)) { r.Problems.Add("Beleg " + b.No.ToString("00000", Fmt.Inv) + ": Datei wurde verändert (" + b.StoredRel + ")"); continue; }
                r.Ok++;
            } catch (ArgumentException) {
                r.Problems.Add("Beleg " + b.No.ToString("00000", Fmt.Inv) + ": unsicherer Ablagepfad abgelehnt (" + b.StoredRel + ")");
            } catch (OperationCanceledException) { break; }
            catch (Exception ex) { r.Problems.Add("Beleg " + b.No.ToString("00000", Fmt.Inv) + ": nicht lesbar (" + ex.Message + ")"); }
        }
        return r;
    }

    // Benennt die abgelegte Datei neu (wenn sich die Kurzbezeichnung geändert hat).
    public static StoreResult Rename(Beleg b, string root, NameScheme scheme) {
        var r = new StoreResult();
        try {
            if (b.Status != BelegStatus.Abgelegt) { r.Outcome = StoreOutcome.Error; r.Message = "Beleg ist nicht abgelegt."; return r; }
            string cur;
            try { cur = Files.SafeCombineUnder(root, b.StoredRel); }
            catch (ArgumentException) { r.Outcome = StoreOutcome.Error; r.Message = "Unsicherer Ablagepfad abgelehnt: " + b.StoredRel; return r; }
            if (!File.Exists(cur)) { r.Outcome = StoreOutcome.Error; r.Message = "Die abgelegte Datei fehlt: " + b.StoredRel; return r; }
            var normRoot = Files.Norm(root);
            var folder = scheme.Folder(b);
            var fileName = scheme.FileName(b);
            var ext = System.IO.Path.GetExtension(cur).ToLowerInvariant();
            var targetDir = folder.Length > 0 ? System.IO.Path.Combine(normRoot, folder) : normRoot;
            if (!Files.IsInside(targetDir, normRoot)) { r.Outcome = StoreOutcome.Error; r.Message = "Ungültiges Ordnermuster."; return r; }
            int maxFile = 250 - targetDir.Length - 1 - ext.Length - 7;
            if (maxFile < 12) { r.Outcome = StoreOutcome.Error; r.Message = "Der Ablagepfad ist zu lang."; return r; }
            if (fileName.Length > maxFile) fileName = fileName.Substring(0, maxFile).Trim(new char[] { '_', '.', ' ', '-' });
            // Normalized paths are compared ignoring case, without the numbered suffix that filing
            // may have added to the current name; if they match, nothing moves and the result
            // still counts as Stored.
            var curPlain = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(cur), System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(cur), @" \(\d+\)$", "") + System.IO.Path.GetExtension(cur));
            if (string.Equals(Files.Norm(System.IO.Path.Combine(targetDir, fileName + ext)), Files.Norm(curPlain), StringComparison.OrdinalIgnoreCase)) {
                r.Outcome = StoreOutcome.Stored; r.FullPath = cur; r.Message = "Name unverändert."; return r;
            }
            Directory.CreateDirectory(targetDir);
            // If another file already has the wanted name, the moved file gets a numbered suffix.
            var dest = UniquePath(targetDir, fileName, ext);
            // If the move fails, StoredRel stays as it was and the catch reports an error; the
            // register is not saved here.
            File.Move(cur, dest);
            b.StoredRel = dest.Substring(normRoot.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
            r.Outcome = StoreOutcome.Stored; r.FullPath = dest; r.Message = "Umbenannt: " + b.StoredRel;
        } catch (Exception ex) { r.Outcome = StoreOutcome.Error; r.Message = ex.Message; }
        return r;
    }
}

// ------------------------------------------------------------------ CSV
public sealed class CsvOptions {
    /// <summary>
    /// From and To both include their own day; a null bound leaves that side open.
    /// </summary>
    public DateTime? From;      // einschließlich
    public DateTime? To;        // einschließlich
    /// <summary>
    /// By default the export includes entries that are not filed and entries without a date.
    /// </summary>
    public bool IncludeUnstored = true;
    public bool IncludeUndated = true;
}

public static class Csv {
    /// <summary>
    /// The receipts an export takes, in number order. A receipt without a date is taken only with
    /// IncludeUndated, whatever the bounds.
    /// </summary>
    public static List<Beleg> Select(IEnumerable<Beleg> items, CsvOptions o) {
        return items.Where(b => o.IncludeUnstored || b.Status == BelegStatus.Abgelegt)
            .Where(b => b.Date == null ? o.IncludeUndated
                : (o.From == null || b.Date.Value.Date >= o.From.Value.Date) && (o.To == null || b.Date.Value.Date <= o.To.Value.Date))
            .OrderBy(b => b.No).ToList();
    }

    /// <summary>
    /// Semicolon-separated, UTF-8 with BOM, German decimal comma and TT.MM.JJJJ dates, one header
    /// row; returns the number of receipt rows.
    /// </summary>
    public static int Write(string path, IEnumerable<Beleg> items, CsvOptions o) {
        var rows = Select(items, o);
        var sb = new StringBuilder();
        Action<string[]> line = cells => sb.Append(string.Join(";", cells.Select(Quote))).Append("\r\n");
        line(new[] { "Nr", "Belegdatum", "Händler", "Rechnungsnummer", "Brutto", "MwSt-Satz", "MwSt-Betrag", "Netto",
            "Währung", "Kategorie", "Notiz", "Status", "Ablagedatei", "Originaldatei", "SHA-256" });
        foreach (var b in rows)
            line(new[] { b.No.ToString("00000", Fmt.Inv), b.Date == null ? "" : Fmt.DateDe(b.Date.Value), b.Merchant, b.InvoiceNo,
                Money(b.Gross), b.RatesText, Money(b.VatTotal), Money(b.Net), b.Currency, b.Category, b.Note,
                b.Status == BelegStatus.Abgelegt ? "abgelegt" : "nicht abgelegt", b.StoredRel, b.SourceName, b.Sha256 });
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return rows.Count;
    }

    static string Money(decimal? v) { return v == null ? "" : Fmt.Money(v.Value); }

    /// <summary>Quotes a field that holds a semicolon, a quote or a line break; quotes inside are doubled.</summary>
    static string Quote(string s) {
        s = s ?? "";
        return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}

}
