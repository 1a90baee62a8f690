/*
 * The window's small dialogs: a long read-only text, the naming scheme's two templates, and the
 * options of a CSV export.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorviRia
{
    /// <summary>Shared layout: a themed fixed dialog with a row of buttons at the bottom.</summary>
    public class DialogBase : Form
    {
        protected readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };

        protected DialogBase(string title, Size size)
        {
            Text = title;
            Font = Theme.Body;
            Size = size;
            MinimumSize = new Size(360, 240);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Controls.Add(Buttons);
        }

        protected Button AddButton(string text, DialogResult result)
        {
            var b = new Button { Text = text, AutoSize = true, DialogResult = result, Padding = new Padding(6, 2, 6, 2) };
            Theme.Outline(b);
            Buttons.Controls.Add(b);
            return b;
        }
    }

    /// <summary>Shows a long text read-only and scrollable; line breaks stay as given.</summary>
    public sealed class TextDialog : DialogBase
    {
        public TextDialog(string title, string text) : base(title, new Size(760, 560))
        {
            MaximizeBox = true;
            var box = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                AccessibleName = title,
            };
            Theme.DarkReadonly(box);
            Controls.Add(box);
            box.BringToFront();
            AcceptButton = CancelButton = AddButton("Schließen", DialogResult.OK);
            Theme.Apply(this);
            box.Select(0, 0);
        }
    }

    /// <summary>Edits the templates for file name and subfolder of the filed copies. On OK an
    /// empty file template gives FileTemplate null.</summary>
    public sealed class SchemeDialog : DialogBase
    {
        readonly TextBox file = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox folder = new TextBox { Dock = DockStyle.Fill };

        public string FileTemplate { get; private set; }
        public string FolderTemplate { get; private set; }

        public SchemeDialog(string fileTemplate, string folderTemplate) : base("Namensschema", new Size(620, 300))
        {
            file.Text = fileTemplate ?? "";
            folder.Text = folderTemplate ?? "";
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.Controls.Add(new Label { Text = "&Dateiname:", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 0, 0);
            t.Controls.Add(file, 1, 0);
            t.Controls.Add(new Label { Text = "&Unterordner:", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 0, 1);
            t.Controls.Add(folder, 1, 1);
            var help = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                Margin = new Padding(3, 10, 3, 3),
                Text = "Platzhalter: " + string.Join(" ", NameScheme.Placeholders) + "\r\nUnterordner mit \\ trennen, zum Beispiel {Jahr}\\{Monat}; leer = direkt im Ablageordner. "
                     + "Fehlt ein Wert, steht ein Platzhalter wie 'kein-Datum' im Namen. Das Schema gilt für künftig abgelegte Belege.",
            };
            t.Controls.Add(help, 0, 2);
            t.SetColumnSpan(help, 2);
            Controls.Add(t);
            t.BringToFront();
            CancelButton = AddButton("Abbrechen", DialogResult.Cancel);
            AcceptButton = AddButton("OK", DialogResult.OK);
            FormClosing += delegate
            {
                if (DialogResult != DialogResult.OK) return;
                FileTemplate = file.Text.Trim().Length > 0 ? file.Text.Trim() : null;
                FolderTemplate = folder.Text.Trim();
            };
            Theme.Apply(this);
        }
    }

    /// <summary>Asks for the CSV export's options; on OK Result holds them. An invalid date is
    /// shown in the dialog, which then stays open.</summary>
    public sealed class CsvDialog : DialogBase
    {
        readonly TextBox from = new TextBox { Width = 120 };
        readonly TextBox to = new TextBox { Width = 120 };
        readonly CheckBox onlyStored = new CheckBox { Text = "Nur abgelegte Belege", AutoSize = true };
        readonly CheckBox undated = new CheckBox { Text = "Belege ohne Datum einbeziehen", AutoSize = true, Checked = true };
        readonly Label error = new Label { AutoSize = true, ForeColor = Theme.Danger };

        public CsvOptions Result { get; private set; }

        public CsvDialog(int count) : base("CSV exportieren", new Size(460, 320))
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            t.Controls.Add(new Label { Text = count + " Beleg(e) in der Liste. Zeitraum nach Belegdatum (leer = ohne Grenze):", AutoSize = true, MaximumSize = new Size(400, 0) }, 0, 0);
            t.SetColumnSpan(t.GetControlFromPosition(0, 0), 2);
            t.Controls.Add(new Label { Text = "&Von (TT.MM.JJJJ):", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 0, 1);
            t.Controls.Add(from, 1, 1);
            t.Controls.Add(new Label { Text = "&Bis (TT.MM.JJJJ):", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, 0, 2);
            t.Controls.Add(to, 1, 2);
            t.Controls.Add(onlyStored, 0, 3);
            t.SetColumnSpan(onlyStored, 2);
            t.Controls.Add(undated, 0, 4);
            t.SetColumnSpan(undated, 2);
            t.Controls.Add(error, 0, 5);
            t.SetColumnSpan(error, 2);
            Controls.Add(t);
            t.BringToFront();
            CancelButton = AddButton("Abbrechen", DialogResult.Cancel);
            var ok = AddButton("Exportieren", DialogResult.None);
            AcceptButton = ok;
            ok.Click += delegate { Accept(); };
            Theme.Apply(this);
        }

        void Accept()
        {
            DateTime? f, u;
            string err;
            // Dates up to fifty years ahead count, so a period may end in the future.
            DateTime limit = DateTime.Now.AddYears(50);
            if (!Editor.ParseDate(from.Text, limit, out f, out err) || !Editor.ParseDate(to.Text, limit, out u, out err))
            { error.Text = err; return; }
            Result = new CsvOptions { From = f, To = u, IncludeUnstored = !onlyStored.Checked, IncludeUndated = undated.Checked };
            DialogResult = DialogResult.OK;
        }
    }
}
