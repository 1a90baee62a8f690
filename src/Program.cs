/*
 * Starts the program as a window when there are no arguments, returning 0 after MainForm closes.
 * With arguments it attaches to the calling console and returns the result of Cli.Run. It prints
 * the message and returns 2 when an exception escapes Cli.Run.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorviRia
{
    public static class Info
    {
        public const string Version = "1.1.1";
    }

    static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }

            AttachConsole(-1);   // Ausgabe in die aufrufende Konsole (WinExe hat keine eigene)
            try { return Cli.Run(args); }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler: " + ex.Message);
                return 2;
            }
        }
    }
}
