/*
 * Runs the main window of the receipt tool. It builds the whole UI in code, opens the register of
 * the chosen archive folder under a cross-process lock, and keeps one Register, the selected Beleg
 * and a few flags (busy, dirty, loading) that every handler checks. Imports and archive checks run
 * on worker tasks and return to the UI thread between steps. Edits go through Editor into the
 * selected Beleg and a correction log, and copies go through Archive. Before anything that changes
 * the selection, the folder, the archive or an export, pending field edits are applied through
 * ApplyIfDirtySafe, and a refused apply stops that action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorviRia
{
    /// <summary>
    /// Apart from Log, every member expects to run on the UI thread. Only Importer.Import and
    /// Archive.Verify are handed to worker tasks.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor. It is saved on close, after a scheme change and after a
        /// root change, and it carries the recurse flag, the templates and the naming scheme.
        /// </summary>
        private readonly Config cfg;
        private readonly string cfgPath = Config.DefaultPath;
        /// <summary>
        /// A placeholder until the Load handler calls LoadRegister. That method, and every later
        /// root change, replaces this instance with the register read from the current root.
        /// </summary>
        private Register reg = new Register();
        /// <summary>
        /// Comes from the config, or the default folder when the config value is blank. Only
        /// ChangeRoot reassigns it, and every path to the register, the log and the stored copies
        /// is built under it.
        /// </summary>
        private string root;
        private readonly WinOcr ocr = new WinOcr();
        /// <summary>
        /// A new source is created for each import run. It is cancelled by the cancel button and
        /// when the window closes.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Set only through SetBusy while an import or a verification runs. It blocks drops, new
        /// imports and most buttons.
        /// </summary>
        private bool busy;
        /// <summary>
        /// The single Beleg shown in the fields, or null when none or several are selected.
        /// ApplyCurrent edits this object in place.
        /// </summary>
        private Beleg current;
        /// <summary>
        /// True while ShowBeleg fills the text boxes, so their TextChanged handlers neither set
        /// dirty nor clear the VAT field.
        /// </summary>
        private bool loading;
        /// <summary>
        /// True once a field has been typed into since the last ShowBeleg or apply. Many actions
        /// first try to apply these edits and stop if that fails.
        /// </summary>
        private bool dirty;
        private bool dropHover;
        /// <summary>
        /// Set while OnSelection puts the selection back on the current receipt. Changing Selected
        /// raises SelectedIndexChanged again, and this flag makes that nested call return at once.
        /// </summary>
        private bool suppressSel;
        // Cross-process lock held while working against the current root, so
        // a second window or the command-line verb cannot overwrite this
        // session's edits. Taken in LoadRegister, released when the form closes.
        private RegisterLock.Handle regLock = new RegisterLock.Handle(null);

        readonly Label hdrTitle = new Label();
        readonly Label hdrSub = new Label();
        readonly Panel statusBanner = new Panel();
        readonly Label lblStatus = new Label();
        /// <summary>
        /// Read by the banner's Paint handler, so SetStatus must store it before it invalidates the
        /// banner.
        /// </summary>
        Color statusAccent = Theme.Muted;
        /// <summary>
        /// Numbers of receipts whose file was copied into the archive although the register could
        /// not be saved afterwards. A successful SaveRegister or LoadRegister empties the set, and
        /// while a number is in it the list shows that row in red as copied but not saved.
        /// </summary>
        readonly HashSet<int> pendingRegisterCopies = new HashSet<int>();

        readonly TextBox txtRoot = new TextBox();
        readonly Label lblOcr = new Label();
        readonly Label lblRootWarn = new Label();
        readonly ListView list = new ListView();
        readonly PictureBox pic = new PictureBox();
        readonly TextBox fDate = new TextBox();
        readonly TextBox fMerchant = new TextBox();
        readonly TextBox fGross = new TextBox();
        readonly TextBox fRates = new TextBox();
        readonly TextBox fVat = new TextBox();
        readonly TextBox fNet = new TextBox();
        readonly TextBox fInvoice = new TextBox();
        readonly TextBox fCategory = new TextBox();
        readonly TextBox fCurrency = new TextBox();
        readonly TextBox fNote = new TextBox();
        readonly ListView vatParts = new ListView();
        readonly Label lblHints = new Label();
        readonly Label lblFile = new Label();
        readonly Label lblRootFooter = new Label();
        readonly Label footer = new Label();
        readonly Button btnApply = new Button();
        readonly Button btnStore = new IconButton(ActionGlyph.Copy);
        readonly Button btnText = new Button();
        readonly Button btnAdd = new IconButton(ActionGlyph.Folder);
        readonly Button btnFolder = new Button();
        readonly Button btnRemove = new Button();
        readonly Button btnStoreAll = new Button();
        readonly Button btnVerify = new IconButton(ActionGlyph.Search);
        readonly Button btnScheme = new Button();
        readonly Button btnCsv = new Button();
        readonly Button btnHelp = new Button();
        readonly Button btnGobd = new Button();
        readonly Button btnRoot = new Button();
        readonly Button btnOpenRoot = new Button();
        readonly Button btnCancel = new Button();
        readonly CheckBox chkRecurse = new CheckBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly TextBox log = new TextBox();
        readonly Panel rightPanel = new Panel();
        readonly Label emptyHint = new Label();
        readonly SplitContainer split = new SplitContainer();

        public MainForm()
        {
            // The config must be loaded before BuildUi, because BuildUi reads cfg.Recurse and
            // shows root in the footer.
            cfg = Config.Load(cfgPath);
            root = string.IsNullOrWhiteSpace(cfg.Root) ? Config.DefaultRoot : cfg.Root;

            Text = "LorviRia " + Info.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.Font;
            // The height is capped at both 1000 and the primary screen's working area, so the
            // window opens fully visible on small screens.
            Size = new Size(1180, Math.Min(1000, Screen.PrimaryScreen.WorkingArea.Height));
            MinimumSize = new Size(980, 700);
            // Am Primärbildschirm auch bei großer Skalierung nicht beschneiden; sonst
            // übernimmt der Scroll.
            AutoScroll = true;
            AutoScrollMinSize = new Size(940, 760);
            StartPosition = FormStartPosition.CenterScreen;

            // If no icon can be read from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            AllowDrop = true;

            // BuildUi creates all the controls, so the theme calls that follow must come after it
            // to find them.
            BuildUi();
            Theme.Apply(this);
            Theme.Outline(btnStoreAll);
            Theme.Primary(btnAdd);
            Theme.AccentOutline(btnStore);
            Theme.AccentOutline(btnCsv);
            foreach (Button b in new[] { btnRoot, btnOpenRoot, btnFolder, btnRemove, btnHelp, btnGobd, btnVerify, btnScheme, btnApply, btnText })
                Theme.Outline(b);
            Theme.DangerOutline(btnCancel);
            Theme.DarkReadonly(log);
            Theme.DarkReadonly(txtRoot);
            Theme.DarkReadonly(fNet);
            Theme.DarkScrollbars(log);
            Theme.DarkScrollbars(rightPanel);
            pic.BackColor = Theme.Surface;
            lblRootFooter.ForeColor = Theme.Muted;
            lblHints.ForeColor = Theme.Warning;
            lblRootWarn.ForeColor = Theme.Danger;
            // A red OCR label signals that recognition is unavailable. Imports still work, but
            // they yield no values.
            lblOcr.ForeColor = ocr.Available ? Theme.Text : Theme.Danger;
            hdrTitle.ForeColor = Theme.Text;
            hdrTitle.BackColor = Color.Transparent;
            hdrSub.ForeColor = Theme.Muted;
            hdrSub.BackColor = Color.Transparent;
            footer.ForeColor = Theme.Muted;
            SetStatus("Bereit: Belege auf das Fenster ziehen oder „Dateien hinzufügen …“ wählen.", Theme.Muted);

            // Sizing the splitter waits until Load because the split's final width only exists
            // after layout. For example, at width 1100 the distance becomes max(380, min(720,
            // 560)) = 560, and at width 800 it becomes 420.
            Load += delegate
            {
                try
                {
                    // A split too narrow for both 380-pixel minimums makes these setters throw.
                    // The catch keeps the default layout instead of stopping the Load handler.
                    split.Panel1MinSize = 380;
                    split.Panel2MinSize = 380;
                    split.SplitterDistance = Math.Max(380, Math.Min(split.Width - 380, 560));
                }
                catch { }
                // The register, the list and the buttons are filled only here, once the window
                // handle and layout exist.
                LoadRegister();
                RefreshList();
                UpdateButtons();
            };
            // Closing runs in a fixed order: confirm a running import, apply the pending edits,
            // cancel the import, save the register, release the lock, then store the root in the
            // config.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // The default button is No, so pressing Enter keeps a running import alive.
                if (busy && MessageBox.Show(this,
                        "Das Einlesen läuft noch. Wirklich beenden? Bereits erfasste Belege bleiben in der Liste.",
                        "LorviRia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // ApplyCurrent has already shown why the input is invalid. The user then chooses
                // between losing those edits and staying open.
                if (current != null && dirty && !ApplyCurrent(false) &&
                    !Ask("Die geänderten Angaben sind ungültig und gehen verloren, wenn Sie jetzt beenden. Trotzdem beenden?"))
                {
                    e.Cancel = true;
                    return;
                }
                if (cts != null) cts.Cancel();
                try
                {
                    // The register is saved only if it is writable and either holds entries or
                    // already exists on disk. A fresh folder where nothing was imported therefore
                    // gets no empty register file.
                    if (reg != null && reg.CanSave && (reg.Items.Count > 0 || File.Exists(reg.Path))) reg.Save();
                }
                catch { }
                // The lock is released only after the save, so another window or command-line run
                // cannot take the register between the two steps.
                try { regLock.Dispose(); }
                catch { }
                try { cfg.Root = root; cfg.Save(cfgPath); }
                catch { }
            };
        }

        // ---------- UI ----------

        Button StyleButton(Button b, string text, string name = null)
        {
            // Styles a button and derives its accessible name. For example, "&Dateien hinzufügen
            // ..." becomes "Dateien hinzufügen", so screen readers announce neither the mnemonic
            // nor the ellipsis.
            b.Text = text;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.Padding = new Padding(6, 2, 6, 2);
            b.Margin = new Padding(3);
            b.AccessibleName = name ?? text.Replace("&", "").Replace(" ...", "");
            return b;
        }

        /// <summary>
        /// Adds one label/field row and an AutoSize row style (Percent 100 when multiline). The
        /// label keeps its base text in Tag so that SetConfidenceFrame can add or drop a check mark
        /// without stacking it.
        /// </summary>
        void AddRow(TableLayoutPanel t, string label, Control c, int row, bool multiline = false)
        {
            Label lbl = new Label
            {
                Text = label,
                Tag = label,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(3, 6, 3, 3),
            };
            c.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | (multiline ? AnchorStyles.Bottom : AnchorStyles.Top);
            c.Margin = new Padding(3);
            // Accessible names without the "&": WinForms does not strip mnemonics
            // from AccessibleName, so screen readers would otherwise announce "&".
            c.AccessibleName = label.Replace("&", "").TrimEnd(':');
            t.Controls.Add(lbl, 0, row);
            // Date, merchant and gross sit inside a panel with 2 px padding whose back colour
            // shows as a border. SetConfidenceFrame recolours that panel through field.Parent and
            // finds the row label from the panel's cell, so these three must keep this wrapper.
            if (c == fDate || c == fMerchant || c == fGross)
            {
                Panel frame = new Panel { Padding = new Padding(2), BackColor = Theme.Border, Height = 28, Dock = DockStyle.Fill };
                c.Dock = DockStyle.Fill;
                frame.Controls.Add(c);
                t.Controls.Add(frame, 1, row);
            }
            else t.Controls.Add(c, 1, row);
            t.RowStyles.Add(multiline ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        }

        /// <summary>
        /// Stores the accent for the banner painter. In high-contrast mode the text takes the
        /// system window-text colour instead, and Invalidate makes the card redraw with the new
        /// accent.
        /// </summary>
        void SetStatus(string text, Color accent)
        {
            statusAccent = accent;
            lblStatus.ForeColor = Theme.HighContrast ? SystemColors.WindowText : accent;
            lblStatus.Text = text;
            lblStatus.AccessibleDescription = text;
            statusBanner.BackColor = Theme.Surface;
            statusBanner.Invalidate();
        }

        void BuildUi()
        {
            // Kopfzeile mit Markenakzent
            Panel header = new Panel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(20, 8, 20, 4), BackColor = Color.Transparent };
            // Draws the accent dot left of the title and a separator line along the bottom edge,
            // 20 px in from each side.
            header.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                {
                    e.Graphics.FillEllipse(b, 20, 12, 14, 14);
                }
                using (Pen p = new Pen(Theme.Border))
                    e.Graphics.DrawLine(p, 20, header.Height - 1, header.Width - 20, header.Height - 1);
            };
            hdrTitle.Text = "LorviRia";
            BrandTypography.ApplyTitle(hdrTitle, Theme.Heading);
            hdrTitle.ForeColor = Theme.Text;
            hdrTitle.AutoSize = true;
            hdrTitle.Location = new Point(46, 4);
            hdrTitle.BackColor = Color.Transparent;
            hdrSub.Text = "Belege erkennen · Ablegen · CSV für den Steuerberater";
            hdrSub.Font = Theme.Subhead;
            hdrSub.ForeColor = Theme.Muted;
            hdrSub.AutoSize = true;
            hdrSub.Location = new Point(48, 40);
            hdrSub.BackColor = Color.Transparent;
            header.Controls.Add(hdrTitle);
            header.Controls.Add(hdrSub);

            statusBanner.Dock = DockStyle.Top;
            statusBanner.MinimumSize = new Size(0, 52);
            statusBanner.Padding = new Padding(20, 10, 16, 10);
            statusBanner.Margin = new Padding(20, 0, 20, 8);
            statusBanner.AutoSize = true;
            statusBanner.BackColor = Theme.Surface;
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.AutoSize = true;
            lblStatus.Font = Theme.Section;
            lblStatus.AccessibleName = "Status";
            statusBanner.AccessibleName = "Status der BelegBox";
            statusBanner.AccessibleRole = AccessibleRole.StatusBar;
            statusBanner.Controls.Add(lblStatus);
            // The status card is painted on every redraw from the current back colour and
            // statusAccent. The Resize handler below repaints it when its size changes.
            statusBanner.Paint += (s, e) => Theme.PaintStatusCard(statusBanner, e, statusBanner.BackColor, statusAccent);
            statusBanner.Resize += (s, e) => statusBanner.Invalidate();
            Panel statusHost = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20, 4, 20, 4), BackColor = Color.Transparent };
            statusHost.Controls.Add(statusBanner);

            // Four columns: label, stretching path box, and two buttons. The warning and OCR rows
            // below span the last three columns.
            TableLayoutPanel top = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 4,
                Padding = new Padding(20, 4, 20, 0),
                BackColor = Theme.Bg,
            };
            top.Paint += (s, e) => Theme.PaintGradientBackground(top, e);
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Label lblRootTitle = new Label { Text = "Ablageordner:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3), BackColor = Color.Transparent };
            txtRoot.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtRoot.AccessibleName = "Ablageordner";
            txtRoot.AccessibleDescription = "Nur Lesen. Über „Ablageordner ändern“ wechseln.";
            txtRoot.Margin = new Padding(3, 5, 3, 3);
            txtRoot.Height = 32;
            Theme.DarkReadonly(txtRoot);
            StyleButton(btnRoot, "Ablageordner ändern ...", null);
            StyleButton(btnOpenRoot, "Ablage öffnen", null);
            top.Controls.Add(lblRootTitle, 0, 0);
            top.Controls.Add(txtRoot, 1, 0);
            top.Controls.Add(btnRoot, 2, 0);
            top.Controls.Add(btnOpenRoot, 3, 0);

            lblRootWarn.AutoSize = true;
            lblRootWarn.ForeColor = Theme.Danger;
            lblRootWarn.BackColor = Theme.Surface2;
            lblRootWarn.MaximumSize = new Size(1100, 0);
            // The root warning is empty by default and filled by LoadRegister, so the row takes
            // space only when there is something to report.
            top.Controls.Add(lblRootWarn, 1, 1);
            top.SetColumnSpan(lblRootWarn, 3);

            lblOcr.AutoSize = true;
            lblOcr.MaximumSize = new Size(1100, 0);
            lblOcr.Margin = new Padding(3, 2, 3, 2);
            // The OCR status text is read once when the UI is built, and its colours depend on
            // ocr.Available.
            lblOcr.Text = "Texterkennung: " + ocr.Status;
            if (ocr.Available)
            {
                lblOcr.ForeColor = Theme.Text;
                lblOcr.BackColor = Color.Transparent;
            }
            else
            {
                lblOcr.ForeColor = Theme.Danger;
                lblOcr.BackColor = Theme.Surface2;
            }
            lblOcr.AccessibleName = "Status der Texterkennung";
            top.Controls.Add(lblOcr, 1, 2);
            top.SetColumnSpan(lblOcr, 3);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20, 4, 20, 4), WrapContents = true, BackColor = Theme.Bg };
            StyleButton(btnAdd, "&Dateien hinzufügen ...", null);
            StyleButton(btnFolder, "&Ordner einlesen ...", null);
            chkRecurse.Text = "Unterordner einbeziehen";
            chkRecurse.AutoSize = true;
            chkRecurse.Checked = cfg.Recurse;
            chkRecurse.Margin = new Padding(6, 8, 6, 3);
            chkRecurse.AccessibleName = "Unterordner einbeziehen";
            StyleButton(btnRemove, "Aus Liste entfernen", null);
            StyleButton(btnCancel, "Einlesen a&bbrechen", null);
            // Hidden until SetBusy(true) shows it for a running import or verification.
            btnCancel.Visible = false;
            StyleButton(btnHelp, "&Hilfe", null);
            StyleButton(btnGobd, "Hinweis zu GoBD", null);
            actions.Controls.AddRange(new Control[] { btnAdd, btnFolder, chkRecurse, btnRemove, btnCancel, btnHelp, btnGobd });

            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 1, Padding = new Padding(20, 0, 20, 8), BackColor = Theme.Bg };
            bottom.Paint += (s, e) => Theme.PaintGradientBackground(bottom, e);
            FlowLayoutPanel exportActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 8, 0, 4) };
            StyleButton(btnStoreAll, "Alle offenen &ablegen", null);
            StyleButton(btnVerify, "Ablage p&rüfen", null);
            StyleButton(btnScheme, "&Namensschema ...", null);
            StyleButton(btnCsv, "&CSV exportieren ...", null);
            exportActions.Controls.AddRange(new Control[] { btnStoreAll, btnVerify, btnScheme, btnCsv });

            progress.Dock = DockStyle.Fill;
            progress.Height = 14;
            progress.AccessibleName = "Fortschritt";
            progress.AccessibleDescription = "Kein Vorgang aktiv";

            // The log box holds only appended lines from Log and is styled read-only.
            GroupBox logBox = new GroupBox { Text = "Protokoll", Dock = DockStyle.Fill, Height = 84, Padding = new Padding(10, 18, 10, 8) };
            Panel logHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = Theme.Surface2 };
            logHost.Paint += (s, e) => {
                e.Graphics.Clear(Theme.Surface2);
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, logHost.ClientSize.Width - 1, logHost.ClientSize.Height - 1);
            };
            log.Multiline = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.Dock = DockStyle.Fill;
            log.AccessibleName = "Protokoll";
            log.AccessibleDescription = "Nur Lesen. Strg+C zum Kopieren.";
            Theme.DarkReadonly(log);
            logHost.Controls.Add(log);
            logBox.Controls.Add(logHost);

            lblRootFooter.AutoSize = true;
            lblRootFooter.ForeColor = Theme.Muted;
            lblRootFooter.BackColor = Color.Transparent;
            lblRootFooter.Text = "Ablageordner: " + root;
            footer.Text = "LorviRia  " + Info.Version + "  ·  Raldazo Ware  ·  lokal, ohne Konto";
            footer.AutoSize = true;
            footer.ForeColor = Theme.Muted;
            footer.Font = Theme.KpiLabel;
            footer.BackColor = Color.Transparent;

            bottom.Controls.Add(exportActions);
            bottom.Controls.Add(progress);
            bottom.Controls.Add(logBox);
            bottom.Controls.Add(footer);

            // The left panel holds the receipt list, and the right panel holds preview and fields.
            // Its minimum sizes are set in the Load handler.
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;

            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = true;
            list.HideSelection = false;
            list.AllowDrop = true;
            Theme.DarkList(list);
            list.AccessibleName = "Liste der Belege";
            // ResizeListColumns depends on these indices: 2 is the date, 4 the gross amount, and 6
            // the file name column that fills the remaining width.
            list.Columns.Add("Nr.", 55);
            list.Columns.Add("Status", 170);
            list.Columns.Add("Datum", 95);
            list.Columns.Add("Händler", 150);
            list.Columns.Add("Brutto", 100, HorizontalAlignment.Right);
            list.Columns.Add("MwSt", 70, HorizontalAlignment.Right);
            list.Columns.Add("Datei", 130);

            // This label covers the list while it is empty (RefreshList toggles Visible). Because
            // it sits on top, it needs its own drag handlers, or drops onto it would be lost.
            emptyHint.Text = "Belege hierher ziehen (PDF, JPG, PNG)" + Environment.NewLine +
                             "oder oben „Dateien hinzufügen …“ wählen";
            emptyHint.Dock = DockStyle.Fill;
            emptyHint.TextAlign = ContentAlignment.MiddleCenter;
            emptyHint.ForeColor = Theme.Muted;
            emptyHint.BackColor = Theme.Surface2;
            emptyHint.AllowDrop = true;
            emptyHint.AccessibleName = "Hinweis: Liste ist leer";
            emptyHint.DragEnter += OnDragEnter;
            emptyHint.DragDrop += OnDragDrop;
            emptyHint.DragLeave += OnDragLeave;
            split.Panel1.Controls.Add(emptyHint);
            split.Panel1.Controls.Add(list);
            emptyHint.BringToFront();

            // Rechte Seite: Vorschau + Felder zur Prüfung
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.AutoScroll = true;
            rightPanel.Padding = new Padding(4);
            pic.Dock = DockStyle.Top;
            pic.Height = 150;
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Theme.Surface;
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.AccessibleName = "Vorschau des Belegs";
            pic.AllowDrop = true;

            lblFile.Dock = DockStyle.Top;
            lblFile.AutoSize = true;
            lblFile.Padding = new Padding(2, 4, 2, 4);
            lblFile.MaximumSize = new Size(560, 0);

            TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 4, 0, 4) };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int r = 0;
            AddRow(form, "&Belegdatum (TT.MM.JJJJ):", fDate, r++, false);
            AddRow(form, "&Händler:", fMerchant, r++, false);
            AddRow(form, "B&rutto (Gesamtbetrag):", fGross, r++, false);
            AddRow(form, "MwSt-&Satz in % (z. B. 19 oder 7;19):", fRates, r++, false);
            AddRow(form, "MwSt-B&etrag:", fVat, r++, false);
            // Shows one read-only row per VAT rate with its recognised amount. The dialog never
            // edits it.
            vatParts.View = View.Details;
            vatParts.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            Theme.DarkList(vatParts);
            vatParts.Columns.Add("Satz", 100);
            vatParts.Columns.Add("Steuerbetrag", 150);
            vatParts.Height = 84;
            vatParts.Scrollable = false;
            vatParts.TabStop = false;
            // The amount column takes all width left after the rate column, but never less than
            // 100 px.
            vatParts.Resize += delegate { if (vatParts.Columns.Count == 2) vatParts.Columns[1].Width = Math.Max(100, vatParts.ClientSize.Width - vatParts.Columns[0].Width - 2); };
            vatParts.AccessibleName = "Mehrwertsteuer je Steuersatz";
            AddRow(form, "Steuersätze im Beleg:", vatParts, r++, false);
            // Net is derived only by UpdateNet and is not part of ReadFields, so the user cannot
            // type into it.
            fNet.ReadOnly = true;
            fNet.TabStop = false;
            AddRow(form, "Netto (berechnet):", fNet, r++, false);
            AddRow(form, "Rechnungs&nummer:", fInvoice, r++, false);
            AddRow(form, "&Kategorie:", fCategory, r++, false);
            AddRow(form, "&Währung:", fCurrency, r++, false);
            fNote.Multiline = true;
            fNote.Height = 40;
            fNote.ScrollBars = ScrollBars.Vertical;
            // The styles AddRow added are dropped, and r + 1 AutoSize styles replace them. At this
            // point r is 10 (rows 0 to 9), so the eleven styles also cover the note row 10 that
            // AddNoteRow adds without a style of its own.
            form.RowStyles.Clear();
            for (int i = 0; i < r + 1; i++) form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            AddNoteRow(form, "N&otiz:", fNote, r++);

            lblHints.Dock = DockStyle.Top;
            lblHints.AutoSize = true;
            lblHints.MaximumSize = new Size(560, 0);
            lblHints.Padding = new Padding(2, 6, 2, 6);
            lblHints.ForeColor = Theme.Warning;
            lblHints.BackColor = Theme.Surface2;
            lblHints.AccessibleName = "Hinweise zur Erkennung";

            FlowLayoutPanel formActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            StyleButton(btnApply, "Ü&bernehmen", null);
            StyleButton(btnStore, "Ablegen (&Kopie)", null);
            StyleButton(btnText, "Erkannten &Text anzeigen ...", null);
            formActions.Controls.AddRange(new Control[] { btnApply, btnStore, btnText });

            // Top-docked controls added later end up higher. The visual order from the top is
            // therefore preview, file label, buttons, fields, hints.
            rightPanel.Controls.Add(lblHints);
            rightPanel.Controls.Add(form);
            rightPanel.Controls.Add(formActions);
            rightPanel.Controls.Add(lblFile);
            rightPanel.Controls.Add(pic);
            split.Panel2.Controls.Add(rightPanel);

            // The Fill-docked split is added first, so the top and bottom strips added after it
            // are laid out first and the split takes what remains.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(actions);
            Controls.Add(top);
            Controls.Add(statusHost);
            Controls.Add(header);

            int order = 0;
            // Sets the tab order from the folder buttons through the list and fields to the export
            // buttons, whatever order the controls were added in.
            foreach (Control c in new Control[] { btnRoot, btnOpenRoot, btnAdd, btnFolder, chkRecurse, btnRemove, btnCancel, btnHelp, btnGobd, list, fDate, fMerchant, fGross, fRates, fVat, fNet, fInvoice, fCategory, fCurrency, fNote, btnApply, btnStore, btnText, btnStoreAll, btnVerify, btnScheme, btnCsv })
                c.TabIndex = order++;

            // Ereignisse
            btnRoot.Click += delegate { ChangeRoot(); };
            btnOpenRoot.Click += delegate { OpenRoot(); };
            btnAdd.AccessibleDescription = "Dateiauswahl öffnen. Tastenkürzel Strg+O.";
            btnAdd.Click += delegate { AddFiles(); };
            btnFolder.Click += delegate { AddFolder(); };
            btnRemove.Click += delegate { RemoveSelected(); };
            // Cancelling only sets the token. The import loop stops before its next file, and
            // Importer gets the same check as a callback.
            btnCancel.Click += delegate { if (cts != null) cts.Cancel(); SetStatus("Abbruch angefordert …", Theme.Warning); };
            // The checkbox changes only the in-memory config. It reaches disk the next time the
            // config is saved.
            chkRecurse.CheckedChanged += delegate { cfg.Recurse = chkRecurse.Checked; };
            btnHelp.Click += delegate { using (var d = new TextDialog("Hilfe", Texts.Usage)) d.ShowDialog(this); };
            btnGobd.Click += delegate
            {
                using (var d = new TextDialog("Hinweis zu GoBD",
                    "Hinweis zu GoBD, Steuer und Recht\n\n" +
                    "Die BelegBox ist kein GoBD-zertifiziertes Archiv und keine Rechts- oder Steuerberatung.\n\n" +
                    "Was sie tut: Sie legt Kopien Ihrer Belege nach einem Namensschema ab, führt eine Belegliste mit SHA-256-Prüfsumme, schreibt jede Korrektur an den erkannten Werten in ein Korrekturprotokoll und kann die Ablage auf Veränderung oder fehlende Dateien prüfen. Die Originale bleiben unverändert.\n\n" +
                    "Was sie nicht leistet:\n" +
                    "- Die Dateien im Ablageordner sind normale Dateien. Jemand mit Zugriff kann sie ändern oder löschen; die Prüfsumme macht das auffindbar, verhindert es aber nicht. Die Belegliste und das Korrekturprotokoll sind ebenfalls bearbeitbare Dateien.\n" +
                    "- Die GoBD (Grundsätze zur ordnungsmäßigen Führung und Aufbewahrung von Büchern, Aufzeichnungen und Unterlagen in elektronischer Form) verlangen unter anderem zeitgerechte, unveränderbare und nachvollziehbare Aufbewahrung, eine Verfahrensdokumentation und die Einhaltung der Aufbewahrungsfristen. Das stellt die BelegBox nicht sicher und bescheinigt es nicht.\n" +
                    "- Ob Sie Papierbelege nach dem Einscannen vernichten dürfen und ob Ihr Vorgehen den Anforderungen genügt, klären Sie mit Ihrem Steuerberater oder Ihrem Finanzamt.\n" +
                    "- Die automatisch erkannten Werte (Datum, Betrag, Händler, MwSt) können falsch sein. Prüfen Sie sie anhand des Belegs, bevor Sie sie in der Buchhaltung verwenden.\n" +
                    "- Keine Buchführung, keine Kontierung, keine Umsatzsteuer-Voranmeldung, keine Prüfung der Pflichtangaben einer Rechnung.\n\n" +
                    "Datenschutz: Belege enthalten personenbezogene und finanzielle Daten. Alles bleibt auf diesem PC im von Ihnen gewählten Ablageordner; die Ablage ist nicht verschlüsselt. Schützen Sie den Ordner und Ihre Sicherungen davon entsprechend."))
                    d.ShowDialog(this);
            };
            btnApply.Click += delegate { ApplyCurrent(true); };
            btnStore.Click += delegate { StoreSelected(); };
            btnStoreAll.Click += delegate { StoreAll(); };
            btnText.Click += delegate { ShowOcrText(); };
            btnVerify.Click += delegate { VerifyArchive(); };
            btnScheme.Click += delegate { EditScheme(); };
            btnCsv.Click += delegate { ExportCsv(); };
            list.SelectedIndexChanged += delegate { OnSelection(); };
            // fNet is left out because it is computed. Typing in any of these fields marks the
            // receipt dirty and updates net and buttons.
            foreach (TextBox t in new[] { fDate, fMerchant, fGross, fRates, fVat, fInvoice, fCategory, fCurrency, fNote })
                t.TextChanged += delegate(object s, EventArgs e)
                {
                    if (loading) return;
                    // Betrag oder Sätze geändert: ein alter MwSt-Wert passt dann oft nicht mehr
                    // und Übernehmen scheitert mit einer Meldung, die sich hier nicht erklären
                    // lässt. Der Steuerbetrag wird zurückgesetzt, die Berechnung übernimmt ihn.
                    if ((s == fGross || s == fRates) && fVat.Text.Length > 0) { loading = true; fVat.Text = ""; loading = false; }
                    dirty = true; UpdateNet(); UpdateButtons();
                };
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            DragLeave += OnDragLeave;
            list.DragEnter += OnDragEnter;
            list.DragDrop += OnDragDrop;
            list.DragLeave += OnDragLeave;
            pic.DragEnter += OnDragEnter;
            pic.DragDrop += OnDragDrop;
            pic.DragLeave += OnDragLeave;
            // Draws the dashed drop frame and, for an empty list, the drop hint. While a file drag
            // hovers, the frame turns solid and accent-coloured over a faint accent tint.
            list.Paint += ListPaint;
            list.Resize += delegate { ResizeListColumns(); list.Invalidate(); };

            // The tooltips state that recognition is local and that originals stay unchanged.
            ToolTip tip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200, ShowAlways = true };
            tip.SetToolTip(btnAdd, "Belegdateien (PDF, JPG, PNG und weitere Bilder) auswählen. Die Texterkennung läuft lokal auf diesem PC, nichts wird ins Internet gesendet.");
            tip.SetToolTip(btnFolder, "Einen Ordner mit Belegen einlesen (PDF, JPG, PNG). Optional auch Unterordner.");
            tip.SetToolTip(btnStoreAll, "Kopien aller noch nicht abgelegten Belege nach dem Namensschema in den Ablageordner schreiben. Die Originale bleiben unverändert.");
            tip.SetToolTip(btnVerify, "Abgelegte Kopien anhand der SHA-256-Prüfsumme prüfen, ob sie unverändert sind.");
            tip.SetToolTip(btnScheme, "Muster für Dateiname und Unterordner der abgelegten Kopien festlegen.");
            tip.SetToolTip(btnCsv, "Belegliste als CSV (Semikolon, UTF-8 mit BOM) für Excel, LibreOffice oder den Steuerberater exportieren.");
            tip.SetToolTip(btnApply, "Die geänderten Werte für den ausgewählten Beleg übernehmen und im Korrekturprotokoll festhalten.");
            tip.SetToolTip(btnStore, "Eine Kopie des ausgewählten Belegs nach dem Namensschema ablegen. Das Original wird nicht verändert.");
            tip.SetToolTip(btnText, "Den von der lokalen Texterkennung gelesenen Text anzeigen. Die Werte sind nur Vorschläge.");
            tip.SetToolTip(fDate, "Belegdatum im Format TT.MM.JJJJ. Änderung wird protokolliert.");
            tip.SetToolTip(fGross, "Bruttobetrag (Gesamtbetrag). Änderung wird protokolliert.");
            tip.SetToolTip(fMerchant, "Name des Händlers oder der Firma. Änderung wird protokolliert.");
            tip.SetToolTip(chkRecurse, "Beim Einlesen eines Ordners auch Dateien in Unterordnern aufnehmen.");
            ResizeListColumns();
        }

        // Mindestbreiten für Datum und Brutto; die letzte Spalte füllt den Rest der ListView.
        void ResizeListColumns()
        {
            // Resize can fire before all seven columns exist, and the fixed indices below would
            // then be out of range.
            if (list.Columns.Count < 7) return;
            if (list.Columns[2].Width < 95) list.Columns[2].Width = 95;    // Datum
            if (list.Columns[4].Width < 100) list.Columns[4].Width = 100;  // Brutto
            int fixedw = 0;
            for (int i = 0; i < list.Columns.Count - 1; i++) fixedw += list.Columns[i].Width;
            int last = list.ClientSize.Width - fixedw - SystemInformation.VerticalScrollBarWidth;
            list.Columns[6].Width = Math.Max(80, last);
        }

        void ListPaint(object s, PaintEventArgs e)
        {
            Rectangle r = list.ClientRectangle;
            if (r.Width < 8 || r.Height < 8) return;
            // The dashed frame is inset by 3 px so it stays inside the control's edge and the
            // accent border drawn on hover.
            r.Inflate(-3, -3);
            if (dropHover)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(20, Theme.Accent)))
                    e.Graphics.FillRectangle(b, list.ClientRectangle);
                ControlPaint.DrawBorder(e.Graphics, list.ClientRectangle, Theme.Accent, ButtonBorderStyle.Solid);
            }
            int w = dropHover ? 2 : 2;
            using (Pen p = new Pen(dropHover ? Theme.Accent : Theme.Border, w)
            {
                DashStyle = dropHover ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dash,
            })
                e.Graphics.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            // The list draws its own hint text when empty. emptyHint normally covers it, so this
            // shows only where the label does not.
            if (list.Items.Count == 0)
                TextRenderer.DrawText(e.Graphics, "Belege hierher ziehen (PDF, JPG, PNG)", list.Font, list.ClientRectangle,
                    dropHover ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Repaints only when the hover state actually changes, not on every drag event.
        /// </summary>
        void SetDropHover(bool v) { if (dropHover != v) { dropHover = v; list.Invalidate(); } }

        /// <summary>
        /// Adds the note row. Unlike AddRow it adds no row style and no border frame, relying on
        /// the styles set in BuildUi, and it uses a fixed accessible name.
        /// </summary>
        void AddNoteRow(TableLayoutPanel t, string label, Control c, int row)
        {
            Label lbl = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            c.Margin = new Padding(3);
            c.AccessibleName = "Notiz";
            t.Controls.Add(lbl, 0, row);
            t.Controls.Add(c, 1, row);
        }

        // ---------- Hilfsfunktionen ----------

        void Log(string s)
        {
            // Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke
            // and returns, so only the UI thread touches the text box.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), s); return; }
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + Environment.NewLine);
        }

        void Inform(string s) { MessageBox.Show(this, s, "LorviRia", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        void Warn(string s) { MessageBox.Show(this, s, "LorviRia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        /// <summary>
        /// The default button is No, so an accidental Enter never confirms a copy, a removal or a
        /// discard.
        /// </summary>
        bool Ask(string s) { return MessageBox.Show(this, s, "LorviRia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes; }

        static string StatusText(Beleg b)
        {
            // Any status other than Abgelegt or Geprueft shows as "Neu".
            return b.Status == BelegStatus.Abgelegt ? "Abgelegt" : b.Status == BelegStatus.Geprueft ? "Geprüft" : "Neu";
        }

        /// <summary>
        /// Builds the list's status column. A pending copy replaces the normal status, then
        /// suffixes are added: OcrState containing "Fehler" in any case adds an OCR note, and
        /// Incomplete adds "unvollständig", so a stored, incomplete receipt reads "Abgelegt /
        /// unvollständig".
        /// </summary>
        string ReceiptStatusText(Beleg b)
        {
            string text = pendingRegisterCopies.Contains(b.No) ? "Kopiert / nicht gespeichert" : StatusText(b);
            if ((b.OcrState ?? "").IndexOf("Fehler", StringComparison.OrdinalIgnoreCase) >= 0) text += " / OCR-Fehler";
            if (b.Incomplete) text += " / unvollständig";
            return text;
        }

        /// <summary>
        /// Switches the form to the register of the current root. It releases the old lock, tries
        /// to take the new one, loads the register, and marks it read-only if the lock is held
        /// elsewhere. It also drops current and the pending-copy numbers, so callers must follow it
        /// with ShowBeleg(null) and RefreshList.
        /// </summary>
        void LoadRegister()
        {
            txtRoot.Text = root;
            lblRootFooter.Text = "Ablageordner: " + root;
            lblRootWarn.Text = "";
            string w;
            // Captured before the lock and load steps, so the missing-folder warning reflects the
            // folder as it was found.
            bool dirExisted = Directory.Exists(root);
            // Release any lock of the previous root before claiming the new one.
            regLock.Dispose();
            regLock = RegisterLock.TryAcquire(Register.PathIn(root));
            reg = Register.Load(Register.PathIn(root), out w);
            // Ensures that later saves and the close-time File.Exists check use the register path
            // of this root.
            reg.Path = Register.PathIn(root);
            // A null handle means another process holds the lock. The register is still loaded for
            // viewing, but it is not writable.
            if (regLock == null)
            {
                // An empty handle replaces null so the next LoadRegister and the close handler can
                // dispose it without a null check.
                regLock = new RegisterLock.Handle(null);
                reg.ReadOnly = true;
                w = "Dieselbe Belegliste ist in einem anderen BelegBox-Fenster oder Kommandozeilenlauf geöffnet. " +
                    "Änderungen werden hier nicht gespeichert, damit nichts überschrieben wird. Nächster Schritt: das andere " +
                    "Fenster schließen und den Ablageordner neu wählen." + (w != null ? " " + w : "");
            }
            // A load or lock warning takes precedence. The missing-folder note appears only when
            // the user configured the folder, not for the default root.
            if (w != null) { lblRootWarn.Text = w; Log(w); }
            else if (!dirExisted && !string.IsNullOrWhiteSpace(cfg.Root))
                lblRootWarn.Text = "Der Ablageordner wurde nicht gefunden (Datenträger angeschlossen?). Es wird erst angelegt, wenn Sie Belege einlesen.";
            current = null;
            pendingRegisterCopies.Clear();
        }

        /// <summary>
        /// A successful save also clears the pending-copy numbers. DoStore passes false so its
        /// batch reports the failure itself instead of showing a dialog for each item.
        /// </summary>
        bool SaveRegister(bool showDialog = true)
        {
            try
            {
                reg.Save();
                pendingRegisterCopies.Clear();
                return true;
            }
            catch (Exception ex)
            {
                if (showDialog) Warn("Die Belegliste konnte nicht gespeichert werden: " + ex.Message +
                    "\n\nPrüfen Sie, ob der Ablageordner erreichbar und beschreibbar ist.");
                return false;
            }
        }

        /// <summary>
        /// Rebuilds every row from the register, ordered by number. The selection is kept through
        /// the receipt Ids stored in Tag, or moved to selectId when one is given, and the status
        /// banner counts open receipts.
        /// </summary>
        void RefreshList(string selectId = null)
        {
            HashSet<string> sel = new HashSet<string>(list.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag));
            if (selectId != null) { sel.Clear(); sel.Add(selectId); }
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Beleg b in reg.Items.OrderBy(x => x.No))
            {
                ListViewItem item = new ListViewItem(new[]
                {
                    b.No.ToString("00000"),
                    ReceiptStatusText(b),
                    b.Date.HasValue ? Fmt.DateDe(b.Date.Value) : "",
                    b.Merchant,
                    b.Gross.HasValue ? Fmt.MoneyShow(b.Gross.Value) : "",
                    b.VatTotal.HasValue ? Fmt.MoneyShow(b.VatTotal.Value) : (b.Vat.Count > 0 ? b.RatesText + " %" : ""),
                    b.SourceName,
                });
                item.Tag = b.Id;
                item.UseItemStyleForSubItems = true;
                // Colours take precedence in this order: unsaved copy (red), stored (green),
                // incomplete (warning), OCR error (red). In high-contrast mode all rows keep the
                // system colours.
                if (!Theme.HighContrast && pendingRegisterCopies.Contains(b.No))
                {
                    item.BackColor = Theme.Surface2;
                    item.ForeColor = Theme.Danger;
                }
                else if (!Theme.HighContrast && b.Status == BelegStatus.Abgelegt)
                {
                    item.BackColor = Theme.Surface2;
                    item.ForeColor = Theme.Success;
                }
                else if (!Theme.HighContrast && b.Incomplete)
                {
                    item.BackColor = Theme.Surface2;
                    item.ForeColor = Theme.Warning;
                }
                else if (!Theme.HighContrast && b.OcrState != null &&
                         b.OcrState.IndexOf("Fehler", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    item.BackColor = Theme.Surface2;
                    item.ForeColor = Theme.Danger;
                }
                item.Selected = sel.Contains(b.Id);
                list.Items.Add(item);
            }
            list.EndUpdate();
            emptyHint.Visible = list.Items.Count == 0;
            // Geprueft counts as still open. Only Abgelegt counts as stored for the status line
            // and its colour.
            int unstored = reg.Items.Count(b => b.Status != BelegStatus.Abgelegt);
            Color tone = unstored > 0 ? Theme.Warning : (reg.Items.Count > 0 ? Theme.Success : Theme.Muted);
            SetStatus(reg.Items.Count + " Beleg(e) in der Liste, davon " + unstored + " noch nicht abgelegt.", tone);
            UpdateButtons();
        }

        List<Beleg> Selected()
        {
            // Maps the selected rows back to register entries by Id and silently drops Ids the
            // register no longer has.
            return list.SelectedItems.Cast<ListViewItem>().Select(i => reg.ById((string)i.Tag)).Where(b => b != null).ToList();
        }

        // True if the register may be stored: after a failed load a save would
        // overwrite the very file this build could not read.
        bool CanWrite(bool announce = true)
        {
            if (reg == null || reg.CanSave) return true;
            if (announce) SetStatus("Schreibgeschützt: " + (reg.LoadError != null
                ? "Die Belegliste war nicht lesbar."
                : "Dieselbe Belegliste ist anderswo geöffnet.") + " Ablageordner erneut wählen (oder Programm neu starten), dann geht es weiter.", Theme.Danger);
            return false;
        }

        /// <summary>
        /// Button states depend on the selection count, busy, and whether any receipt is open or
        /// stored. The read-only block at the end runs last, so it always wins for the writing
        /// actions, while verify, text view and CSV stay usable.
        /// </summary>
        void UpdateButtons()
        {
            List<Beleg> sel = Selected();
            bool one = sel.Count == 1;
            btnApply.Enabled = one && dirty && !busy;
            // Store and remove are enabled if at least one selected receipt is unstored.
            // StoreSelected and RemoveSelected then skip the stored ones.
            btnStore.Enabled = sel.Any(b => b.Status != BelegStatus.Abgelegt) && !busy;
            // Short-circuit order matters: sel[0] is read only when exactly one receipt is
            // selected.
            btnText.Enabled = one && !string.IsNullOrEmpty(sel[0].OcrText);
            btnRemove.Enabled = sel.Any(b => b.Status != BelegStatus.Abgelegt) && !busy;
            btnStoreAll.Enabled = reg.Items.Any(b => b.Status != BelegStatus.Abgelegt) && !busy;
            btnVerify.Enabled = reg.Items.Any(b => b.Status == BelegStatus.Abgelegt) && !busy;
            btnCsv.Enabled = reg.Items.Count > 0 && !busy;
            btnAdd.Enabled = btnFolder.Enabled = !busy;
            btnRoot.Enabled = !busy;
            foreach (TextBox t in new[] { fDate, fMerchant, fGross, fRates, fVat, fInvoice, fCategory, fCurrency, fNote })
                t.Enabled = one;
            if (reg != null && !reg.CanSave)
            {
                btnApply.Enabled = btnStore.Enabled = btnStoreAll.Enabled = btnAdd.Enabled = btnFolder.Enabled = btnRemove.Enabled = false;
            }
        }

        /// <summary>
        /// Leaving a receipt first applies its edits. If they are invalid, the selection is forced
        /// back onto that receipt so the user can correct them instead of losing them.
        /// </summary>
        void OnSelection()
        {
            if (suppressSel) return;
            if (current != null && dirty && !ApplyCurrent(false))
            {
                suppressSel = true;
                foreach (ListViewItem i in list.Items) i.Selected = ((string)i.Tag == current.Id);
                suppressSel = false;
                return;
            }
            List<Beleg> sel = Selected();
            if (sel.Count == 1) ShowBeleg(sel[0]);
            else ShowBeleg(null);
            UpdateButtons();
        }

        /// <summary>
        /// Fills the right-hand pane from a receipt, or clears it for null. Inside the loading flag
        /// no text change counts as an edit, and dirty starts false. The old preview image is
        /// disposed before a new one is loaded.
        /// </summary>
        void ShowBeleg(Beleg b)
        {
            loading = true;
            current = b;
            dirty = false;
            if (pic.Image != null) { Image old = pic.Image; pic.Image = null; old.Dispose(); }
            if (b == null)
            {
                foreach (TextBox t in new[] { fDate, fMerchant, fGross, fRates, fVat, fNet, fInvoice, fCategory, fCurrency, fNote }) t.Text = "";
                lblHints.Text = "";
                lblHints.ForeColor = Theme.Text;
                lblHints.BackColor = Color.Transparent;
                vatParts.Items.Clear();
                SetConfidenceFrames(null);
                lblFile.Text = list.SelectedItems.Count > 1
                    ? list.SelectedItems.Count + " Belege ausgewählt."
                    : "Beleg in der Liste wählen oder Dateien auf das Fenster ziehen.";
                loading = false;
                return;
            }
            fDate.Text = b.Date.HasValue ? Fmt.DateDe(b.Date.Value) : "";
            fMerchant.Text = b.Merchant;
            fGross.Text = b.Gross.HasValue ? Fmt.Money(b.Gross.Value) : "";
            // Adds a space after each separator for display, so "7;19" shows as "7; 19".
            fRates.Text = b.RatesText.Replace(";", "; ");
            fVat.Text = b.VatTotal.HasValue ? Fmt.Money(b.VatTotal.Value) : "";
            vatParts.Items.Clear();
            foreach (VatPart vp in b.Vat.OrderBy(v => v.Rate))
                vatParts.Items.Add(new ListViewItem(new[] { Fmt.Rate(vp.Rate) + " %", vp.Amount.HasValue ? Fmt.MoneyShow(vp.Amount.Value) : "nicht erkannt" }));
            SetConfidenceFrames(b);
            fInvoice.Text = b.InvoiceNo;
            fCategory.Text = b.Category;
            fCurrency.Text = b.Currency;
            // CRLF is folded to LF first so it does not turn into a doubled break. Each LF then
            // becomes the platform newline that the multiline box needs.
            fNote.Text = (b.Note ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            lblFile.Text = "Beleg " + b.No.ToString("00000") + " (" + StatusText(b) + "): " + b.SourceName +
                           (b.Status == BelegStatus.Abgelegt ? "\r\nAblage: " + b.StoredRel : "");
            List<string> hints = new List<string>(b.Hints);
            // The confidence line is added only after successful recognition. Receipts with other
            // OCR states show only their stored hints.
            if (b.OcrState == "Ok")
            {
                hints.Add("Erkennungssicherheit: Datum " + (b.DateConfidence.Length > 0 ? b.DateConfidence : "-") +
                          ", Betrag " + (b.GrossConfidence.Length > 0 ? b.GrossConfidence : "-") +
                          ". Alle Werte sind Vorschläge: bitte mit dem Beleg vergleichen.");
            }
            lblHints.Text = string.Join(Environment.NewLine, hints.Select(h => "- " + h));
            if (hints.Count > 0) { lblHints.ForeColor = Theme.Warning; lblHints.BackColor = Theme.Surface2; }
            else { lblHints.ForeColor = Theme.Text; lblHints.BackColor = Color.Transparent; }
            // Cleared before UpdateNet and LoadPreview, which set text outside the edit fields and
            // do not depend on the flag.
            loading = false;
            UpdateNet();
            LoadPreview(b);
        }

        /// <summary>
        /// Frames date and gross by their recognition confidence. Merchant has no confidence value:
        /// after successful OCR it is always framed as "niedrig", otherwise only when the name is
        /// empty, and a filled, typed-in name stays neutral.
        /// </summary>
        void SetConfidenceFrames(Beleg b)
        {
            SetConfidenceFrame(fDate, b == null ? "" : b.DateConfidence);
            SetConfidenceFrame(fGross, b == null ? "" : b.GrossConfidence);
            SetConfidenceFrame(fMerchant, b == null ? "" : (b.OcrState == "Ok" ? "niedrig" : (b.Merchant.Length > 0 ? "" : "niedrig")));
        }

        /// <summary>
        /// Only the three wrapped fields have a frame panel, and each has a TableLayoutPanel as
        /// grandparent. "hoch" colours frame and label green and adds a check mark, "mittel" or
        /// "niedrig" colours them with the warning colour, and anything else resets them. The label
        /// text is rebuilt from its Tag every time.
        /// </summary>
        static void SetConfidenceFrame(TextBox field, string confidence)
        {
            if (field.Parent == null) return;
            field.Parent.BackColor = confidence == "hoch" ? Theme.Success
                : (confidence == "mittel" || confidence == "niedrig") ? Theme.Warning : Theme.Border;
            TableLayoutPanel p = field.Parent.Parent as TableLayoutPanel;
            if (p != null)
            {
                int row = p.GetPositionFromControl(field.Parent).Row;
                Label label = p.GetControlFromPosition(0, row) as Label;
                if (label != null)
                {
                    label.Text = (string)label.Tag + (confidence == "hoch" ? "  ✓" : "");
                    label.ForeColor = confidence == "hoch" ? Theme.Success
                        : (confidence == "mittel" || confidence == "niedrig") ? Theme.Warning : Theme.Text;
                }
            }
        }

        /// <summary>
        /// Net is gross minus the typed VAT when both parse, for example 119,00 - 19,00 = 100,00.
        /// With the VAT box blank and exactly one rate, VAT is taken out of gross and rounded half
        /// away from zero: 10,00 at 19 % gives 190/119 = 1.5966 → 1,60 VAT and 8,40 net. Two rates,
        /// or VAT text that does not parse, leave net empty.
        /// </summary>
        void UpdateNet()
        {
            decimal? gross = Amounts.Parse(fGross.Text);
            decimal? vat = Amounts.Parse(fVat.Text);
            if (gross.HasValue && vat.HasValue)
            {
                fNet.Text = Fmt.Money(gross.Value - vat.Value);
                return;
            }
            // Ohne Steuerbetrag aus Bruttobetrag und genau einem Satz berechnen (kaufmännisch gerundet).
            if (gross.HasValue && string.IsNullOrWhiteSpace(fVat.Text))
            {
                string reason;
                List<decimal> rates;
                if (Editor.ParseRates(fRates.Text, out rates, out reason) && rates.Count == 1)
                {
                    decimal n = rates[0];
                    decimal tax = Math.Round(gross.Value * n / (100m + n), 2, MidpointRounding.AwayFromZero);
                    fNet.Text = Fmt.Money(gross.Value - tax);
                    return;
                }
            }
            fNet.Text = "";
        }

        /// <summary>
        /// The preview uses the original file if it still exists. Otherwise, for stored receipts
        /// only, it uses the archived copy, whose relative path must resolve under root. A PDF is
        /// rendered to an image, while other files are decoded from bytes held in memory.
        /// </summary>
        void LoadPreview(Beleg b)
        {
            Image img = null;
            try
            {
                string path = null;
                if (File.Exists(b.SourcePath)) path = b.SourcePath;
                else if (b.Status == BelegStatus.Abgelegt)
                {
                    // StoredRel stammt aus der Belegliste (selbst beschreibbare Datei); nur sicher zusammenfügen.
                    try { path = Files.SafeCombineUnder(root, b.StoredRel); }
                    catch (ArgumentException) { lblFile.Text += "\r\n(Unsicherer Ablagepfad: keine Vorschau)"; return; }
                }
                if (path == null || !File.Exists(path)) { lblFile.Text += "\r\n(Datei nicht mehr vorhanden: keine Vorschau)"; return; }
                byte[] data;
                if (Files.IsPdf(path))
                {
                    data = WinOcr.PdfPreview(path, 1100u);
                }
                else
                {
                    // In den Speicher lesen, ohne das Original zu sperren
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        MemoryStream ms = new MemoryStream();
                        fs.CopyTo(ms);
                        data = ms.ToArray();
                    }
                }
                // A PDF that could not be rendered just leaves the preview empty, without a note.
                if (data == null) return;
                // GDI+ needs the source stream for the image's whole lifetime, so the picture is
                // redrawn into a new Bitmap and the decoded original can be disposed.
                using (Image i0 = Image.FromStream(new MemoryStream(data)))
                {
                    // Only shrinks, never enlarges: 3300×2200 scales by 1/3 to 1100×733, and a
                    // 800×600 scan stays as it is. The Max(1, …) keeps extremely thin images at
                    // least one pixel wide.
                    double sc = Math.Min(1.0, 1100.0 / Math.Max(i0.Width, i0.Height));
                    img = new Bitmap(i0, new Size(Math.Max(1, (int)(i0.Width * sc)), Math.Max(1, (int)(i0.Height * sc))));
                }
                pic.Image = img;
            }
            catch
            {
                // Any decode or IO error leaves the preview blank instead of interrupting the
                // selection.
                if (img != null) img.Dispose();
            }
        }

        /// <summary>
        /// Passes the raw field texts on. Parsing and validation happen entirely in Editor.Apply.
        /// </summary>
        EditInput ReadFields()
        {
            return new EditInput
            {
                Date = fDate.Text,
                Gross = fGross.Text,
                Rates = fRates.Text,
                VatAmount = fVat.Text,
                Merchant = fMerchant.Text,
                InvoiceNo = fInvoice.Text,
                Category = fCategory.Text,
                Note = fNote.Text,
                Currency = fCurrency.Text,
            };
        }

        void SaveCurrentIfDirty()
        {
            if (current != null && dirty) ApplyCurrent(false);
        }

        // Liefert false, wenn die Eingabe ungültig ist (mit Meldung).
        bool ApplyCurrent(bool refresh)
        {
            if (current == null) return true;
            Beleg before = current.CloneValues();
            string reason;
            if (!Editor.Apply(current, ReadFields(), DateTime.Now, out reason))
            {
                // bereits geschriebene Felder zurücksetzen
                Restore(current, before);
                Warn(reason);
                return false;
            }
            // The write check comes after validation, so invalid input is reported first, even on
            // a read-only register.
            if (!CanWrite(false))
            {
                Warn("Die Belegliste ist schreibgeschützt (nicht lesbar oder anderswo geöffnet). " +
                     "Die Änderung wird nicht übernommen.\n\nNächster Schritt: Ablageordner erneut wählen oder BelegBox neu starten.");
                Restore(current, before);
                return false;
            }
            // Compared against the snapshot, so only fields that really changed reach the
            // correction log and the rename decision.
            List<Editor.Change> changes = Editor.Diff(before, current);
            if (current.Status == BelegStatus.Neu) current.Status = BelegStatus.Geprueft;
            // A failure to write the correction log is only logged in the window. The change
            // itself is still kept and saved.
            try { Editor.AppendLog(root, current, changes, DateTime.Now); } catch (Exception ex) { Log("Korrekturprotokoll konnte nicht geschrieben werden: " + ex.Message); }
            if (current.Status == BelegStatus.Abgelegt && changes.Count > 0)
            {
                // Renaming keeps the archived file name in line with the corrected date, merchant
                // or amount under the scheme in use now.
                StoreResult r = Archive.Rename(current, root, cfg.Scheme);
                Log(r.Message);
            }
            dirty = false;
            if (changes.Count > 0) Log("Beleg " + current.No.ToString("00000") + ": " + string.Join(", ", changes.Select(c => c.Field)) + " geändert (protokolliert).");
            SaveRegister();
            // With refresh the fields are reloaded from current, so the user sees the values as
            // Editor stored them and dirty is reset by ShowBeleg. Without it the rows the user has
            // just selected stay selected.
            if (refresh) { RefreshList(current.Id); ShowBelegKeepFields(); }
            else RefreshList();
            UpdateButtons();
            return true;
        }

        /// <summary>
        /// Re-shows the current receipt from its stored values, replacing whatever text the fields
        /// held.
        /// </summary>
        void ShowBelegKeepFields()
        {
            Beleg b = current;
            if (b != null) ShowBeleg(b);
        }

        /// <summary>
        /// Copies back only the values ApplyCurrent lets the user edit. Status, file paths and
        /// hints are left as they are.
        /// </summary>
        static void Restore(Beleg target, Beleg src)
        {
            target.Date = src.Date; target.Gross = src.Gross; target.Vat = src.Vat;
            target.Merchant = src.Merchant; target.InvoiceNo = src.InvoiceNo;
            target.Category = src.Category; target.Note = src.Note; target.Currency = src.Currency;
        }

        // ---------- Drag & Drop ----------

        void OnDragEnter(object s, DragEventArgs e)
        {
            // Accepts only file drops, and only while nothing is running. The effect is Copy
            // because the originals stay where they are.
            bool ok = !busy && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            SetDropHover(ok);
        }

        void OnDragLeave(object s, EventArgs e) { SetDropHover(false); }

        void OnDragDrop(object s, DragEventArgs e)
        {
            SetDropHover(false);
            // Checked again because an import may have started between DragEnter and the drop.
            if (busy) return;
            // Dropped folders are allowed. StartImport expands them through Files.Collect.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) StartImport(paths);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+O follows the add button's enabled state, so it does nothing while busy or
            // read-only.
            if (keyData == (Keys.Control | Keys.O) && btnAdd.Enabled)
            {
                btnAdd.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------- Einlesen ----------

        void AddFiles()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Belege wählen",
                Multiselect = true,
                Filter = "Belege (Bilder, PDF)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif;*.pdf|Alle Dateien|*.*",
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) StartImport(dlg.FileNames);
            }
        }

        void AddFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Ordner mit Belegen wählen (Bilder und PDF)." })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) StartImport(new[] { dlg.SelectedPath });
            }
        }

        /// <summary>
        /// Switches the cancel button, the progress style and all button states together.
        /// StartImport changes the style back to Blocks for counted progress.
        /// </summary>
        void SetBusy(bool b)
        {
            busy = b;
            btnCancel.Visible = b;
            progress.Style = b ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            UpdateButtons();
        }

        /// <summary>
        /// Runs on the UI thread. Each file is read by Importer on a worker task, and the await
        /// returns here, so register changes, progress and log updates stay on the UI thread. The
        /// guards run in order: busy, writable register, apply pending edits, create the root
        /// folder. A refusal at any of them stops the import before a file is touched.
        /// </summary>
        async void StartImport(string[] paths)
        {
            if (busy) return;
            if (!CanWrite(true)) return;
            if (!ApplyIfDirtySafe()) return;
            if (!EnsureRoot()) return;

            List<string> skipped = new List<string>();
            // Expands the dropped or chosen paths into at most 5000 supported files, with
            // subfolders only when the checkbox is ticked. Skipped paths are returned through the
            // list and logged.
            List<string> files = Files.Collect(paths, chkRecurse.Checked, root, skipped, 5000);
            foreach (string s in skipped) Log("Übersprungen: " + s);
            if (files.Count == 0)
            {
                Inform("Es wurden keine unterstützten Dateien gefunden.\n\nUnterstützt: JPG, PNG, BMP, TIF, GIF und PDF.");
                return;
            }
            // More than 200 files needs confirmation, because each receipt takes several seconds
            // of recognition.
            if (files.Count > 200)
            {
                if (!Ask(files.Count + " Dateien einlesen? Die Texterkennung braucht je Beleg einige Sekunden."))
                    return;
            }

            cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            SetBusy(true);
            // done counts every processed file. added, dups and fails make up the summary, so
            // added + dups + fails always equals done.
            int done = 0, added = 0, dups = 0, fails = 0;
            progress.Style = ProgressBarStyle.Blocks;
            progress.Minimum = 0;
            progress.Maximum = files.Count;
            progress.Value = 0;
            string lastId = null;

            try
            {
                foreach (string file in files)
                {
                    // Cancellation is checked before each file. A file already being read finishes
                    // or stops through Importer's own callback.
                    if (token.IsCancellationRequested) break;
                    SetStatus((done + 1) + " / " + files.Count + " verarbeitet — " + Path.GetFileName(file), Theme.Accent);
                    // Importer also gets the register, so it can report a receipt that already
                    // exists through Existing.
                    ImportOutcome outcome = await Task.Run(() => Importer.Import(file, reg, ocr, DateTime.Now, () => token.IsCancellationRequested));
                    done++;
                    progress.Value = Math.Min(done, progress.Maximum);
                    if (outcome.Failed)
                    {
                        fails++;
                        Log("Fehler: " + outcome.Message);
                    }
                    else if (outcome.Existing != null)
                    {
                        dups++;
                        Log(outcome.Message);
                    }
                    else
                    {
                        Beleg dupOfExisting;
                        // A second duplicate check happens here on the UI thread. TryAdd refuses
                        // an entry that matches an existing receipt and returns that receipt's
                        // number for the log.
                        if (!reg.TryAdd(outcome.Beleg, out dupOfExisting))
                        {
                            dups++;
                            Log(Path.GetFileName(file) + ": schon erfasst als Beleg " + dupOfExisting.No.ToString("00000"));
                        }
                        else
                        {
                            added++;
                            lastId = outcome.Beleg.Id;
                            Log("Erfasst: " + outcome.Beleg.SourceName + (outcome.Beleg.OcrState == "Ok" ? "" : "  (" + (outcome.Beleg.Hints.Count > 0 ? outcome.Beleg.Hints[0] : "ohne Texterkennung") + ")"));
                            // Saves and refreshes after every fifth new receipt (5, 10, 15 …), so
                            // a crash in a long run loses at most four entries.
                            if (added % 5 == 0) { SaveRegister(); RefreshList(); }
                        }
                    }
                }
            }
            finally
            {
                // Saving and leaving busy mode happen in finally, so the buttons come back and the
                // register is written even when an import throws.
                SaveRegister();
                SetBusy(false);
                progress.Style = ProgressBarStyle.Blocks;
                progress.Value = 0;
            }

            // Selects the last added receipt, so its fields are shown for review right after the
            // run.
            RefreshList(lastId);
            string summary = added + " Beleg(e) erfasst, " + dups + " schon vorhanden, " + fails + " Fehler" + (token.IsCancellationRequested ? " (abgebrochen)" : "") + ". Bitte Werte prüfen und dann ablegen.";
            SetStatus(summary, fails > 0 ? Theme.Danger : (added > 0 ? Theme.Success : Theme.Muted));
            Log(summary);
            if (lastId != null && fGross.Enabled) fGross.Focus();
            // Without OCR the run still records files, but with no values. The dialog explains the
            // empty fields.
            if (!ocr.Available && added > 0)
                Inform("Die Texterkennung ist nicht verfügbar, die Belege wurden ohne erkannte Werte erfasst.\n\n" + ocr.Status);
        }

        bool ApplyIfDirtySafe()
        {
            // True when there is nothing to apply or the apply succeeded. False means the user saw
            // a warning and the caller must stop.
            return current == null || !dirty || ApplyCurrent(false);
        }

        bool EnsureRoot()
        {
            // Creating an existing directory does nothing, so this only fails for an unreachable
            // or forbidden path.
            try { Directory.CreateDirectory(root); return true; }
            catch (Exception e)
            {
                Warn("Der Ablageordner kann nicht angelegt werden:\n" + root + "\n\n" + e.Message + "\n\nWählen Sie über 'Ablageordner ändern ...' einen anderen Ordner.");
                return false;
            }
        }

        /// <summary>
        /// Removes only unstored entries, and only from the register; the files stay on disk.
        /// Pending edits are dropped rather than applied, because current is cleared before the
        /// entries go.
        /// </summary>
        void RemoveSelected()
        {
            if (!CanWrite(true)) return;
            List<Beleg> sel = Selected().Where(b => b.Status != BelegStatus.Abgelegt).ToList();
            if (sel.Count == 0) return;
            if (!Ask(sel.Count + " Eintrag/Einträge aus der Liste entfernen?\n\nDie Dateien selbst werden nicht gelöscht."))
                return;
            current = null;
            dirty = false;
            foreach (Beleg b in sel) reg.Items.Remove(b);
            SaveRegister();
            ShowBeleg(null);
            RefreshList();
        }

        void StoreSelected()
        {
            // Pending edits are applied first, so the stored name uses them. Stored receipts in
            // the selection are skipped.
            if (ApplyIfDirtySafe()) DoStore(Selected().Where(b => b.Status != BelegStatus.Abgelegt).ToList());
        }

        void StoreAll()
        {
            // The list is taken before the confirmation. Applying edits afterwards changes these
            // same objects, so the batch still sees the new values.
            List<Beleg> todo = reg.Items.Where(b => b.Status != BelegStatus.Abgelegt).ToList();
            if (todo.Count == 0) return;
            // Only Neu counts as unreviewed. A receipt that has been applied once (Geprueft) does
            // not trigger the warning.
            int unreviewed = todo.Count(b => b.Status == BelegStatus.Neu);
            string msg = todo.Count + " offene Beleg(e) in die Ablage kopieren?";
            if (unreviewed > 0) msg += "\n\n" + unreviewed + " davon sind ungeprüft. Erkannte Werte sind nur Vorschläge.";
            if (current != null && dirty) msg += "\n\nOffene Änderungen am ausgewählten Beleg werden übernommen.";
            // Default on "No": this writes into the archive and changes statuses.
            if (!Ask(msg)) { SetStatus("Ablage abgebrochen. Keine Belegdateien kopiert.", Theme.Muted); return; }
            if (!ApplyIfDirtySafe()) return;
            DoStore(todo);
        }

        /// <summary>
        /// Copies a batch into the archive. Each item is stored by Archive.Store and the register
        /// is saved through the callback without a dialog. The scheme is read once, so every item
        /// in this batch is named the same way even if the config changes during the run.
        /// </summary>
        void DoStore(List<Beleg> items)
        {
            if (items.Count == 0) return;
            if (!CanWrite(true)) return;
            if (!EnsureRoot()) return;
            int incomplete = items.Count(b => b.Incomplete);
            if (incomplete > 0)
            {
                // Incomplete receipts can still be stored, but only after confirmation, because
                // their file names then carry placeholders.
                if (!Ask(incomplete + " Beleg(e) sind unvollständig (Datum, Betrag oder Händler fehlt). Im Dateinamen stehen dann Platzhalter wie 'kein-Datum'.\n\nTrotzdem ablegen?"))
                    return;
            }
            NameScheme scheme = cfg.Scheme;
            var result = Archive.StoreBatch(items,
                item => Archive.Store(item, root, scheme, reg, DateTime.UtcNow),
                () => SaveRegister(false),
                (item, r) => Log("Beleg " + item.No.ToString("00000") + (r.Ok ? ": " : " NICHT abgelegt: ") + r.Message));
            // A positive number means the batch stopped after copying that receipt's file and
            // failing to save the register. The number stays marked until a later save succeeds.
            if (result.FirstUnsavedNumber > 0) pendingRegisterCopies.Add(result.FirstUnsavedNumber);
            RefreshList();
            // Re-shows the selection so a receipt that was just stored displays its new status and
            // archive path.
            ShowBeleg(Selected().Count == 1 ? Selected()[0] : null);
            if (result.FirstUnsavedNumber > 0)
            {
                string numberText = result.FirstUnsavedNumber.ToString("00000");
                // Stored counts the copies confirmed before the stop. The unsaved copy is not
                // included.
                string msg = "Ablage gestoppt: Datei für Beleg " + numberText + " kopiert, Belegliste nicht gespeichert. " +
                             result.Stored + " vorherige Kopie(n) bestätigt.";
                SetStatus(msg, Theme.Danger);
                Log(msg);
                Warn(msg + "\n\nDie Kopie bleibt erhalten. Bitte prüfen Sie zuerst den Ablageordner und seine Schreibrechte. " +
                    "Vergleichen Sie die Kopie mit der Belegliste, bevor Sie den Vorgang erneut starten. Löschen Sie weder Original noch Kopie.");
            }
            else
            {
                SetStatus(result.Stored + " Kopie(n) abgelegt" + (result.Failed > 0 ? ", " + result.Failed + " nicht abgelegt (siehe Protokoll)" : "") + ".", result.Failed > 0 ? Theme.Danger : Theme.Success);
                if (result.Failed > 0) Warn(result.Failed + " Beleg(e) konnten nicht abgelegt werden. Die Gründe stehen im Protokoll unten.");
            }
        }

        // ---------- Weitere Aktionen ----------

        void ShowOcrText()
        {
            // Uses current, which is set only for a single selection. The button is enabled only
            // when that receipt has recognised text.
            if (current == null) return;
            using (TextDialog dlg = new TextDialog("Erkannter Text: " + current.SourceName, current.OcrText))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// Checks the archived copies against the register on a worker task. It does not change the
        /// register, so it stays available for a read-only register. The finally block clears busy
        /// on both paths, including the early return after an exception.
        /// </summary>
        async void VerifyArchive()
        {
            if (busy) return;
            SetBusy(true);
            SetStatus("Prüfe die Ablage …", Theme.Accent);
            Archive.VerifyResult r;
            try
            {
                r = await Task.Run(() => Archive.Verify(root, reg, null));
            }
            catch (Exception ex)
            {
                // Only the exception type goes into the message. The status states that no receipt
                // file was changed.
                string msg = "Prüfung fehlgeschlagen (" + ex.GetType().Name +
                             "). Prüfen Sie den Zugriff auf den Ablageordner. Es wurden keine Belegdateien geändert.";
                SetStatus(msg, Theme.Danger);
                Log(msg);
                return;
            }
            finally { SetBusy(false); }
            // Status colour, log and dialog all come from the same result. Each problem is logged
            // on its own indented line.
            SetStatus(r.Summary(), r.Problems.Count > 0 ? Theme.Danger : Theme.Success);
            Log(r.Summary());
            foreach (string p in r.Problems) Log("  " + p);
            string text = r.Summary() + (r.Problems.Count > 0
                ? "\r\n\r\n" + string.Join("\r\n", r.Problems) + "\r\n\r\nGeänderte oder fehlende Dateien stellen Sie aus Ihrer Datensicherung oder vom Original wieder her."
                : "\r\n\r\nAlle abgelegten Dateien stimmen mit ihrer Prüfsumme überein. Das ist keine GoBD-Bescheinigung (siehe 'Hinweis zu GoBD').");
            using (TextDialog dlg = new TextDialog("Ablage prüfen", text))
                dlg.ShowDialog(this);
        }

        void EditScheme()
        {
            using (SchemeDialog dlg = new SchemeDialog(cfg.FileTemplate, cfg.FolderTemplate))
            {
                // The config changes only on OK with a file template. The folder template is taken
                // from the dialog together with it.
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.FileTemplate != null)
                {
                    cfg.FileTemplate = dlg.FileTemplate;
                    cfg.FolderTemplate = dlg.FolderTemplate;
                    // The config is saved with the current root, so a change of scheme does not
                    // also reset the folder stored on disk.
                    try { cfg.Root = root; cfg.Save(cfgPath); }
                    catch (Exception ex) { Log("Einstellungen konnten nicht gespeichert werden: " + ex.Message); }
                    Log("Namensschema geändert. Es gilt für künftig abgelegte Belege.");
                }
            }
        }

        void ExportCsv()
        {
            // Pending edits are applied first so the export contains them. If they are invalid,
            // the export does not start.
            if (!ApplyIfDirtySafe()) return;
            CsvOptions opts;
            using (CsvDialog dlg = new CsvDialog(reg.Items.Count))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
                opts = dlg.Result;
            }
            // The options are tried out before the save dialog opens, so an empty selection never
            // produces an empty file.
            var preview = Csv.Select(reg.Items, opts);
            if (preview.Count == 0)
            {
                Inform("Mit diesen Einstellungen ist kein Beleg ausgewählt.");
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "CSV-Datei speichern",
                Filter = "CSV-Datei (Semikolon)|*.csv",
                FileName = "Belege_" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv",
                OverwritePrompt = true,
                InitialDirectory = Directory.Exists(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    int n = Csv.Write(dlg.FileName, reg.Items, opts);
                    Log(n + " Beleg(e) nach " + dlg.FileName + " exportiert.");
                    SetStatus(n + " Beleg(e) exportiert.", Theme.Success);
                    // The log notes when receipts that are not yet archived were exported. The CSV
                    // marks them as such.
                    if (reg.Items.Any(b => b.Status != BelegStatus.Abgelegt) && opts.IncludeUnstored)
                        Log("Hinweis: Der Export enthält auch noch nicht abgelegte Belege (Status 'nicht abgelegt').");
                    if (Ask(n + " Beleg(e) exportiert.\n\nOrdner mit der Datei öffnen?"))
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
                }
                catch (IOException ioe)
                {
                    // An IOException here usually means another program still has the file open,
                    // which is why the text mentions Excel.
                    Warn("Die Datei konnte nicht geschrieben werden. Ist sie noch in Excel geöffnet?\n\n" + ioe.Message);
                }
                catch (UnauthorizedAccessException ua)
                {
                    Warn("Kein Zugriff auf diesen Speicherort:\n" + ua.Message + "\n\nWählen Sie einen anderen Ordner.");
                }
            }
        }

        /// <summary>
        /// Switches to another archive folder, or reloads the same one. The old register is saved
        /// first, and LoadRegister then releases the old lock and takes the new one.
        /// </summary>
        void ChangeRoot()
        {
            if (!ApplyIfDirtySafe()) return;
            using (FolderBrowserDialog dlg = new FolderBrowserDialog
            {
                Description = "Ablageordner wählen. Dort entstehen die Kopien, die Belegliste und das Korrekturprotokoll.",
                SelectedPath = Directory.Exists(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Paths are compared after Files.Norm and ignoring case, so choosing the current
                // folder again is recognised as the same folder.
                if (string.Equals(Files.Norm(dlg.SelectedPath), Files.Norm(root), StringComparison.OrdinalIgnoreCase))
                {
                    // Gleicher Ordner erneut: ist die Belegliste schreibgeschützt, jetzt neu laden.
                    if (reg.CanSave) return;
                    LoadRegister();
                    ShowBeleg(null);
                    RefreshList();
                    Log("Belegliste neu geladen: " + root);
                    return;
                }
                // Save failures before a switch need explicit consent, because the unsaved entries
                // of the old folder are lost once LoadRegister runs.
                if (reg.CanSave && reg.Items.Count > 0 && !SaveRegister() && !Ask(
                        "Die Belegliste konnte nicht gespeichert werden. Trotzdem zum neuen Ablageordner wechseln? " +
                        "Nicht gespeicherte Einträge gehen verloren."))
                    return;
                root = dlg.SelectedPath;
                cfg.Root = root;
                // A failed config save does not stop the switch. The close handler tries to save
                // the root again.
                try { cfg.Save(cfgPath); } catch { }
                LoadRegister();
                ShowBeleg(null);
                RefreshList();
                Log("Ablageordner: " + root);
            }
        }

        void OpenRoot()
        {
            try
            {
                // A folder that does not exist yet is only created by an import or a store, so
                // Explorer is not opened on a missing path.
                if (!Directory.Exists(root)) { Inform("Der Ablageordner existiert noch nicht. Er wird angelegt, sobald Sie Belege einlesen."); return; }
                System.Diagnostics.Process.Start("explorer.exe", "\"" + root + "\"");
            }
            catch (Exception e) { Warn(e.Message); }
        }
    }
}
