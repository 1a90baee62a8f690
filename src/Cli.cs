/*
 * Runs the program as a console tool. Run finds the first argument that names a known command, and
 * Parse turns the remaining arguments into an Options object. The matching switch case then reads,
 * stores, exports or verifies receipts, printing each result through Out. Commands that work on an
 * archive folder take it from --ablage or else from the loaded configuration, load that folder's
 * register and print any load warning first. The commands end with exit code 0 for success, 1 for
 * finished with notices and 2 for an error, matching the help text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LorviRia
{
    // Befehlszeile: LorviRia.exe [Optionen] <Befehl>. Damit lässt sich einlesen, ablegen, exportieren
    // und prüfen, ohne die Oberfläche zu bedienen.
    internal static class Cli
    {
        static void Out(string s) { Console.WriteLine(s); }

        /// <summary>
        /// Collects the parsed switches. Strings stay null and flags stay false unless their option
        /// was given, and later code relies on null meaning "not given".
        /// </summary>
        sealed class Options
        {
            /// <summary>
            /// Values are taken exactly as typed; only the option names themselves are lowercased
            /// during parsing.
            /// </summary>
            public string Ablage, ConfigPath, From, To;
            public bool OnlyStored, Overwrite, NoRecurse, ShowText;
            /// <summary>
            /// Every argument that does not start with "--" lands here in order, so a command's
            /// file, folder or output path is read from this list.
            /// </summary>
            public List<string> Inputs = new List<string>();
        }

        /// <summary>
        /// Walks every argument except the command at cmdIndex and stops at the first problem. In
        /// that case error is set and the partly filled options are returned, and Run discards
        /// them.
        /// </summary>
        static Options Parse(string[] a, int cmdIndex, out string error)
        {
            error = null;
            var o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                // The command was already found by Run, so it must not be treated as an input
                // path.
                if (i == cmdIndex) continue;
                string t = a[i].ToLowerInvariant();
                // Consumes the following argument by advancing the shared loop index. For example,
                // "--ablage D:\Belege" sets Ablage and skips the folder on the next pass. At the
                // end of the array it yields null, which the cases report as a missing value.
                Func<string> val = () => (i + 1 < a.Length) ? a[++i] : null;
                switch (t)
                {
                    case "--ablage": o.Ablage = val(); if (o.Ablage == null) { error = "--ablage braucht einen Ordner"; return o; } break;
                    case "--konfig": o.ConfigPath = val(); if (o.ConfigPath == null) { error = "--konfig braucht eine Datei"; return o; } break;
                    case "--von": o.From = val(); if (o.From == null) { error = "--von braucht ein Datum"; return o; } break;
                    case "--bis": o.To = val(); if (o.To == null) { error = "--bis braucht ein Datum"; return o; } break;
                    case "--nur-abgelegt": o.OnlyStored = true; break;
                    case "--ueberschreiben": o.Overwrite = true; break;
                    case "--keine-unterordner": o.NoRecurse = true; break;
                    case "--mit-text": o.ShowText = true; break;
                    default:
                        // Only double-dash tokens are rejected here. A single-dash token such as
                        // "-x" falls through and is collected as an input.
                        if (t.StartsWith("--", StringComparison.Ordinal)) { error = "Unbekannte Option: " + a[i]; return o; }
                        o.Inputs.Add(a[i]);
                        break;
                }
            }
            return o;
        }

        /// <summary>
        /// Builds the multi-line display of one receipt. Each recognised field shows its value, and
        /// each missing one shows a placeholder. A non-empty confidence label is added in brackets,
        /// for example "[unsicher]".
        /// </summary>
        static string Show(Beleg b)
        {
            var sb = new StringBuilder();
            sb.AppendLine("  Datum:       " + (b.Date != null ? Fmt.DateDe(b.Date.Value) : "(nicht erkannt)") + (b.DateConfidence.Length > 0 ? "  [" + b.DateConfidence + "]" : ""));
            sb.AppendLine("  Händler:     " + (b.Merchant.Length > 0 ? b.Merchant : "(nicht erkannt)"));
            sb.AppendLine("  Brutto:      " + (b.Gross != null ? Fmt.MoneyShow(b.Gross.Value) + " " + b.Currency : "(nicht erkannt)") + (b.GrossConfidence.Length > 0 ? "  [" + b.GrossConfidence + "]" : ""));
            sb.AppendLine("  MwSt-Satz:   " + (b.Vat.Count > 0 ? b.RatesText + " %" : "(nicht erkannt)"));
            // Marks the VAT amount as computed when at least one VAT part was derived rather than
            // read from the text.
            sb.AppendLine("  MwSt-Betrag: " + (b.VatTotal != null ? Fmt.MoneyShow(b.VatTotal.Value) + (b.Vat.Any(delegate(VatPart v) { return v.Computed; }) ? " (berechnet)" : "") : "(nicht erkannt)"));
            sb.AppendLine("  Netto:       " + (b.Net != null ? Fmt.MoneyShow(b.Net.Value) : "(nicht bekannt)"));
            if (b.InvoiceNo.Length > 0) sb.AppendLine("  Rechnungsnr: " + b.InvoiceNo);
            foreach (string h in b.Hints) sb.AppendLine("  Hinweis:     " + h);
            // TrimEnd drops the final line break from AppendLine so Out does not print an empty
            // line after the block.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Parses a --von or --bis value through the editor's date parser, passing a point 50 years
        /// ahead of now as its second argument. A parse that succeeds but produces no date also
        /// counts as invalid, so the caller reports an error instead of applying an empty filter.
        /// </summary>
        static bool ParseCliDate(string s, out DateTime? d)
        {
            d = null;
            string err;
            if (!Editor.ParseDate(s, DateTime.Now.AddYears(50), out d, out err)) return false;
            return d.HasValue;
        }

        public static int Run(string[] args)
        {
            string[] known = { "--ocr-status", "--lesen", "--text", "--ablegen", "--csv", "--pruefen" };
            // The command may appear anywhere among the arguments, and the comparison ignores
            // case. The first match wins.
            int cmdIndex = Array.FindIndex(args, delegate(string x) { return Array.IndexOf(known, x.ToLowerInvariant()) >= 0; });
            // Without a known command, the first argument is examined so that help, version or an
            // unknown-option message can be produced from it.
            if (cmdIndex < 0) cmdIndex = 0;
            string cmd = args[cmdIndex].ToLowerInvariant();
            if (cmd == "--help" || cmd == "-h" || cmd == "-?" || cmd == "/?") { Out(Texts.CliHelp); return 0; }
            if (cmd == "--version") { Out("LorviRia " + Info.Version); return 0; }
            if (Array.IndexOf(known, cmd) < 0) { Out("Unbekannte Option: " + args[0] + "\n\n" + Texts.CliHelp); return 2; }

            string err;
            Options o = Parse(args, cmdIndex, out err);
            // Parse errors print the help text and exit with 2 before any configuration is loaded.
            if (err != null) { Out("Fehler: " + err + "\n\n" + Texts.CliHelp); return 2; }
            DateTime today = DateTime.Now;
            // An explicit --konfig path replaces the default configuration location.
            Config c = Config.Load(o.ConfigPath ?? Config.DefaultPath);

            switch (cmd)
            {
                case "--ocr-status": {
                    WinOcr w = new WinOcr();
                    Out(w.Status);
                    // Exit code 1 signals that text recognition is not usable on this machine.
                    return w.Available ? 0 : 1;
                }
                case "--text": {
                    if (o.Inputs.Count != 1 || !File.Exists(o.Inputs[0])) { Out("Bitte genau eine vorhandene Textdatei angeben: --text <Datei>"); return 2; }
                    string text = File.ReadAllText(o.Inputs[0], System.Text.Encoding.UTF8);
                    Beleg b = new Beleg();
                    b.SourceName = Path.GetFileName(o.Inputs[0]);
                    b.ApplyExtract(Extractor.Extract(text, today));
                    Out(Show(b));
                    return 0;
                }
                case "--lesen": {
                    if (o.Inputs.Count == 0) { Out("Bitte Datei(en) oder Ordner angeben: --lesen <Datei|Ordner> ..."); return 2; }
                    List<string> skipped = new List<string>();
                    // Subfolders are searched only when neither --keine-unterordner is set nor
                    // recursion is disabled in the configuration. The number passed last caps the
                    // collection, and rejected paths are gathered in skipped.
                    List<string> inputs = Files.Collect(o.Inputs, !o.NoRecurse && c.Recurse, null, skipped, 5000);
                    WinOcr ocr = new WinOcr();
                    Out(ocr.Status);
                    int errors = 0;
                    foreach (string f in inputs)
                    {
                        // Passing no register means the read-only command records nothing.
                        ImportOutcome oc = Importer.Import(f, null, ocr, today, null);
                        Out("");
                        Out(f);
                        if (oc.Failed) { Out("  Fehler: " + oc.Message); errors++; }
                        else
                        {
                            Out(Show(oc.Beleg));
                            if (o.ShowText) { Out("  --- erkannter Text ---"); Out(oc.Beleg.OcrText); Out("  --- Ende ---"); }
                        }
                    }
                    foreach (string s in skipped) Out("übersprungen: " + s);
                    // Skipped paths are printed first so the user sees why nothing was found.
                    if (inputs.Count == 0) { Out("Keine unterstützten Dateien gefunden (JPG, PNG, BMP, TIF, GIF, PDF)."); return 2; }
                    // Any failed import outweighs skipped files: errors give 2, skips alone give
                    // 1.
                    return errors > 0 ? 2 : (skipped.Count > 0 ? 1 : 0);
                }
                case "--ablegen": {
                    if (o.Inputs.Count == 0) { Out("Bitte Datei(en) oder Ordner angeben: --ablegen <Datei|Ordner> ... --ablage <Ordner>"); return 2; }
                    string root = o.Ablage ?? (c.Root.Length > 0 ? c.Root : null);
                    if (String.IsNullOrWhiteSpace(root)) { Out("Es ist kein Ablageordner angegeben: --ablage <Ordner>"); return 2; }
                    // The root is made absolute so the summary and the register path are
                    // unambiguous.
                    root = Path.GetFullPath(root);
                    List<string> skipped = new List<string>();
                    List<string> inputs = Files.Collect(o.Inputs, !o.NoRecurse && c.Recurse, root, skipped, 5000);
                    if (inputs.Count == 0) { foreach (string s in skipped) Out("übersprungen: " + s); Out("Keine passenden Dateien gefunden."); return 2; }
                    string regWarn;
                    Register reg = Register.Load(Register.PathIn(root), out regWarn);
                    if (regWarn != null) Out("Hinweis: " + regWarn);
                    // The register's path is set after loading so that each later Save writes into
                    // this archive folder.
                    reg.Path = Register.PathIn(root);
                    WinOcr ocr = new WinOcr();
                    Out(ocr.Status);
                    NameScheme scheme = c.Scheme;
                    int stored = 0, dup = 0, errors = 0;
                    foreach (string f in inputs)
                    {
                        ImportOutcome oc = Importer.Import(f, reg, ocr, today, null);
                        if (oc.Failed) { Out("Fehler: " + oc.Message); errors++; continue; }
                        // The import already matched this file to an entry in the register, so it
                        // counts as a duplicate and is not stored again.
                        if (oc.Existing != null) { Out(oc.Message); dup++; continue; }   // schon abgelegt
                        Beleg existing;
                        // TryAdd is a second check, and its refusal is counted as a duplicate as
                        // well.
                        if (!reg.TryAdd(oc.Beleg, out existing)) { Out(Path.GetFileName(f) + ": schon erfasst"); dup++; continue; }
                        // The storage time is passed in UTC, while the receipt values are
                        // recognised relative to local time.
                        StoreResult sr = Archive.Store(oc.Beleg, root, scheme, reg, DateTime.UtcNow);
                        if (sr.Ok)
                        {
                            stored++;
                            Out(Path.GetFileName(f) + " -> " + oc.Beleg.StoredRel + (oc.Beleg.Incomplete ? "   (unvollständig erkannt: bitte prüfen)" : ""));
                        }
                        else { Out("Fehler bei " + Path.GetFileName(f) + ": " + sr.Message); errors++; }
                        // The register is saved after every file, including failed stores, so
                        // finished work survives a later failure. A failed save aborts at once
                        // with 2 and skips the summary.
                        try { reg.Save(); }
                        catch (Exception ex) { Out("Fehler: Belegliste konnte nicht gespeichert werden: " + ex.Message); return 2; }
                    }
                    Out("");
                    Out(stored + " Kopie(n) abgelegt, " + dup + " schon vorhanden, " + errors + " Fehler. Ablageordner: " + root);
                    Out("Die erkannten Werte sind ungeprüft. Bitte in der Oberfläche kontrollieren; Korrekturen werden dort protokolliert.");
                    foreach (string s in skipped) Out("übersprungen: " + s);
                    // Errors give 2. Otherwise skipped files or duplicates give 1, and only a
                    // clean run gives 0.
                    return errors > 0 ? 2 : (skipped.Count > 0 || dup > 0 ? 1 : 0);
                }
                case "--csv": {
                    if (o.Inputs.Count != 1) { Out("Bitte eine Ausgabedatei angeben: --csv <Datei> --ablage <Ordner>"); return 2; }
                    string root = o.Ablage ?? (c.Root.Length > 0 ? c.Root : null);
                    if (String.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { Out("Der Ablageordner fehlt oder existiert nicht: --ablage <Ordner>"); return 2; }
                    string regWarn;
                    Register reg = Register.Load(Register.PathIn(root), out regWarn);
                    if (regWarn != null) Out("Hinweis: " + regWarn);
                    CsvOptions co = new CsvOptions();
                    // By default the export also includes receipts that were recorded but not
                    // stored as copies.
                    co.IncludeUnstored = !o.OnlyStored;
                    DateTime? d;
                    if (o.From != null) { if (!ParseCliDate(o.From, out d)) { Out("Ungültiges Datum bei --von: " + o.From); return 2; } co.From = d; }
                    if (o.To != null) { if (!ParseCliDate(o.To, out d)) { Out("Ungültiges Datum bei --bis: " + o.To); return 2; } co.To = d; }
                    string outPath = Path.GetFullPath(o.Inputs[0]);
                    // An existing output file is kept unless --ueberschreiben was given.
                    if (File.Exists(outPath) && !o.Overwrite) { Out("Die Datei existiert schon: " + outPath + ". Mit --ueberschreiben ersetzen."); return 2; }
                    try
                    {
                        int rows = Csv.Write(outPath, reg.Items, co);
                        Out(rows + " Beleg(e) nach " + outPath + " exportiert (Semikolon, UTF-8 mit BOM).");
                        // An empty selection still writes the file but exits with 1.
                        return rows == 0 ? 1 : 0;   // kein Beleg in dieser Auswahl: Hinweis
                    }
                    catch (IOException ex) { Out("Die Datei konnte nicht geschrieben werden (in Excel geöffnet?): " + ex.Message); return 2; }
                    catch (UnauthorizedAccessException ex) { Out("Kein Zugriff: " + ex.Message); return 2; }
                }
                case "--pruefen": {
                    string root = o.Ablage ?? (c.Root.Length > 0 ? c.Root : null);
                    if (String.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { Out("Der Ablageordner fehlt oder existiert nicht: --ablage <Ordner>"); return 2; }
                    string regWarn;
                    Register reg = Register.Load(Register.PathIn(root), out regWarn);
                    if (regWarn != null) Out("Hinweis: " + regWarn);
                    // Verification compares the copies under root against the register. Any
                    // reported problem makes the exit code 2.
                    Archive.VerifyResult vr = Archive.Verify(root, reg, null);
                    Out(vr.Summary());
                    foreach (string p in vr.Problems) Out("  " + p);
                    return vr.Problems.Count > 0 ? 2 : 0;
                }
            }
            // Reached only if a listed command had no case, because each case above returns.
            return 2;
        }
    }
}
