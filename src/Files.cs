/*
 * Gathers receipt files from given files and folders and leaves out unsupported, hidden, empty,
 * oversized, duplicate and storage-folder files, recording a reason for most of them. Contents can
 * be hashed with SHA-256 in blocks, with a cancel check on each block. Norm gives paths one
 * comparable form. IsInside, IsSafeRelative and SafeCombineUnder build on it to keep combined
 * paths under a root, and Collect uses IsInside to skip the storage folder. OcrOutcome only
 * carries the result fields of text recognition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LorviRia
{
    /// <summary>Ergebnis der lokalen Texterkennung.</summary>
    public sealed class OcrOutcome
    {
        /// <summary>
        /// Text and Message start as empty strings, so a reader gets null only if a caller assigns
        /// it.
        /// </summary>
        public bool Ok;
        public int Pages;
        public string Text = "";   // erkannter Text
        public string Message = ""; // bei Fehlschlag der Grund
    }

    /// <summary>Texterkennung, wie Importer sie aufruft (WinOcr).</summary>
    public interface IOcr
    {
        bool Available { get; }
        string Status { get; }
        OcrOutcome Recognize(string path, Func<bool> cancel);
    }

    public static class Files
    {
        /// <summary>
        /// Both lists hold lower-case extensions with a leading dot, which is the form IsSupported
        /// compares against.
        /// </summary>
        public static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };
        public static readonly string[] AllExt = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif", ".pdf" };

        public static bool IsSupported(string path)
        {
            // The extension is lower-cased, so "SCAN.JPG" is supported, and a null path yields an
            // empty extension, which is not supported.
            return AllExt.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());
        }

        public static bool IsPdf(string path)
        {
            return string.Equals(Path.GetExtension(path ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        // Erfassungsgrenze: groessere Dateien werden beim Einsammeln uebersprungen.
        public const long MaxBytes = 100L * 1024 * 1024;

        /// <summary>SHA-256 des Dateiinhalts in Stuecken. cancel wird je Block abgefragt und bricht
        /// mit OperationCanceledException ab.</summary>
        public static string Sha256(string path, Func<bool> cancel)
        {
            // The sharing flags let other processes keep the file open for writing or delete it
            // while it is being read. The stream uses an 81920-byte buffer, the same size as buf.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920))
            using (var sha = SHA256.Create())
            {
                var buf = new byte[81920];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancellation is checked after each read and before hashing, so a request
                    // takes effect within one block, and a null cancel never stops the hash.
                    if (cancel != null && cancel()) throw new OperationCanceledException();
                    sha.TransformBlock(buf, 0, n, null, 0);
                }
                // The empty final block completes the hash, and sha.Hash is only valid after this
                // call. The result is 64 lower-case hex characters.
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Pfad normalisieren und abschliessende Trenner entfernen; eine Laufwerkswurzel
        /// wie "C:\" bleibt unveraendert.</summary>
        public static string Norm(string p)
        {
            // GetFullPath resolves relative parts against the current directory, so "C:\Belege\"
            // becomes "C:\Belege".
            string full = System.IO.Path.GetFullPath(p);
            // Laufwerkswurzel unveraendert lassen.
            if (full.Length <= 3) return full;
            return full.TrimEnd('\\', '/');
        }

        /// <summary>true, wenn child gleich parent ist oder darunter liegt (normierte Pfade, ohne
        /// Beachtung der Gross-/Kleinschreibung).</summary>
        public static bool IsInside(string child, string parent)
        {
            string c = Norm(child), p = Norm(parent);
            if (string.Equals(c, p, StringComparison.OrdinalIgnoreCase)) return true;
            // The appended separator stops sibling prefixes such as "C:\Belege2" from counting as
            // inside "C:\Belege". Trimming first keeps a root like "C:\" from turning into "C:\\".
            char sep = Path.DirectorySeparatorChar;
            return c.StartsWith(p.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Relativer Pfad ohne Laufwerksmarke, ohne fuehrenden Trenner, ohne den fremden
        /// Trenner (unter Windows den Schraegstrich) und ohne leere, "."- oder ".."-Abschnitte.</summary>
        public static bool IsSafeRelative(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return false;
            // Rejecting every colon excludes drive letters anywhere in the path. Rejecting the
            // other separator ('/' on Windows) means only the platform's separator needs to be
            // treated as one below.
            char sep = Path.DirectorySeparatorChar, alt = Path.AltDirectorySeparatorChar;
            if (rel.IndexOf(':') >= 0 || (alt != sep && rel.IndexOf(alt) >= 0)) return false;
            if (rel[0] == sep) return false; // UNC oder wurzelrelativ
            foreach (string seg in rel.Split(sep))
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
            return true;
        }

        /// <summary>Kombiniert root mit rel, prueft Traversal und ob alles unter root bleibt.
        /// Liefert den fertigen (normierten) Pfad; wirft ArgumentException bei Rechtsverletzung.</summary>
        public static string SafeCombineUnder(string root, string rel)
        {
            if (!IsSafeRelative(rel))
                throw new ArgumentException("Ungültiger relativer Pfad (Traversal oder absolute Angaben verboten): " + rel);
            string sRoot = Norm(root);
            // The result is checked again after normalization, so only a path at or below sRoot is
            // ever returned.
            string full = Norm(Path.Combine(sRoot, rel));
            if (!IsInside(full, sRoot))
                throw new ArgumentException("Pfad verlässt den erlaubten Ordner: " + rel);
            return full;
        }

        /// <summary>Dateien aus Dateien und Ordnern (rekursiv auf Wunsch) einsammeln. Nicht unterstuetzte,
        /// versteckte, leere und zu grosse Dateien sowie der Ablageordner werden aussortiert und mit Grund
        /// in skipped vermerkt; nach max Dateien wird nichts mehr aufgenommen.</summary>
        public static List<string> Collect(IEnumerable<string> paths, bool recurse, string excludeRoot, List<string> skipped, int max = 5000)
        {
            var res = new List<string>();
            // Keys are normalized paths compared without case, so a file given directly and also
            // found through its folder is added once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool limitHit = false;
            // Errors are caught per file and noted in skipped, so one unreadable file does not
            // stop the collection.
            Action<string> addOne = f =>
            {
                try
                {
                    if (!IsSupported(f)) { if (skipped != null) skipped.Add(f + ": Dateityp wird nicht unterstützt"); return; }
                    var info = new FileInfo(f);
                    string nm = Path.GetFileName(f);
                    // Names starting with "~$" are dropped without an entry in skipped.
                    if (nm.StartsWith("~$", StringComparison.Ordinal)) return;
                    if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        if (skipped != null) skipped.Add(f + ": versteckte oder Systemdatei");
                        return;
                    }
                    if (excludeRoot != null && IsInside(f, excludeRoot))
                    {
                        if (skipped != null) skipped.Add(f + ": liegt im Ablageordner");
                        return;
                    }
                    if (info.Length == 0) { if (skipped != null) skipped.Add(f + ": leere Datei"); return; }
                    if (info.Length > MaxBytes)
                    {
                        if (skipped != null) skipped.Add(f + ": größer als 100 MB");
                        return;
                    }
                    // Deduplication happens before the limit, so repeats never count toward max.
                    // Once max is reached, new files only set limitHit.
                    if (seen.Add(Norm(f)))
                    {
                        if (res.Count < max) res.Add(f);
                        else limitHit = true;
                    }
                }
                catch (Exception e)
                {
                    if (skipped != null) skipped.Add(f + ": " + e.Message);
                }
            };
            foreach (string raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                try
                {
                    // A path that is a file is taken directly. A folder is walked depth-first with
                    // an explicit stack instead of recursion.
                    if (File.Exists(raw)) { addOne(raw); continue; }
                    if (!Directory.Exists(raw))
                    {
                        if (skipped != null) skipped.Add(raw + ": nicht gefunden");
                        continue;
                    }
                    var stack = new Stack<string>();
                    stack.Push(raw);
                    while (stack.Count > 0)
                    {
                        string d = stack.Pop();
                        try
                        {
                            var dinfo = new DirectoryInfo(d);
                            // Versteckte, System- und Reparse-Ordner unterhalb des Startordners ueberspringen.
                            if (d != raw
                                && (dinfo.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                                continue;
                            if (excludeRoot != null && IsInside(d, excludeRoot)) continue;

                            // Files are sorted without case for a stable order. Only supported
                            // types reach addOne, so unsupported files inside folders are not
                            // listed in skipped.
                            foreach (string f in Directory.GetFiles(d).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                                if (IsSupported(f)) addOne(f);
                            if (recurse) foreach (string sub in Directory.GetDirectories(d)) stack.Push(sub);
                        }
                        catch (Exception err) { if (skipped != null) skipped.Add(d + ": " + err.Message); }
                    }
                }
                catch (Exception e) { if (skipped != null) skipped.Add(raw + ": " + e.Message); }
            }
            // The limit is reported once, after all inputs have been processed.
            if (limitHit && skipped != null)
                skipped.Add("Grenze von " + max.ToString() + " Dateien erreicht: weitere Dateien wurden NICHT erfasst. Bitte in kleineren Teilen einlesen.");
            return res;
        }
    }
}
