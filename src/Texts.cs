/*
 * Supplies the program's fixed user-facing texts: a tax and legal notice, command-line help, and
 * usage and installation guides read from resources embedded in the running assembly. The guides
 * pass through one reader that turns a missing or unreadable resource into a short German message
 * rather than an exception.
 */
namespace LorviRia
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    // Texts.cs - bundled long documents.
    // The usage and installation texts are embedded manifest resources.
    // They are normalized to CRLF line endings when read. If a resource
    // is missing, a short placeholder is shown instead.
    public static class Texts
    {
        /// <summary>
        /// Being a const, this text is compiled into each place that uses it; it keeps bare LF line
        /// breaks, because only texts read through Resource are converted to CRLF.
        /// </summary>
        public const string Gobd = "Hinweis zu GoBD, Steuer und Recht\n\nDie BelegBox ist kein GoBD-zertifiziertes Archiv und keine Rechts- oder Steuerberatung.\n\nWas sie tut: Sie legt Kopien Ihrer Belege nach einem Namensschema ab, führt eine Belegliste mit SHA-256-Prüfsumme, schreibt jede Korrektur an den erkannten Werten in ein Korrekturprotokoll und kann die Ablage auf Veränderung oder fehlende Dateien prüfen. Die Originale bleiben unverändert.\n\nWas sie nicht leistet:\n- Die Dateien im Ablageordner sind normale Dateien. Jemand mit Zugriff kann sie ändern oder löschen; die Prüfsumme macht das auffindbar, verhindert es aber nicht. Die Belegliste und das Korrekturprotokoll sind ebenfalls bearbeitbare Dateien.\n- Die GoBD (Grundsätze zur ordnungsmäßigen Führung und Aufbewahrung von Büchern, Aufzeichnungen und Unterlagen in elektronischer Form) verlangen unter anderem zeitgerechte, unveränderbare und nachvollziehbare Aufbewahrung, eine Verfahrensdokumentation und die Einhaltung der Aufbewahrungsfristen. Das stellt die BelegBox nicht sicher und bescheinigt es nicht.\n- Ob Sie Papierbelege nach dem Einscannen vernichten dürfen und ob Ihr Vorgehen den Anforderungen genügt, klären Sie mit Ihrem Steuerberater oder Ihrem Finanzamt.\n- Die automatisch erkannten Werte (Datum, Betrag, Händler, MwSt) können falsch sein. Prüfen Sie sie anhand des Belegs, bevor Sie sie in der Buchhaltung verwenden.\n- Keine Buchführung, keine Kontierung, keine Umsatzsteuer-Voranmeldung, keine Prüfung der Pflichtangaben einer Rechnung.\n\nDatenschutz: Belege enthalten personenbezogene und finanzielle Daten. Alles bleibt auf diesem PC im von Ihnen gewählten Ablageordner; die Ablage ist nicht verschlüsselt. Schützen Sie den Ordner und Ihre Sicherungen davon entsprechend.";

        // Read an embedded text file and normalize line endings.
        public static string Resource(string name)
        {
            // Any failure while reading comes back as text, so callers can always display the
            // result without their own error handling.
            try
            {
                // The lookup uses the exact manifest name in the executing assembly, so the name
                // passed in must match how the file was embedded.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // A null stream means no resource has this name; the placeholder includes the
                    // name so a wrong name can be seen on screen.
                    if (stream == null) { return "(Text nicht gefunden: " + name + ")"; }

                    // This constructor also honours a byte order mark at the start of the stream,
                    // so a UTF-8 BOM is not returned as a character.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // Collapsing CRLF first keeps existing pairs from doubling: "a\r\nb\nc"
                        // becomes "a\nb\nc" and then "a\r\nb\r\nc". A lone CR is left as it is.
                        return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
                    }
                }
            }
            catch (Exception exception)
            {
                return "(Text konnte nicht gelesen werden: " + exception.Message + ")";
            }
        }

        /// <summary>
        /// The resource is read again on every access; nothing is cached.
        /// </summary>
        public static string Usage { get { return Resource("NUTZUNG.txt"); } }

        public static string Installation { get { return Resource("INSTALLATION.txt"); } }

        /// <summary>
        /// This is built once when the class is first initialised, with Info.Version inserted; like
        /// Gobd, it uses LF line breaks.
        /// </summary>
        public static readonly string CliHelp = "LorviRia " + Info.Version + " - Belege einlesen, Werte erkennen, nach Schema ablegen, CSV exportieren\n\nAufruf:\n  LorviRia.exe                              Oberfläche starten\n  LorviRia.exe --ocr-status                 zeigt, ob die Windows-Texterkennung nutzbar ist\n  LorviRia.exe --lesen <Datei|Ordner> ...   erkennt Werte und zeigt sie an; ändert nichts\n  LorviRia.exe --text <Textdatei>           wertet einen Text aus (ohne Texterkennung), ändert nichts\n  LorviRia.exe --ablegen <Datei|Ordner> ... --ablage <Ordner>\n                                              liest ein, legt Kopien nach Schema ab und trägt sie in die Belegliste ein\n  LorviRia.exe --csv <Ausgabedatei> --ablage <Ordner> [--von TT.MM.JJJJ] [--bis TT.MM.JJJJ] [--nur-abgelegt] [--ueberschreiben]\n  LorviRia.exe --pruefen --ablage <Ordner>  prüft die Kopien gegen die Prüfsummen der Belegliste\n  LorviRia.exe --help | --version\n\nOptionen: --ablage <Ordner>, --konfig <Datei>, --keine-unterordner, --mit-text (bei --lesen: erkannten Rohtext mit ausgeben)\nRückgabewert: 0 in Ordnung, 1 mit Hinweisen (zum Beispiel übersprungene Dateien), 2 Fehler.\nMit --ablegen werden die erkannten Werte ungeprüft übernommen; prüfen Sie sie anschließend in der Oberfläche.\nDie Originale werden nie verändert. Keine Netzwerkverbindung, keine Telemetrie.\nKein GoBD-zertifiziertes Archiv, keine Rechts- oder Steuerberatung.";
    }
}
