/*
 * Runs a Windows Forms window that imports image and PDF files as Beleg records, runs text
 * recognition on each one in a background task, and keeps the records in a register stored under
 * the chosen root folder. Selecting one list entry loads its values into editable fields. Edits
 * set a dirty flag, and ApplyCurrent validates, logs and saves them. Before any action that
 * changes the selection, the root folder or the register contents, ApplyIfDirtySafe applies
 * pending edits first and stops the action if they are rejected. Filing copies (Archive.Store),
 * checksum verification and CSV export all work on the same register, while the busy flag and a
 * cancellation token coordinate the asynchronous import and verify runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorviRia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Location of the settings file; the constructor loads from it, and closing, EditScheme
        /// and ChangeRoot write back to it.
        /// </summary>
        private readonly string cfgPath = Config.DefaultPath;
        /// <summary>
        /// Loaded once in the constructor; Root, Recurse and the name templates are changed in
        /// memory and written back by cfg.Save.
        /// </summary>
        private readonly Config cfg;
        /// <summary>
        /// Replaced by LoadRegister whenever the root changes; the list, filing, removal,
        /// verification and export all read its Items.
        /// </summary>
        private Register reg = new Register();
        private readonly WinOcr ocr = new WinOcr();
        /// <summary>
        /// Archive folder taken from cfg.Root, or Config.DefaultRoot when that is blank; it may not
        /// exist yet, and EnsureRoot creates it before imports and filing.
        /// </summary>
        private string root;
        /// <summary>
        /// A new source is created for each import; the cancel button and FormClosing call Cancel,
        /// and the import loop and Importer poll its token.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// True while an import or verification runs; it disables most buttons, rejects drag and
        /// drop, and makes StartImport and VerifyArchive return at once.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Drives the highlighted drop frame in ListPaint; SetDropHover changes it.
        /// </summary>
        private bool dropHover;

        // Aktuell angezeigter Beleg
        private Beleg current;
        /// <summary>
        /// Set while ShowBeleg fills the fields, so the TextChanged handlers do not treat
        /// programmatic assignments as user edits.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set by any user edit in the editable fields and cleared by ShowBeleg and by a successful
        /// ApplyCurrent; while it is set, selection changes and most actions first try to apply the
        /// edits.
        /// </summary>
        private bool dirty;

        // UI
        private readonly TextBox txtRoot = new TextBox();
        private readonly Label lblOcr = new Label();
        private readonly Label lblRootWarn = new Label();
        private readonly ListView list = new ListView();
        private readonly PictureBox pic = new PictureBox();
        /// <summary>
        /// fDate, fMerchant and fGross are each wrapped in a coloured frame panel by AddRow, and
        /// SetConfidenceFrame recolours that panel.
        /// </summary>
        private readonly TextBox fDate = new TextBox();
        private readonly TextBox fMerchant = new TextBox();
        private readonly TextBox fGross = new TextBox();
        private readonly TextBox fRates = new TextBox();
        private readonly TextBox fVat = new TextBox();
        /// <summary>
        /// Read-only and computed by UpdateNet; it is not in the dirty-tracking list, so changing
        /// it never marks the record as edited.
        /// </summary>
        private readonly TextBox fNet = new TextBox();
        private readonly TextBox fInvoice = new TextBox();
        private readonly TextBox fCategory = new TextBox();
        private readonly TextBox fCurrency = new TextBox();
        private readonly TextBox fNote = new TextBox();
        /// <summary>
        /// Display-only table of the current record's per-rate VAT amounts; it is refilled in
        /// ShowBeleg and is not read back by ReadFields.
        /// </summary>
        private readonly ListView vatParts = new ListView();
        private readonly Label lblHints = new Label();
        private readonly Label lblFile = new Label();
        private readonly Label lblRootFooter = new Label();
        private readonly Button btnApply = new Button();
        private readonly Button btnStore = new Button();
        private readonly Button btnText = new Button();
        private readonly Button btnAdd = new Button();
        private readonly Button btnFolder = new Button();
        private readonly Button btnRemove = new Button();
        private readonly Button btnStoreAll = new Button();
        private readonly Button btnVerify = new Button();
        private readonly Button btnScheme = new Button();
        private readonly Button btnCsv = new Button();
        private readonly Button btnHelp = new Button();
        private readonly Button btnGobd = new Button();
        private readonly Button btnRoot = new Button();
        private readonly Button btnOpenRoot = new Button();
        private readonly Button btnCancel = new Button();
        private readonly CheckBox chkRecurse = new CheckBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label lblStatus = new Label();
        private readonly TextBox log = new TextBox();
        private readonly SplitContainer split = new SplitContainer();
        private readonly Panel rightPanel = new Panel();

        public MainForm()
        {
            // The config is loaded before BuildUi because BuildUi reads cfg.Recurse for the
            // checkbox and root for the footer label.
            cfg = Config.Load(cfgPath);
            root = string.IsNullOrWhiteSpace(cfg.Root) ? Config.DefaultRoot : cfg.Root;
            Text = "LorviRia 1.1.1";
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(1180, 820);
            MinimumSize = new Size(980, 680);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be extracted the failure is ignored and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            AllowDrop = true;

            BuildUi();
            // The per-button styles and label colours below are assigned after Theme.Apply(this),
            // so they are the last values set on those controls.
            Theme.Apply(this);
            foreach (var b in new Button[] { btnRoot, btnOpenRoot, btnAdd, btnFolder, btnRemove, btnHelp, btnGobd,
                btnStoreAll, btnVerify, btnScheme, btnApply, btnStore, btnText })
                Theme.Outline(b);
            Theme.DangerOutline(btnCancel);
            Theme.Primary(btnCsv);
            pic.BackColor = Theme.Surface;
            lblRootFooter.ForeColor = Theme.Muted;
            lblHints.ForeColor = Theme.Warning;
            lblRootWarn.ForeColor = Theme.Danger;
            lblOcr.ForeColor = ocr.Available ? Theme.Text : Theme.Danger;
            log.Font = Theme.Mono;

            // The splitter is sized on Load, when the split container has its real width; setting
            // the minimum sizes or the distance throws when the container is too narrow, and the
            // catch then keeps the default layout.
            Load += delegate
            {
                try
                {
                    split.Panel1MinSize = 380;
                    split.Panel2MinSize = 380;
                    // The splitter is kept at 560 pixels, limited by both minimums: at a width of
                    // 1100 the result is max(380, min(720, 560)) = 560, and at a width of 900 it
                    // is max(380, min(520, 560)) = 520.
                    split.SplitterDistance = Math.Max(380, Math.Min(split.Width - 380, 560));
                }
                catch { }
                // The register must be loaded before RefreshList, because the list is rebuilt
                // entirely from reg.Items.
                LoadRegister();
                RefreshList(null);
                UpdateButtons();
            };

            FormClosing += delegate (object s, FormClosingEventArgs e)
            {
                // The user is asked only while an import is running; answering No cancels the
                // close and leaves the import running.
                if (busy && MessageBox.Show(this,
                        "Das Einlesen läuft noch. Wirklich beenden? Bereits erfasste Belege bleiben in der Liste.",
                        "LorviRia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Signals the running import loop to stop; the pending edit, the register and the
                // config are then saved. Errors are swallowed so closing cannot fail.
                if (cts != null) cts.Cancel();
                try { SaveCurrentIfDirty(); } catch { }
                // An empty register is not written on close.
                try { if (reg.Items.Count > 0) reg.Save(); } catch { }
                try { cfg.Root = root; cfg.Save(cfgPath); } catch { }
            };
        }

        // ------------------------------------------------------------------ UI

        private Button StyleButton(Button b, string text, string name = null)
        {
            b.Text = text;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(6, 2, 6, 2);
            b.Margin = new Padding(3);
            b.AccessibleName = name ?? text.Replace("&", "").Replace(" ...", "");
            return b;
        }

        private void AddRow(TableLayoutPanel t, string label, Control c, int row, bool multiline = false)
        {
            // The label's Tag keeps the original caption so SetConfidenceFrame can rebuild the
            // text with or without the check mark, no matter how often it runs.
            var l = new Label { Text = label, Tag = label, AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
            // Multiline controls are anchored on all four sides so they stretch within their
            // percent-height row; other controls only stretch horizontally.
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right | (multiline ? AnchorStyles.Top | AnchorStyles.Bottom : AnchorStyles.Top);
            c.Margin = new Padding(3);
            // The accessible name drops the mnemonic and the trailing colon, for example
            // "&Händler:" becomes "Händler".
            c.AccessibleName = label.Replace("&", "").TrimEnd(':');
            t.Controls.Add(l, 0, row);
            // Only these three fields get a panel with 2 pixels of padding and a border background
            // colour; the visible padding acts as a frame, and SetConfidenceFrame depends on this
            // field, frame and table nesting to find the frame and the row label.
            if (c == fDate || c == fMerchant || c == fGross)
            {
                var f = new Panel { Padding = new Padding(2), BackColor = Theme.Border, Height = 28, Dock = DockStyle.Fill };
                c.Dock = DockStyle.Fill; f.Controls.Add(c); t.Controls.Add(f, 1, row);
            }
            else t.Controls.Add(c, 1, row);
            // Every AddRow call appends one row style; BuildUi later clears these and replaces
            // them with AutoSize styles.
            t.RowStyles.Add(multiline ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        }

        private void BuildUi()
        {
            // Kopfbereich: Ablageordner und Status der Texterkennung
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4,
                Padding = new Padding(8, 8, 8, 0), BackColor = Theme.Bg
            };
            // The header paints its own gradient background through Theme on every Paint event.
            top.Paint += delegate (object s, PaintEventArgs e) { Theme.PaintGradientBackground(top, e); };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var lblRoot = new Label { Text = "Ablageordner:", AutoSize = true,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) };
            txtRoot.ReadOnly = true;
            txtRoot.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRoot.AccessibleName = "Ablageordner";
            txtRoot.Margin = new Padding(3, 5, 3, 3);
            StyleButton(btnRoot, "Ablageordner ändern ...");
            StyleButton(btnOpenRoot, "Ablage öffnen");
            top.Controls.Add(lblRoot, 0, 0);
            top.Controls.Add(txtRoot, 1, 0);
            top.Controls.Add(btnRoot, 2, 0);
            top.Controls.Add(btnOpenRoot, 3, 0);
            lblRootWarn.AutoSize = true;
            lblRootWarn.ForeColor = Theme.Danger;
            lblRootWarn.BackColor = Theme.Surface2;
            lblRootWarn.MaximumSize = new Size(1100, 0);
            // The root warning and the OCR status sit in rows 1 and 2 and span columns 1 to 3,
            // under the path box and the two buttons.
            top.Controls.Add(lblRootWarn, 1, 1);
            top.SetColumnSpan(lblRootWarn, 3);
            lblOcr.AutoSize = true;
            lblOcr.MaximumSize = new Size(1100, 0);
            lblOcr.Margin = new Padding(3, 2, 3, 2);
            lblOcr.Text = "Texterkennung: " + ocr.Status;
            if (ocr.Available) { lblOcr.ForeColor = Theme.Text; lblOcr.BackColor = Color.Transparent; }
            else { lblOcr.ForeColor = Theme.Danger; lblOcr.BackColor = Theme.Surface2; }
            lblOcr.AccessibleName = "Status der Texterkennung";
            top.Controls.Add(lblOcr, 1, 2);
            top.SetColumnSpan(lblOcr, 3);

            // Aktionsleiste
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 0, 8, 0), WrapContents = true,
                BackColor = Theme.Bg
            };
            StyleButton(btnAdd, "Dateien hinzufügen ...");
            StyleButton(btnFolder, "Ordner einlesen ...");
            chkRecurse.Text = "Unterordner einbeziehen";
            chkRecurse.AutoSize = true;
            chkRecurse.Checked = cfg.Recurse;
            chkRecurse.Margin = new Padding(6, 8, 6, 3);
            chkRecurse.AccessibleName = "Unterordner einbeziehen";
            StyleButton(btnRemove, "Aus Liste entfernen");
            StyleButton(btnCancel, "Einlesen abbrechen");
            // Hidden until SetBusy(true) shows it during an import or verification.
            btnCancel.Visible = false;
            StyleButton(btnHelp, "Hilfe");
            StyleButton(btnGobd, "Hinweis zu GoBD");
            actions.Controls.AddRange(new Control[] { btnAdd, btnFolder, chkRecurse, btnRemove, btnCancel, btnHelp, btnGobd });

            // Fußleiste
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 1,
                Padding = new Padding(8, 0, 8, 8), BackColor = Theme.Bg
            };
            bottom.Paint += delegate (object s, PaintEventArgs e) { Theme.PaintGradientBackground(bottom, e); };
            var fbtns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            StyleButton(btnStoreAll, "Alle offenen ablegen");
            StyleButton(btnVerify, "Ablage prüfen");
            StyleButton(btnScheme, "Namensschema ...");
            StyleButton(btnCsv, "CSV exportieren ...");
            fbtns.Controls.AddRange(new Control[] { btnStoreAll, btnVerify, btnScheme, btnCsv });
            progress.Dock = DockStyle.Fill;
            progress.Height = 14;
            progress.AccessibleName = "Fortschritt";
            lblStatus.AutoSize = true;
            lblStatus.AccessibleName = "Status";
            lblStatus.Text = "Belege auf das Fenster ziehen oder 'Dateien hinzufügen ...' wählen.";
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.Height = 70;
            log.Dock = DockStyle.Fill;
            log.AccessibleName = "Protokoll";
            lblRootFooter.AutoSize = true;
            lblRootFooter.ForeColor = Theme.Muted;
            lblRootFooter.Text = "Ablageordner: " + root;
            bottom.Controls.Add(fbtns);
            bottom.Controls.Add(progress);
            bottom.Controls.Add(lblStatus);
            bottom.Controls.Add(lblRootFooter);
            bottom.Controls.Add(log);

            // Mitte: Liste links, Formular rechts
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            list.Dock = DockStyle.Fill;
            list.View = System.Windows.Forms.View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = true;
            list.HideSelection = false;
            list.AllowDrop = true;
            // Owner drawing is enabled so ListPaint can add the drop frame and the empty-list
            // hint; headers and sub-items still use default drawing through the handlers set
            // further down.
            list.OwnerDraw = true;
            list.AccessibleName = "Liste der Belege";
            list.Columns.Add("Nr.", 55);
            list.Columns.Add("Status", 75);
            list.Columns.Add("Datum", 95);
            list.Columns.Add("Händler", 150);
            list.Columns.Add("Brutto", 100, HorizontalAlignment.Right);
            list.Columns.Add("MwSt", 70, HorizontalAlignment.Right);
            list.Columns.Add("Datei", 130);
            split.Panel1.Controls.Add(list);

            // Rechts: Vorschau + Felder
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.AutoScroll = true;
            rightPanel.Padding = new Padding(4);
            pic.Dock = DockStyle.Top;
            pic.Height = 190;
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Theme.Surface;
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.AccessibleName = "Vorschau des Belegs";
            pic.AllowDrop = true;

            lblFile.Dock = DockStyle.Top;
            lblFile.AutoSize = true;
            lblFile.Padding = new Padding(2, 4, 2, 4);
            lblFile.MaximumSize = new Size(560, 0);

            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
                Padding = new Padding(0, 4, 0, 4)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // r counts form rows; after the currency row it is 10, which the row-style loop and
            // the note row rely on.
            int r = 0;
            AddRow(form, "&Belegdatum (TT.MM.JJJJ):", fDate, r++);
            AddRow(form, "&Händler:", fMerchant, r++);
            AddRow(form, "B&rutto (Gesamtbetrag):", fGross, r++);
            AddRow(form, "MwSt-&Satz in % (z. B. 19 oder 7;19):", fRates, r++);
            AddRow(form, "MwSt-B&etrag:", fVat, r++);
            vatParts.View = System.Windows.Forms.View.Details;
            vatParts.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            vatParts.Columns.Add("Satz", 100);
            vatParts.Columns.Add("Steuerbetrag", 150);
            vatParts.Height = 72;
            vatParts.TabStop = false;
            vatParts.AccessibleName = "Mehrwertsteuer je Steuersatz";
            AddRow(form, "Steuersätze im Beleg:", vatParts, r++);
            fNet.ReadOnly = true;
            fNet.TabStop = false;
            AddRow(form, "Netto (berechnet):", fNet, r++);
            AddRow(form, "Rechnungs&nummer:", fInvoice, r++);
            AddRow(form, "&Kategorie:", fCategory, r++);
            AddRow(form, "&Währung:", fCurrency, r++);
            fNote.Multiline = true;
            fNote.Height = 40;
            fNote.ScrollBars = ScrollBars.Vertical;
            // Höhenverteilung: alle Zeilen richten sich nach ihrem Inhalt
            form.RowStyles.Clear();
            // With r at 10, this adds 11 AutoSize styles: one for each of the ten AddRow rows and
            // one for the note row, because AddNoteRow adds no style of its own.
            for (int i = 0; i < r + 1; i++) form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            AddNoteRow(form, "N&otiz:", fNote, r++);

            lblHints.Dock = DockStyle.Top;
            lblHints.AutoSize = true;
            lblHints.MaximumSize = new Size(560, 0);
            lblHints.Padding = new Padding(2, 6, 2, 6);
            lblHints.ForeColor = Theme.Warning;
            lblHints.BackColor = Theme.Surface2;
            lblHints.AccessibleName = "Hinweise zur Erkennung";

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            StyleButton(btnApply, "&Übernehmen");
            StyleButton(btnStore, "&Ablegen (Kopie)");
            StyleButton(btnText, "Erkannten Text anzeigen ...");
            bar.Controls.AddRange(new Control[] { btnApply, btnStore, btnText });

            // Docked controls added later are laid out first, so pic ends up at the very top,
            // followed by lblFile, the button bar, the field table and lblHints.
            rightPanel.Controls.Add(lblHints);
            rightPanel.Controls.Add(form);
            rightPanel.Controls.Add(bar);
            rightPanel.Controls.Add(lblFile);
            rightPanel.Controls.Add(pic);
            split.Panel2.Controls.Add(rightPanel);

            // The Fill-docked split is added first and top last, so WinForms docks top, actions
            // and bottom before split takes the remaining space; actions lands directly below top.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(actions);
            Controls.Add(top);

            // Tastaturbedienung: Tabulator-Reihenfolge
            int ti = 0;
            foreach (Control c in new Control[] { btnRoot, btnOpenRoot, btnAdd, btnFolder, chkRecurse, btnRemove,
                btnCancel, btnHelp, btnGobd, list, fDate, fMerchant, fGross, fRates, fVat, fNet, fInvoice,
                fCategory, fCurrency, fNote, btnApply, btnStore, btnText, btnStoreAll, btnVerify,
                btnScheme, btnCsv }) c.TabIndex = ti++;

            // Ereignisse
            btnRoot.Click += delegate { ChangeRoot(); };
            btnOpenRoot.Click += delegate { OpenRoot(); };
            btnAdd.Click += delegate { AddFiles(); };
            btnFolder.Click += delegate { AddFolder(); };
            btnRemove.Click += delegate { RemoveSelected(); };
            // Cancelling only signals the token; the loop stops before the next file, and the
            // status text changes at once so the user sees the request was accepted.
            btnCancel.Click += delegate { if (cts != null) cts.Cancel(); lblStatus.Text = "Wird abgebrochen ..."; };
            // Only the in-memory config changes here; it is written to disk on close, in
            // EditScheme or in ChangeRoot.
            chkRecurse.CheckedChanged += delegate { cfg.Recurse = chkRecurse.Checked; };
            btnHelp.Click += delegate
            {
                using (var d = new TextDialog("Hilfe", Texts.Usage)) d.ShowDialog(this);
            };
            btnGobd.Click += delegate
            {
                using (var d = new TextDialog("Hinweis zu GoBD", Texts.Gobd)) d.ShowDialog(this);
            };
            btnApply.Click += delegate { ApplyCurrent(refresh: true); };
            btnStore.Click += delegate { StoreSelected(); };
            btnStoreAll.Click += delegate { StoreAll(); };
            btnText.Click += delegate { ShowOcrText(); };
            btnVerify.Click += delegate { VerifyArchive(); };
            btnScheme.Click += delegate { EditScheme(); };
            btnCsv.Click += delegate { ExportCsv(); };

            list.SelectedIndexChanged += delegate { OnSelection(); };
            // fNet is left out because it is computed; changes made while loading is set do not
            // count as edits.
            foreach (TextBox tb in new[] { fDate, fMerchant, fGross, fRates, fVat, fInvoice, fCategory, fCurrency, fNote })
                tb.TextChanged += delegate
                {
                    if (!loading) { dirty = true; UpdateNet(); UpdateButtons(); }
                };
            // The form, the list and the preview all accept dropped files, so a drop on any of
            // them starts an import.
            foreach (Control c in new Control[] { this, list, pic })
            {
                c.DragEnter += OnDragEnter;
                c.DragDrop += OnDragDrop;
                c.DragLeave += OnDragLeave;
            }
            list.DrawColumnHeader += delegate (object s, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
            list.DrawItem += delegate (object s, DrawListViewItemEventArgs e) { };
            list.DrawSubItem += delegate (object s, DrawListViewSubItemEventArgs e) { e.DrawDefault = true; };
            list.Paint += ListPaint;
            // A resize re-fits the last column and repaints, because the drop frame is drawn along
            // the client edge.
            list.Resize += delegate { ResizeListColumns(); list.Invalidate(); };

            var tt = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200, ShowAlways = true };
            tt.SetToolTip(btnAdd, "Belegdateien (PDF, JPG, PNG und weitere Bilder) auswählen. Die Texterkennung läuft lokal auf diesem PC, nichts wird ins Internet gesendet.");
            tt.SetToolTip(btnFolder, "Einen Ordner mit Belegen einlesen (PDF, JPG, PNG). Optional auch Unterordner.");
            tt.SetToolTip(btnStoreAll, "Kopien aller noch nicht abgelegten Belege nach dem Namensschema in den Ablageordner schreiben. Die Originale bleiben unverändert.");
            tt.SetToolTip(btnVerify, "Abgelegte Kopien anhand der SHA-256-Prüfsumme prüfen, ob sie unverändert sind.");
            tt.SetToolTip(btnScheme, "Muster für Dateiname und Unterordner der abgelegten Kopien festlegen.");
            tt.SetToolTip(btnCsv, "Belegliste als CSV (Semikolon, UTF-8 mit BOM) für Excel, LibreOffice oder den Steuerberater exportieren.");
            tt.SetToolTip(btnApply, "Die geänderten Werte für den ausgewählten Beleg übernehmen und im Korrekturprotokoll festhalten.");
            tt.SetToolTip(btnStore, "Eine Kopie des ausgewählten Belegs nach dem Namensschema ablegen. Das Original wird nicht verändert.");
            tt.SetToolTip(btnText, "Den von der lokalen Texterkennung gelesenen Text anzeigen. Die Werte sind nur Vorschläge.");
            tt.SetToolTip(fDate, "Belegdatum im Format TT.MM.JJJJ. Änderung wird protokolliert.");
            tt.SetToolTip(fGross, "Bruttobetrag (Gesamtbetrag). Änderung wird protokolliert.");
            tt.SetToolTip(fMerchant, "Name des Händlers oder der Firma. Änderung wird protokolliert.");
            tt.SetToolTip(chkRecurse, "Beim Einlesen eines Ordners auch Dateien in Unterordnern aufnehmen.");
            ResizeListColumns();
        }

        /// <summary>Die letzte Spalte füllt die restliche Breite der Liste.</summary>
        private void ResizeListColumns()
        {
            // Returns until all seven columns exist; the code below indexes columns 2, 4 and 6
            // directly.
            if (list.Columns.Count < 7) return;
            if (list.Columns[2].Width < 95) list.Columns[2].Width = 95;
            if (list.Columns[4].Width < 100) list.Columns[4].Width = 100;
            int used = 0;
            for (int i = 0; i < list.Columns.Count - 1; i++) used += list.Columns[i].Width;
            // For example, with a client width of 600 and columns 0 to 5 adding up to 545, rest is
            // 600 - 545 - 17 = 38 for a 17-pixel scroll bar, so the last column gets the 80-pixel
            // minimum.
            int rest = list.ClientSize.Width - used - SystemInformation.VerticalScrollBarWidth;
            list.Columns[6].Width = Math.Max(80, rest);
        }

        /// <summary>Rahmen als Ablagefläche und Hinweis, solange die Liste leer ist.</summary>
        private void ListPaint(object s, PaintEventArgs e)
        {
            Rectangle r = list.ClientRectangle;
            // Nothing is drawn when the list is too small for the 3-pixel inset used below.
            if (r.Width < 8 || r.Height < 8) return;
            r.Inflate(-3, -3);

            // Gestrichelte Umrandung, beim Ziehen durchgehend in der Akzentfarbe.
            if (dropHover)
            {
                // During a drag the whole client area gets a faint accent tint (alpha 20) and a
                // solid accent edge.
                using (var b = new SolidBrush(Color.FromArgb(20, Theme.Accent))) e.Graphics.FillRectangle(b, list.ClientRectangle);
                ControlPaint.DrawBorder(e.Graphics, list.ClientRectangle, Theme.Accent, ButtonBorderStyle.Solid);
            }
            int broad = dropHover ? 2 : 2;
            using (var p = new Pen(dropHover ? Theme.Accent : Theme.Border, broad) { DashStyle = dropHover ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dash })
                e.Graphics.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            // The drop hint is centred only while the list has no items; the text turns darker
            // during a drag.
            if (list.Items.Count == 0)
                TextRenderer.DrawText(e.Graphics, "Belege hierher ziehen (PDF, JPG, PNG)", list.Font,
                    list.ClientRectangle, dropHover ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Repaints only when the value actually changes.
        /// </summary>
        private void SetDropHover(bool v) { if (dropHover == v) return; dropHover = v; list.Invalidate(); }

        /// <summary>
        /// Unlike AddRow it sets no label Tag and adds no row style, and it relies on the extra
        /// AutoSize style BuildUi adds; the control is anchored only left and right, so the note
        /// box keeps its set height.
        /// </summary>
        private void AddNoteRow(TableLayoutPanel t, string label, Control c, int row)
        {
            var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            c.Margin = new Padding(3);
            c.AccessibleName = "Notiz";
            t.Controls.Add(l, 0, row);
            t.Controls.Add(c, 1, row);
        }

        // ------------------------------------------------------------------ Meldungen

        private void Log(string s)
        {
            // Calls from the import's worker thread are posted to the UI thread with BeginInvoke,
            // so they return before the line is written.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), s); return; }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n");
        }
        private void Inform(string s) { MessageBox.Show(this, s, "LorviRia", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        private void Warn(string s) { MessageBox.Show(this, s, "LorviRia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        private bool Ask(string s) { return MessageBox.Show(this, s, "LorviRia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }

        /// <summary>
        /// Any status other than Abgelegt or Geprueft is shown as "Neu".
        /// </summary>
        private string StatusText(Beleg b)
        {
            if (b.Status == BelegStatus.Abgelegt) return "Abgelegt";
            if (b.Status == BelegStatus.Geprueft) return "Geprüft";
            return "Neu";
        }

        // ------------------------------------------------------------------ Register

        private void LoadRegister()
        {
            txtRoot.Text = root;
            lblRootFooter.Text = "Ablageordner: " + root;
            lblRootWarn.Text = "";
            string problem;
            bool folder = Directory.Exists(root);
            // Register.Load reports a problem through the out parameter instead of throwing; the
            // text is shown in the red warning label and written to the log.
            reg = Register.Load(Register.PathIn(root), out problem);
            // The path is set after loading so that later reg.Save calls write into this root's
            // register file.
            reg.Path = Register.PathIn(root);
            if (problem != null) { lblRootWarn.Text = problem; Log(problem); }
            else if (!folder && !String.IsNullOrWhiteSpace(cfg.Root))
                lblRootWarn.Text = "Der Ablageordner wurde nicht gefunden (Datenträger angeschlossen?). Es wird erst angelegt, wenn Sie Belege einlesen.";
            // The current record is cleared so that no record from the previous register stays in
            // edit.
            current = null;
        }

        private bool SaveRegister()
        {
            // Returns false after warning the user; most callers ignore the result and go on with
            // their work.
            try { reg.Save(); return true; }
            catch (Exception ex)
            {
                Warn("Die Belegliste konnte nicht gespeichert werden: " + ex.Message + "\n\nPrüfen Sie, ob der Ablageordner erreichbar und beschreibbar ist.");
                return false;
            }
        }

        private void RefreshList(string selectId = null)
        {
            // The selection is remembered by record Id (stored in each item's Tag), because all
            // items are recreated below.
            var keep = new HashSet<string>(list.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag));
            // An explicit Id replaces the remembered selection, so only that record ends up
            // selected.
            if (selectId != null) { keep.Clear(); keep.Add(selectId); }
            list.BeginUpdate();
            list.Items.Clear();
            // Rows are ordered by record number whatever the order in reg.Items, and numbers are
            // shown as five digits, for example 42 as "00042".
            foreach (Beleg b in reg.Items.OrderBy(x => x.No))
            {
                var item = new ListViewItem(new[] {
                    b.No.ToString("00000"), StatusText(b),
                    b.Date.HasValue ? Fmt.DateDe(b.Date.Value) : "",
                    b.Merchant,
                    b.Gross.HasValue ? Fmt.MoneyShow(b.Gross.Value) : "",
                    b.VatTotal.HasValue ? Fmt.MoneyShow(b.VatTotal.Value) : b.Vat.Count > 0 ? b.RatesText + " %" : "",
                    b.SourceName });
                item.Tag = b.Id;
                item.UseItemStyleForSubItems = true;
                // Colours follow a fixed precedence: filed (success) comes before incomplete
                // (warning), and that comes before an OCR state containing "Fehler" (danger).
                if (b.Status == BelegStatus.Abgelegt) { item.BackColor = Theme.Surface2; item.ForeColor = Theme.Success; }
                else if (b.Incomplete) { item.BackColor = Theme.Surface2; item.ForeColor = Theme.Warning; }
                else if (b.OcrState != null && b.OcrState.IndexOf("Fehler", StringComparison.OrdinalIgnoreCase) >= 0)
                { item.BackColor = Theme.Surface2; item.ForeColor = Theme.Danger; }
                item.Selected = keep.Contains(b.Id);
                list.Items.Add(item);
            }
            list.EndUpdate();
            // Counts every record that is not filed, including checked ones, as still to be filed.
            int waiting = reg.Items.Count(b => b.Status != BelegStatus.Abgelegt);
            lblStatus.Text = reg.Items.Count + " Beleg(e) in der Liste, davon " + waiting + " noch nicht abgelegt.";
            UpdateButtons();
        }

        private List<Beleg> Selected()
        {
            // Ids that the register no longer knows are dropped instead of returning null entries.
            return list.SelectedItems.Cast<ListViewItem>().Select(i => reg.ById((string)i.Tag)).Where(b => b != null).ToList();
        }

        private void UpdateButtons()
        {
            var sel = Selected();
            bool one = sel.Count == 1;
            btnApply.Enabled = one && dirty && !busy;
            btnStore.Enabled = sel.Any(b => b.Status != BelegStatus.Abgelegt) && !busy;
            // one is tested first, so sel[0] is read only when exactly one record is selected.
            btnText.Enabled = one && !String.IsNullOrEmpty(sel[0].OcrText);
            // Filed records cannot be removed; the button needs at least one unfiled record in the
            // selection.
            btnRemove.Enabled = sel.Any(b => b.Status != BelegStatus.Abgelegt) && !busy;
            btnStoreAll.Enabled = reg.Items.Any(b => b.Status != BelegStatus.Abgelegt) && !busy;
            btnVerify.Enabled = reg.Items.Any(b => b.Status == BelegStatus.Abgelegt) && !busy;
            btnCsv.Enabled = reg.Items.Count > 0 && !busy;
            btnAdd.Enabled = btnFolder.Enabled = !busy;
            btnRoot.Enabled = !busy;
            // Fields are editable only with exactly one record selected; fNet is not in this list
            // and stays read-only.
            foreach (var tb in new List<TextBox> { fDate, fMerchant, fGross, fRates, fVat, fInvoice, fCategory, fCurrency, fNote }) tb.Enabled = one;
        }

        // ------------------------------------------------------------------ Auswahl und Felder

        private bool suppressSel;

        private void OnSelection()
        {
            if (suppressSel) return;
            // If pending edits are rejected, the selection is moved back to the record being
            // edited so the user can correct the input; the flag prevents this from starting
            // another OnSelection.
            if (current != null && dirty && !ApplyCurrent(refresh: false))
            {
                suppressSel = true;
                foreach (ListViewItem it in list.Items) it.Selected = (string)it.Tag == current.Id;
                suppressSel = false;
                return;
            }
            var sel = Selected();
            // Several or no selected records clear the fields; ShowBeleg(null) then shows how many
            // are selected.
            if (sel.Count == 1) ShowBeleg(sel[0]);
            else ShowBeleg(null);
            UpdateButtons();
        }

        private void ShowBeleg(Beleg b)
        {
            loading = true;
            current = b;
            dirty = false;
            // The image is removed from the picture box before it is disposed, so the box never
            // paints a disposed image.
            if (pic.Image != null) { var im = pic.Image; pic.Image = null; im.Dispose(); }
            if (b == null)
            {
                foreach (var tb in new[] { fDate, fMerchant, fGross, fRates, fVat, fNet, fInvoice, fCategory, fCurrency, fNote }) tb.Text = "";
                lblHints.Text = "";
                lblHints.ForeColor = Theme.Text;
                lblHints.BackColor = Color.Transparent;
                vatParts.Items.Clear();
                SetConfidenceFrames(null);
                // With several records selected the file label shows their count; otherwise it
                // shows the instructions.
                lblFile.Text = list.SelectedItems.Count > 1
                    ? list.SelectedItems.Count + " Belege ausgewählt."
                    : "Beleg in der Liste wählen oder Dateien auf das Fenster ziehen.";
                loading = false;
                return;
            }
            fDate.Text = b.Date.HasValue ? Fmt.DateDe(b.Date.Value) : "";
            fMerchant.Text = b.Merchant;
            fGross.Text = b.Gross.HasValue ? Fmt.Money(b.Gross.Value) : "";
            // A space follows each semicolon, so "7;19" is shown as "7; 19".
            fRates.Text = b.RatesText.Replace(";", "; ");
            fVat.Text = b.VatTotal.HasValue ? Fmt.Money(b.VatTotal.Value) : "";
            vatParts.Items.Clear();
            foreach (var vp in b.Vat.OrderBy(v => v.Rate))
                vatParts.Items.Add(new ListViewItem(new[] { Fmt.Rate(vp.Rate) + " %", vp.Amount.HasValue ? Fmt.MoneyShow(vp.Amount.Value) : "nicht erkannt" }));
            SetConfidenceFrames(b);
            fInvoice.Text = b.InvoiceNo;
            fCategory.Text = b.Category;
            fCurrency.Text = b.Currency;
            // Line endings are first reduced to LF and then expanded to CRLF for the TextBox, so
            // "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubled CRs.
            fNote.Text = (b.Note ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            lblFile.Text = "Beleg " + b.No.ToString("00000") + " (" + StatusText(b) + "): " + b.SourceName +
                           (b.Status == BelegStatus.Abgelegt ? "\r\nAblage: " + b.StoredRel : "");
            var hints = new List<string>(b.Hints);
            // The confidence line is added only for records whose OCR state is "Ok"; an empty
            // confidence value is shown as "-".
            if (b.OcrState == "Ok")
                hints.Add("Erkennungssicherheit: Datum " + (b.DateConfidence.Length > 0 ? b.DateConfidence : "-") + ", Betrag " + (b.GrossConfidence.Length > 0 ? b.GrossConfidence : "-") + ". Alle Werte sind Vorschläge: bitte mit dem Beleg vergleichen.");
            lblHints.Text = String.Join("\r\n", hints.Select(h => "- " + h));
            if (hints.Count > 0) { lblHints.ForeColor = Theme.Warning; lblHints.BackColor = Theme.Surface2; }
            else { lblHints.ForeColor = Theme.Text; lblHints.BackColor = Color.Transparent; }
            // loading is cleared before UpdateNet and the preview run; neither of them touches the
            // tracked fields.
            loading = false;
            UpdateNet();
            // The preview runs last because it can append a missing-file note to lblFile.
            LoadPreview(b);
        }

        /// <summary>
        /// Passing null resets all three frames and labels to the neutral border and text colours.
        /// </summary>
        private void SetConfidenceFrames(Beleg b)
        {
            // Die Rahmen um Datum, Brutto und Händler zeigen, wie sicher die Erkennung war.
            SetConfidenceFrame(fDate, b == null ? "" : b.DateConfidence);
            SetConfidenceFrame(fGross, b == null ? "" : b.GrossConfidence);
            SetConfidenceFrame(fMerchant, b == null ? "" : b.OcrState == "Ok" ? "niedrig" : b.Merchant.Length > 0 ? "" : "niedrig");
        }

        private static void SetConfidenceFrame(TextBox field, string confidence)
        {
            // Fields without a parent (no frame panel) are left unchanged.
            if (field.Parent == null) return;
            // "hoch" turns the frame green, "mittel" or "niedrig" give the warning colour, and
            // anything else, including an empty string, gives the neutral border.
            field.Parent.BackColor = confidence == "hoch" ? Theme.Success
                : confidence == "mittel" || confidence == "niedrig" ? Theme.Warning : Theme.Border;
            // Die Beschriftung daneben wird gleich gefärbt; ein Haken markiert hohe Sicherheit.
            var tp = field.Parent.Parent as TableLayoutPanel;
            if (tp != null)
            {
                // The frame's row in the table is looked up and the caption label is taken from
                // column 0 of that row.
                int row = tp.GetPositionFromControl(field.Parent).Row;
                var l = tp.GetControlFromPosition(0, row) as Label;
                if (l != null)
                {
                    // The caption is rebuilt from the Tag each time, so repeated calls never stack
                    // check marks.
                    l.Text = (string)l.Tag + (confidence == "hoch" ? "  ✓" : "");
                    l.ForeColor = confidence == "hoch" ? Theme.Success
                        : confidence == "mittel" || confidence == "niedrig" ? Theme.Warning : Theme.Text;
                }
            }
        }

        private void UpdateNet()
        {
            // Net is gross minus the entered VAT when both parse, for example 119,00 - 19,00 gives
            // 100,00.
            decimal? gr = Amounts.Parse(fGross.Text), va = Amounts.Parse(fVat.Text);
            if (gr.HasValue && va.HasValue) { fNet.Text = Fmt.Money(gr.Value - va.Value); return; }
            // With no VAT amount entered, net is derived from a single rate; several rates or an
            // invalid rate text leave net blank.
            if (gr.HasValue && String.IsNullOrWhiteSpace(fVat.Text))
            {
                List<decimal> rates; string err;
                if (Editor.ParseRates(fRates.Text, out rates, out err) && rates.Count == 1)
                { fNet.Text = Fmt.Money(gr.Value - Math.Round(gr.Value * rates[0] / (100m + rates[0]), 2, MidpointRounding.AwayFromZero)); return; }
                fNet.Text = ""; return;
            }
            // Net is blank when gross does not parse, or when VAT text is present but does not
            // parse.
            fNet.Text = "";
        }

        private void LoadPreview(Beleg b)
        {
            Image img = null;
            try
            {
                // The original file is preferred; the filed copy under the root is used only for
                // records marked as filed.
                string path = File.Exists(b.SourcePath) ? b.SourcePath : b.Status == BelegStatus.Abgelegt ? Path.Combine(root, b.StoredRel) : null;
                if (path == null || !File.Exists(path))
                {
                    lblFile.Text += "\r\n(Datei nicht mehr vorhanden: keine Vorschau)";
                    return;
                }
                byte[] data;
                if (Files.IsPdf(path))
                    data = WinOcr.PdfPreview(path, 1100u);
                else
                {
                    // The share flags let the file be read while another program has it open for
                    // writing or deletion.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var ms = new MemoryStream();
                        fs.CopyTo(ms);
                        data = ms.ToArray();
                    }
                }
                // A PDF that cannot be rendered yields null and simply shows no preview.
                if (data == null) return;
                using (Image src = Image.FromStream(new MemoryStream(data)))
                {
                    // Only downscaling happens, so the longer side is at most 1100: 3000x2000
                    // gives a scale of 0.367 and 1100x733, while 800x600 stays unchanged.
                    double scale = Math.Min(1d, 1100d / Math.Max(src.Width, src.Height));
                    // The bitmap copy is independent of the decoded source image, which is
                    // disposed right away.
                    img = new Bitmap(src, new Size(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale))));
                }
                pic.Image = img;
            }
            catch
            {
                // Any read or decode failure leaves the preview empty, and a bitmap that was
                // already created is disposed.
                if (img != null) img.Dispose();
            }
        }

        private EditInput ReadFields()
        {
            // Raw field texts are handed over unparsed; Editor.Apply validates and converts them.
            return new EditInput { Date = fDate.Text, Gross = fGross.Text, Rates = fRates.Text,
                VatAmount = fVat.Text, Merchant = fMerchant.Text, InvoiceNo = fInvoice.Text,
                Category = fCategory.Text, Note = fNote.Text, Currency = fCurrency.Text };
        }

        /// <summary>
        /// Used when the form closes; the result is ignored, and a rejected edit only shows a
        /// warning.
        /// </summary>
        private void SaveCurrentIfDirty() { if (current != null && dirty) ApplyCurrent(false); }

        private bool ApplyCurrent(bool refresh)
        {
            // Returns true when nothing is being edited, so callers can go on.
            if (current == null) return true;
            // The snapshot is used both to undo a rejected edit and to compute the change list for
            // the correction log.
            Beleg before = current.CloneValues();
            string err;
            if (!Editor.Apply(current, ReadFields(), DateTime.Now, out err))
            {
                // The snapshot's values are copied back for the fields Restore covers before the
                // error is shown, and false stops the caller's action.
                Restore(current, before);
                Warn(err);
                return false;
            }
            var changes = Editor.Diff(before, current);
            // A successful apply marks a new record as checked even when no value changed.
            if (current.Status == BelegStatus.Neu) current.Status = BelegStatus.Geprueft;
            // A failure to write the correction log is only logged; the edit itself is still kept.
            try { Editor.AppendLog(root, current, changes, DateTime.Now); }
            catch (Exception ex) { Log("Korrekturprotokoll konnte nicht geschrieben werden: " + ex.Message); }
            // A filed record whose values changed is passed to Archive.Rename with the current
            // scheme, and its message is logged.
            if (current.Status == BelegStatus.Abgelegt && changes.Count > 0)
            {
                StoreResult r = Archive.Rename(current, root, cfg.Scheme);
                Log(r.Message);
            }
            dirty = false;
            if (changes.Count > 0)
                Log("Beleg " + current.No.ToString("00000") + ": " + String.Join(", ", changes.Select(c => c.Field)) + " geändert (protokolliert).");
            SaveRegister();
            // From the button, the record is selected again and its fields reloaded with the
            // stored values; from a selection change, only the list is rebuilt so the newly chosen
            // record is not overwritten.
            if (refresh) { RefreshList(current.Id); ShowBelegKeepFields(); }
            else RefreshList();
            UpdateButtons();
            return true;
        }

        /// <summary>
        /// Reloads the fields of the current record from the record itself, so they show the values
        /// as Editor stored them.
        /// </summary>
        private void ShowBelegKeepFields()
        {
            var cur = current;
            if (cur != null) ShowBeleg(cur);
        }

        private static void Restore(Beleg target, Beleg src)
        {
            target.Date = src.Date; target.Gross = src.Gross; target.Vat = src.Vat;
            target.Merchant = src.Merchant; target.InvoiceNo = src.InvoiceNo; target.Category = src.Category;
            target.Note = src.Note; target.Currency = src.Currency;
        }

        // ------------------------------------------------------------------ Dateien einlesen

        private void OnDragEnter(object s, DragEventArgs e)
        {
            // Only file drops are accepted, and only while no import or verification is running.
            bool ok = !busy && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            SetDropHover(ok);
        }
        private void OnDragLeave(object s, EventArgs e) { SetDropHover(false); }

        private void OnDragDrop(object s, DragEventArgs e)
        {
            SetDropHover(false);
            // Busy is checked again because a run may have started since DragEnter.
            if (busy) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) StartImport(paths);
        }

        private void AddFiles()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Belege wählen";
                dlg.Multiselect = true;
                dlg.Filter = "Belege (Bilder, PDF)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif;*.pdf|Alle Dateien|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK) StartImport(dlg.FileNames);
            }
        }

        private void AddFolder()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Ordner mit Belegen wählen (Bilder und PDF).";
                // The folder is handed over as a single path; Files.Collect expands it, recursing
                // into subfolders when the checkbox is set.
                if (dlg.ShowDialog(this) == DialogResult.OK) StartImport(new[] { dlg.SelectedPath });
            }
        }

        private void SetBusy(bool b)
        {
            busy = b;
            btnCancel.Visible = b;
            // Busy mode starts with a marquee bar; StartImport switches to counted blocks right
            // after calling this.
            progress.Style = b ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            UpdateButtons();
        }

        private async void StartImport(string[] paths)
        {
            // The order of checks matters: pending edits are applied first, then the root is
            // created; either one failing ends the import before any file is collected.
            if (busy) return;
            if (!ApplyIfDirtySafe()) return;
            if (!EnsureRoot()) return;
            var problems = new List<string>();
            // Files.Collect gathers at most 5000 supported files and reports each skipped entry in
            // problems, which are logged one by one.
            List<string> files = Files.Collect(paths, chkRecurse.Checked, root, problems, 5000);
            foreach (string p in problems) Log("Übersprungen: " + p);
            if (files.Count == 0)
            {
                Inform("Es wurden keine unterstützten Dateien gefunden.\n\nUnterstützt: JPG, PNG, BMP, TIF, GIF und PDF.");
                return;
            }
            // Batches of more than 200 files need confirmation first.
            if (files.Count > 200 && !Ask(files.Count + " Dateien einlesen? Die Texterkennung braucht je Beleg einige Sekunden."))
                return;

            cts = new CancellationTokenSource();
            var token = cts.Token;
            SetBusy(true);
            int done = 0, added = 0, dups = 0, fails = 0;
            // The counted bar replaces the marquee set by SetBusy; its maximum is the number of
            // files.
            progress.Style = ProgressBarStyle.Blocks;
            progress.Minimum = 0;
            progress.Maximum = files.Count;
            progress.Value = 0;
            string lastId = null;
            try
            {
                foreach (string f in files)
                {
                    // Cancellation is checked between files; Importer also gets a callback on the
                    // same token so it can stop a file in progress.
                    if (token.IsCancellationRequested) break;
                    lblStatus.Text = (done + 1) + " / " + files.Count + " verarbeitet — " + Path.GetFileName(f);
                    string file = f;
                    // Recognition runs on a pool thread while the UI thread awaits it, so the
                    // window stays responsive; the register is changed only back on the UI thread
                    // below.
                    ImportOutcome res = await Task.Run(() => Importer.Import(file, reg, ocr, DateTime.Now, () => token.IsCancellationRequested));
                    done++;
                    progress.Value = Math.Min(done, progress.Maximum);
                    if (res.Failed)
                    {
                        fails++;
                        Log("Fehler: " + res.Message);
                    }
                    else if (res.Existing != null)
                    {
                        dups++;
                        Log(res.Message);
                    }
                    else
                    {
                        Beleg existing;
                        // Even when Importer found no existing record, TryAdd can reject the new
                        // one as a duplicate and name the record already holding it.
                        if (!reg.TryAdd(res.Beleg, out existing))
                        {
                            dups++;
                            Log(Path.GetFileName(f) + ": schon erfasst als Beleg " + existing.No.ToString("00000"));
                        }
                        else
                        {
                            added++;
                            lastId = res.Beleg.Id;
                            Log("Erfasst: " + res.Beleg.SourceName +
                                (res.Beleg.OcrState == "Ok" ? "" : "  (" + (res.Beleg.Hints.Count > 0 ? res.Beleg.Hints[0] : "ohne Texterkennung") + ")"));
                            // After every fifth new record the register is saved and the list
                            // rebuilt, so long imports are persisted and visible as they go.
                            if (added % 5 == 0) { SaveRegister(); RefreshList(null); }
                        }
                    }
                }
            }
            finally
            {
                // The register is saved and busy cleared even if an exception leaves the loop.
                SaveRegister();
                SetBusy(false);
                progress.Style = ProgressBarStyle.Blocks;
                progress.Value = 0;
            }
            // The last added record is selected; if none was added, the previous selection is
            // kept.
            RefreshList(lastId);
            lblStatus.Text = added.ToString() + " Beleg(e) erfasst, " + dups.ToString() + " schon vorhanden, "
                             + fails.ToString() + " Fehler"
                             + (token.IsCancellationRequested ? " (abgebrochen)" : "")
                             + ". Bitte Werte prüfen und dann ablegen.";
            Log(lblStatus.Text);
            // Focus moves to the gross field so the first value to check can be typed in directly.
            if (lastId != null && fGross.Enabled) fGross.Focus();
            // Without text recognition the records were created without values, which the user is
            // told once after the batch.
            if (!ocr.Available && added > 0)
                Inform("Die Texterkennung ist nicht verfügbar, die Belege wurden ohne erkannte Werte erfasst.\n\n" + ocr.Status);
        }

        private bool ApplyIfDirtySafe()
        {
            // Returns true when nothing is pending; false means the edits were rejected and the
            // calling action must stop.
            if (current == null || !dirty) return true;
            return ApplyCurrent(false);
        }

        private bool EnsureRoot()
        {
            // Creating an existing directory does nothing, so this also works as an existence
            // check.
            try { Directory.CreateDirectory(root); return true; }
            catch (Exception ex)
            {
                Warn("Der Ablageordner kann nicht angelegt werden:\n" + root + "\n\n" + ex.Message +
                             "\n\nWählen Sie über 'Ablageordner ändern ...' einen anderen Ordner.");
                return false;
            }
        }

        // ------------------------------------------------------------------ Liste

        private void RemoveSelected()
        {
            // Filed records in the selection are skipped; removal only takes entries out of the
            // register, not files.
            var sel = Selected().Where(b => b.Status != BelegStatus.Abgelegt).ToList();
            if (sel.Count == 0) return;
            if (!Ask(sel.Count + " Eintrag/Einträge aus der Liste entfernen?\n\nDie Dateien selbst werden nicht gelöscht."))
                return;
            // current and dirty are cleared first, so removing the edited record cannot send its
            // pending edits anywhere.
            current = null;
            dirty = false;
            foreach (Beleg b in sel) reg.Items.Remove(b);
            SaveRegister();
            ShowBeleg(null);
            RefreshList(null);
        }

        private void StoreSelected()
        {
            if (!ApplyIfDirtySafe()) return;
            // Only unfiled records in the selection are passed on.
            DoStore(Selected().Where(b => b.Status != BelegStatus.Abgelegt).ToList());
        }

        private void StoreAll()
        {
            if (!ApplyIfDirtySafe()) return;
            var items = reg.Items.Where(b => b.Status != BelegStatus.Abgelegt).ToList();
            if (items.Count == 0) return;
            // Confirmation is asked only when some of the open records were never checked, and the
            // message states how many.
            if (items.Any(b => b.Status == BelegStatus.Neu) &&
                !Ask("Von den " + items.Count + " offenen Belegen sind " +
                     items.Count(b => b.Status == BelegStatus.Neu) +
                     " noch nicht von Ihnen geprüft. Die erkannten Werte sind nur Vorschläge.\n\nTrotzdem alle ablegen?")) return;
            DoStore(items);
        }

        private void DoStore(List<Beleg> items)
        {
            // An empty list or a root that cannot be created ends the call without any message
            // about filing.
            if (items.Count == 0 || !EnsureRoot()) return;
            int bad = items.Count(b => b.Incomplete);
            // Incomplete records need an explicit confirmation, since their file names get
            // placeholders.
            if (bad > 0 && !Ask(bad + " Beleg(e) sind unvollständig (Datum, Betrag oder Händler fehlt). Im Dateinamen stehen dann Platzhalter wie 'kein-Datum'.\n\nTrotzdem ablegen?"))
                return;
            int ok = 0, fail = 0;
            NameScheme scheme = cfg.Scheme;
            foreach (Beleg b in items)
            {
                // The filing time is passed in UTC.
                StoreResult r = Archive.Store(b, root, scheme, reg, DateTime.UtcNow);
                if (r.Ok)
                {
                    ok++;
                    Log("Beleg " + b.No.ToString("00000") + ": " + r.Message);
                }
                else
                {
                    fail++;
                    Log("Beleg " + b.No.ToString("00000") + " NICHT abgelegt: " + r.Message);
                }
                // The register is saved after each record, so each filed record is persisted as
                // soon as it is stored.
                SaveRegister();
            }
            RefreshList(null);
            var cur = Selected();
            // The fields are reloaded because filing changes the status and storage path shown in
            // lblFile.
            ShowBeleg(cur.Count == 1 ? cur[0] : null);
            lblStatus.Text = ok + " Kopie(n) abgelegt" + (fail > 0 ? ", " + fail + " nicht abgelegt (siehe Protokoll)" : "") + ".";
            if (fail > 0) Warn(fail + " Beleg(e) konnten nicht abgelegt werden. Die Gründe stehen im Protokoll unten.");
        }

        private void ShowOcrText()
        {
            if (current == null) return;
            using (var d = new TextDialog("Erkannter Text: " + current.SourceName, current.OcrText))
                d.ShowDialog(this);
        }

        private async void VerifyArchive()
        {
            if (busy) return;
            SetBusy(true);
            lblStatus.Text = "Prüfe die Ablage ...";
            Archive.VerifyResult res;
            // Verification runs on a pool thread; finally clears busy even when Verify throws.
            try { res = await Task.Run(() => Archive.Verify(root, reg, null)); }
            finally { SetBusy(false); }
            lblStatus.Text = res.Summary();
            Log(res.Summary());
            foreach (string p in res.Problems) Log("  " + p);
            // The dialog lists every problem with a restore hint, or confirms that all checksums
            // match.
            string msg = res.Summary() + (res.Problems.Count > 0
                ? "\r\n\r\n" + String.Join("\r\n", res.Problems) +
                  "\r\n\r\nGeänderte oder fehlende Dateien stellen Sie aus Ihrer Datensicherung oder vom Original wieder her."
                : "\r\n\r\nAlle abgelegten Dateien stimmen mit ihrer Prüfsumme überein. Das ist keine GoBD-Bescheinigung (siehe 'Hinweis zu GoBD').");
            using (var d = new TextDialog("Ablage prüfen", msg)) d.ShowDialog(this);
        }

        private void EditScheme()
        {
            using (var d = new SchemeDialog(cfg.FileTemplate, cfg.FolderTemplate))
            {
                // A missing FileTemplate counts as a cancel, so the config stays unchanged.
                if (d.ShowDialog(this) != DialogResult.OK || d.FileTemplate == null) return;
                cfg.FileTemplate = d.FileTemplate;
                cfg.FolderTemplate = d.FolderTemplate;
                // The root is saved with the templates, so the settings file holds the current
                // folder too.
                try { cfg.Root = root; cfg.Save(cfgPath); }
                catch (Exception ex) { Log("Einstellungen konnten nicht gespeichert werden: " + ex.Message); }
                Log("Namensschema geändert. Es gilt für künftig abgelegte Belege.");
            }
        }

        private void ExportCsv()
        {
            if (!ApplyIfDirtySafe()) return;
            CsvOptions opt;
            using (var d = new CsvDialog(reg.Items.Count))
            {
                if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;
                opt = d.Result;
            }
            // The selection is checked before the save dialog, so no empty file is offered for
            // writing.
            if (Csv.Select(reg.Items, opt).Count == 0) { Inform("Mit diesen Einstellungen ist kein Beleg ausgewählt."); return; }
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "CSV-Datei speichern";
                dlg.Filter = "CSV-Datei (Semikolon)|*.csv";
                // The suggested name is "Belege_" plus today's date in yyyy-MM-dd form; the dialog
                // starts in the root when it exists, otherwise in the user's documents folder.
                dlg.FileName = "Belege_" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
                dlg.OverwritePrompt = true;
                dlg.InitialDirectory = Directory.Exists(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    int count = Csv.Write(dlg.FileName, reg.Items, opt);
                    Log(count + " Beleg(e) nach " + dlg.FileName + " exportiert.");
                    lblStatus.Text = count + " Beleg(e) exportiert.";
                    // The note is logged only when unfiled records exist and the options include
                    // them.
                    if (reg.Items.Any(b => b.Status != BelegStatus.Abgelegt) && opt.IncludeUnstored)
                        Log("Hinweis: Der Export enthält auch noch nicht abgelegte Belege (Status 'nicht abgelegt').");
                    if (Ask(count + " Beleg(e) exportiert.\n\nOrdner mit der Datei öffnen?"))
                        Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
                }
                catch (IOException ex) { Warn("Die Datei konnte nicht geschrieben werden. Ist sie noch in Excel geöffnet?\n\n" + ex.Message); }
                catch (UnauthorizedAccessException ex) { Warn("Kein Zugriff auf diesen Speicherort:\n" + ex.Message + "\n\nWählen Sie einen anderen Ordner."); }
            }
        }

        private void ChangeRoot()
        {
            // Pending edits are applied to the old register before it is left behind.
            if (!ApplyIfDirtySafe()) return;
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Ablageordner wählen. Dort entstehen die Kopien, die Belegliste und das Korrekturprotokoll.";
                dlg.SelectedPath = Directory.Exists(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Choosing the same folder, compared after Files.Norm, changes nothing.
                if (Files.Norm(dlg.SelectedPath) == Files.Norm(root)) return;
                // The old register is saved before root changes, because reg.Save writes to the
                // path set when it was loaded.
                SaveRegister();
                root = dlg.SelectedPath;
                cfg.Root = root;
                // A failing config save is ignored here; the closing handler saves the root again.
                try { cfg.Save(cfgPath); } catch { }
                LoadRegister();
                ShowBeleg(null);
                RefreshList(null);
                Log("Ablageordner: " + root);
            }
        }

        private void OpenRoot()
        {
            try
            {
                // A missing root is reported instead of created; imports create it later.
                if (!Directory.Exists(root)) { Inform("Der Ablageordner existiert noch nicht. Er wird angelegt, sobald Sie Belege einlesen."); return; }
                Process.Start("explorer.exe", "\"" + root + "\"");
            }
            catch (Exception ex) { Warn(ex.Message); }
        }
    }
}
