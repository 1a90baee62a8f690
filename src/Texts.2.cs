/*
 * Holds the program's fixed user texts. There is a legal and privacy notice, the command-line help
 * that Cli prints, and longer guides embedded in the assembly. Resource reads an embedded text by
 * name and normalises its line endings. If the resource is missing or cannot be read, it returns a
 * readable message instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace LorviRia
{
    // Feste Texte: Hinweise, Befehlszeilenhilfe und eingebettete Anleitungen.
    public static class Texts
    {
        /// <summary>
        /// Notice shown to users. It states what the archive does, such as checksums, a correction
        /// log and verification, and what it does not guarantee under the GoBD rules.
        /// </summary>
        public const string Gobd = "Hinweis zu GoBD, Steuer und Recht\n\nDie BelegBox ist kein GoBD-zertifiziertes Archiv und keine Rechts- oder Steuerberatung.\n\nWas sie tut: Sie legt Kopien Ihrer Belege nach einem Namensschema ab, führt eine Belegliste mit SHA-256-Prüfsumme, schreibt jede Korrektur an den erkannten Werten in ein Korrekturprotokoll und kann die Ablage auf Veränderung oder fehlende Dateien prüfen. Die Originale bleiben unverändert.\n\nWas sie nicht leistet:\n- Die Dateien im Ablageordner sind normale Dateien. Jemand mit Zugriff kann sie ändern oder löschen; die Prüfsumme macht das auffindbar, verhindert es aber nicht. Die Belegliste und das Korrekturprotokoll sind ebenfalls bearbeitbare Dateien.\n- Die GoBD (Grundsätze zur ordnungsmäßigen Führung und Aufbewahrung von Büchern, Aufzeichnungen und Unterlagen in elektronischer Form) verlangen unter anderem zeitgerechte, unveränderbare und nachvollziehbare Aufbewahrung, eine Verfahrensdokumentation und die Einhaltung der Aufbewahrungsfristen. Das stellt die BelegBox nicht sicher und bescheinigt es nicht.\n- Ob Sie Papierbelege nach dem Einscannen vernichten dürfen und ob Ihr Vorgehen den Anforderungen genügt, klären Sie mit Ihrem Steuerberater oder Ihrem Finanzamt.\n- Die automatisch erkannten Werte (Datum, Betrag, Händler, MwSt) können falsch sein. Prüfen Sie sie anhand des Belegs, bevor Sie sie in der Buchhaltung verwenden.\n- Keine Buchführung, keine Kontierung, keine Umsatzsteuer-Voranmeldung, keine Prüfung der Pflichtangaben einer Rechnung.\n\nDatenschutz: Belege enthalten personenbezogene und finanzielle Daten. Alles bleibt auf diesem PC im von Ihnen gewählten Ablageordner; die Ablage ist nicht verschlüsselt. Schützen Sie den Ordner und Ihre Sicherungen davon entsprechend.";

        /// <summary>
        /// Printed by Cli for help requests and after argument errors. Its exit-code description
        /// (0, 1, 2) matches the codes Run returns.
        /// </summary>
        public const string CliHelp = "LorviRia 1.1.1 - Belege einlesen, Werte erkennen, nach Schema ablegen, CSV exportieren\n\nAufruf:\n  LorviRia.exe                              Oberfläche starten\n  LorviRia.exe --ocr-status                 zeigt, ob die Windows-Texterkennung nutzbar ist\n  LorviRia.exe --lesen <Datei|Ordner> ...   erkennt Werte und zeigt sie an; ändert nichts\n  LorviRia.exe --text <Textdatei>           wertet einen Text aus (ohne Texterkennung), ändert nichts\n  LorviRia.exe --ablegen <Datei|Ordner> ... --ablage <Ordner>\n                                              liest ein, legt Kopien nach Schema ab und trägt sie in die Belegliste ein\n  LorviRia.exe --csv <Ausgabedatei> --ablage <Ordner> [--von TT.MM.JJJJ] [--bis TT.MM.JJJJ] [--nur-abgelegt] [--ueberschreiben]\n  LorviRia.exe --pruefen --ablage <Ordner>  prüft die Kopien gegen die Prüfsummen der Belegliste\n  LorviRia.exe --help | --version\n\nOptionen: --ablage <Ordner>, --konfig <Datei>, --keine-unterordner, --mit-text (bei --lesen: erkannten Rohtext mit ausgeben)\nRückgabewert: 0 in Ordnung, 1 mit Hinweisen (zum Beispiel übersprungene Dateien), 2 Fehler.\nMit --ablegen werden die erkannten Werte ungeprüft übernommen; prüfen Sie sie anschließend in der Oberfläche.\nDie Originale werden nie verändert. Keine Netzwerkverbindung, keine Telemetrie.\nKein GoBD-zertifiziertes Archiv, keine Rechts- oder Steuerberatung.";

        // Eingebetteten Text lesen; Zeilenenden einheitlich als CRLF.
        public static string Resource(string name)
        {
            // Any failure while opening or reading becomes returned text, so a caller displaying
            // it never sees an exception.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // GetManifestResourceStream returns null for an unknown name, which is
                    // reported as a placeholder message.
                    if (s == null) return "(Text nicht gefunden: " + name + ")";
                    // Line endings are first collapsed to LF and then expanded to CRLF. Replacing
                    // LF directly would turn existing CRLF pairs into CR CR LF.
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        return r.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
            }
            catch (Exception ex)
            {
                return "(Text konnte nicht gelesen werden: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Read anew on each access and not cached, like Installation.
        /// </summary>
        public static string Usage { get { return Resource("NUTZUNG.txt"); } }

        public static string Installation { get { return Resource("INSTALLATION.txt"); } }
    }
}
