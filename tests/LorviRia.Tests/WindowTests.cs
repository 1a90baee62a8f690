/*
 * These tests drive the main window on one shared UI thread. They feed it files by calling its
 * private drop and import methods through reflection, pump messages until its private busy flag
 * clears, and then read its private controls and register to check both what it shows and what
 * reached the disk. Every test body runs inside OnUi, so windows and dialogs are created, used and
 * disposed on that same thread. Each test instance first writes a settings file whose filing root
 * lies in its own folder, and the expected file paths are built from that root.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LorviRia.Tests
{
    /// <summary>
    /// The window's jobs, driven under Xvfb where no message box asks; the dialogs that the
    /// window opens modally are tested on their own.
    /// </summary>
    public class WindowTests
    {
        readonly string dir = Make.Dir();
        readonly string root;

        public WindowTests()
        {
            // The window reads the user's settings; here they lie in this test's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "einstellungen"));
            root = Path.Combine(dir, "Ablage");
            // The settings are written before any window opens, so the window starts with root as
            // its filing root; the closing test checks that txtRoot shows exactly this value.
            new Config { Root = root }.Save(Config.DefaultPath);
        }

        const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails here with a
        /// NullReferenceException rather than an assertion.
        /// </summary>
        static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, Own).GetValue(o); }
        /// <summary>
        /// Only methods declared on the runtime type itself are considered, so an inherited method
        /// of the same name such as Form's own OnDragDrop is skipped; Single throws if that type
        /// declares the name more than once.
        /// </summary>
        static void Call(object o, string name, params object[] args) { o.GetType().GetMethods(Own).Single(m => m.Name == name && m.DeclaringType == o.GetType()).Invoke(o, args); }

        /// <summary>One thread for every window test, with the message loop's context, as
        /// Application.Run gives the window; Mono's window system stays with the thread that
        /// first used it.</summary>
        static readonly BlockingCollection<Action> uiWork = StartUi();

        /// <summary>
        /// Builds the queue and starts the single thread that drains it. The apartment state is set
        /// before Start because it cannot be changed once the thread runs.
        /// </summary>
        static BlockingCollection<Action> StartUi()
        {
            var work = new BlockingCollection<Action>();
            var t = new Thread(() =>
            {
                // Set first on the new thread, so everything the queued actions create finds a
                // message-loop context here, as it would under Application.Run.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // The queue is never completed, so this loop blocks for the life of the process;
                // IsBackground lets the test host exit anyway.
                foreach (var a in work.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return work;
        }

        /// <summary>
        /// Queues body onto the UI thread and blocks the calling test until it has run. A failure
        /// inside body is caught there and rethrown on the caller's thread with the same message
        /// and the original as inner exception, so xUnit reports the assertion.
        /// </summary>
        static void OnUi(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                // Waiting here also keeps done alive until the queued action has called Set.
                done.Wait();
            }
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Polls on the UI thread itself, pumping messages between checks so the window's queued
        /// work can run while the test waits; after 120 seconds a TimeoutException ends a hang.
        /// </summary>
        static void Until(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(120);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Show plus one DoEvents lets the window process its first messages before a test touches
        /// it; the caller owns the form and must close or dispose it.
        /// </summary>
        static MainForm Open()
        {
            var f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        static void Drop(MainForm f, params string[] files)
        {
            // Calls the window's drop handler directly with a file-drop data object, the same
            // shape a drag from the file manager delivers, then waits for the import to finish.
            Call(f, "OnDragDrop", f, new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Until(() => !Get<bool>(f, "busy"));
        }

        /// <summary>
        /// Sets Selected on every item so that only the item at index ends up selected; an index
        /// outside the list clears the selection. DoEvents lets the selection handlers run.
        /// </summary>
        static void Select(MainForm f, int index)
        {
            var list = Get<ListView>(f, "list");
            foreach (ListViewItem i in list.Items) i.Selected = i.Index == index;
            Application.DoEvents();
        }

        static string Text(MainForm f, string field) { return Get<Control>(f, field).Text; }

        [Fact]
        public void Drop_ImportsFilesAndTheSelectionShowsValuesAndPreview()
        {
            var png = Make.Image(Path.Combine(dir, "bon.png"), Make.Bakery);
            var pdf = Make.Pdf(Path.Combine(dir, "rechnung.pdf"), Make.Electrics);
            OnUi(() =>
            {
                using (var f = Open())
                {
                    Drop(f, png, pdf);
                    Assert.Equal(2, Get<ListView>(f, "list").Items.Count);
                    Assert.Contains("2 Beleg(e) erfasst", Text(f, "lblStatus"));

                    Select(f, 0);
                    Assert.Equal("10.03.2026", Text(f, "fDate"));
                    Assert.Equal("Bäckerei Müller GmbH", Text(f, "fMerchant"));
                    Assert.Equal("12,50", Text(f, "fGross"));
                    Assert.Equal("11,68", Text(f, "fNet"));
                    Assert.Contains("Erkennungssicherheit", Text(f, "lblHints"));
                    Assert.NotNull(Get<PictureBox>(f, "pic").Image);

                    // A valid edit is applied on leaving the receipt, and the new selection stays.
                    Get<TextBox>(f, "fMerchant").Text = "Bäckerei Schulze";
                    // Selecting another receipt is what commits the edit to the register, which
                    // the next line checks on item 0.
                    Select(f, 1);
                    Assert.Equal("Bäckerei Schulze", Get<Register>(f, "reg").Items[0].Merchant);
                    Assert.Equal(new[] { 1 }, Get<ListView>(f, "list").SelectedIndices.Cast<int>());
                    Assert.Equal("RE-2026-0815", Text(f, "fInvoice"));
                    Assert.NotNull(Get<PictureBox>(f, "pic").Image);
                }
            });
        }

        [Fact]
        public void StoreAndApply_FileTheCopyLogTheCorrectionAndRenameIt()
        {
            var png = Make.Image(Path.Combine(dir, "bon.png"), Make.Bakery);
            OnUi(() =>
            {
                using (var f = Open())
                {
                    Drop(f, png);
                    Select(f, 0);
                    Get<Button>(f, "btnStore").PerformClick();
                    var reg = Get<Register>(f, "reg");
                    Assert.Equal(BelegStatus.Abgelegt, reg.Items[0].Status);
                    // The stored copy lands under the root in a folder named for the year, named
                    // from date, merchant and gross amount.
                    var old = Path.Combine(root, "2026", "2026-03-10_Bäckerei Müller GmbH_12,50.png");
                    Assert.True(File.Exists(old));

                    Get<TextBox>(f, "fMerchant").Text = "Bäckerei Schulze";
                    // Applying a change to an already stored receipt both appends a line to the
                    // correction log and renames the stored copy, so the old name must be gone.
                    Get<Button>(f, "btnApply").PerformClick();
                    Assert.Contains("| Beleg 00001 | bon.png | Händler | alt: Bäckerei Müller GmbH | neu: Bäckerei Schulze",
                        File.ReadAllText(Path.Combine(root, "Korrekturprotokoll.txt")));
                    Assert.False(File.Exists(old));
                    Assert.True(File.Exists(Path.Combine(root, "2026", "2026-03-10_Bäckerei Schulze_12,50.png")));
                    Assert.Contains("Bäckerei Schulze", File.ReadAllText(Register.PathIn(root)));
                }
            });
        }

        [Fact]
        public void Folder_ReadsSubfoldersOnlyWhenAsked()
        {
            var folder = Path.Combine(dir, "Eingang");
            Directory.CreateDirectory(Path.Combine(folder, "Maerz"));
            Make.Image(Path.Combine(folder, "bon.png"), Make.Bakery);
            Make.Image(Path.Combine(folder, "Maerz", "rechnung.png"), Make.Electrics);
            OnUi(() =>
            {
                using (var f = Open())
                {
                    var recurse = Get<CheckBox>(f, "chkRecurse");
                    recurse.Checked = false;
                    // With recursion off only bon.png at the top of the folder is read.
                    Call(f, "StartImport", new object[] { new[] { folder } });
                    Until(() => !Get<bool>(f, "busy"));
                    Assert.Single(Get<ListView>(f, "list").Items);

                    recurse.Checked = true;
                    // The second run reads the same folder with subfolders; bon.png is reported as
                    // already present instead of being added again, so the list holds two items,
                    // not three.
                    Call(f, "StartImport", new object[] { new[] { folder } });
                    Until(() => !Get<bool>(f, "busy"));
                    Assert.Equal(2, Get<ListView>(f, "list").Items.Count);
                    Assert.Contains("1 Beleg(e) erfasst, 1 schon vorhanden", Text(f, "lblStatus"));
                }
            });
        }

        [Fact]
        public void Cancel_StopsARunningImport()
        {
            // An extra line per image makes the three files differ from one another.
            var files = Enumerable.Range(1, 3).Select(i => Make.Image(Path.Combine(dir, "bon" + i + ".png"), Make.Bakery.Concat(new[] { "Tisch " + i }).ToArray())).ToArray();
            OnUi(() =>
            {
                using (var f = Open())
                {
                    Call(f, "StartImport", new object[] { files });
                    // The click comes right after StartImport without pumping messages, so the
                    // import is still running; fewer than three items proves it stopped early.
                    Get<Button>(f, "btnCancel").PerformClick();
                    Until(() => !Get<bool>(f, "busy"));
                    Assert.Contains("(abgebrochen)", Text(f, "lblStatus"));
                    Assert.True(Get<ListView>(f, "list").Items.Count < 3);
                }
            });
        }

        [Fact]
        public void Closing_SavesListAndSettings_ReopeningShowsThem()
        {
            var png = Make.Image(Path.Combine(dir, "bon.png"), Make.Bakery);
            OnUi(() =>
            {
                // No using block here: closing a shown modeless form disposes it, and DoEvents
                // lets the closing work finish before the settings file is read.
                var f = Open();
                Drop(f, png);
                Get<CheckBox>(f, "chkRecurse").Checked = false;
                f.Close();
                Application.DoEvents();

                Assert.False(Config.Load(Config.DefaultPath).Recurse);
                using (var again = Open())
                {
                    // The reopened window shows the dropped receipt, so the list was saved on
                    // close and loaded again.
                    Assert.Single(Get<ListView>(again, "list").Items);
                    Assert.False(Get<CheckBox>(again, "chkRecurse").Checked);
                    Assert.Equal(root, Text(again, "txtRoot"));
                }
            });
        }

        /// <summary>
        /// Both helpers depend on the dialogs' layout: one FlowLayoutPanel holding the buttons and
        /// one TableLayoutPanel holding the text boxes in order.
        /// </summary>
        static Button ButtonOf(Form d, string text) { return d.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text); }
        static TextBox[] Boxes(Form d) { return d.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<TextBox>().ToArray(); }

        [Fact]
        public void Dialogs_GiveTheirResults()
        {
            OnUi(() =>
            {
                using (var d = new SchemeDialog("{Datum}", "{Jahr}"))
                {
                    d.Show();
                    Boxes(d)[0].Text = "{Nr}_{Haendler}";
                    Boxes(d)[1].Text = @"{Jahr}\{Monat}";
                    ButtonOf(d, "OK").PerformClick();
                    d.Close();
                    Assert.Equal("{Nr}_{Haendler}", d.FileTemplate);
                    Assert.Equal(@"{Jahr}\{Monat}", d.FolderTemplate);
                }
                using (var d = new SchemeDialog("{Datum}", ""))
                {
                    d.Show();
                    // A file template of only blanks yields a null FileTemplate instead of an
                    // empty scheme.
                    Boxes(d)[0].Text = "  ";
                    ButtonOf(d, "OK").PerformClick();
                    d.Close();
                    Assert.Null(d.FileTemplate);
                }
                using (var d = new CsvDialog(4))
                {
                    d.Show();
                    Boxes(d)[0].Text = "32.01.2026";
                    ButtonOf(d, "Exportieren").PerformClick();
                    // An invalid date keeps DialogResult at None, so the dialog stays open with no
                    // Result and names the bad input in a label.
                    Assert.Equal(DialogResult.None, d.DialogResult);
                    Assert.Null(d.Result);
                    Assert.Contains(d.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>(), l => l.Text.Contains("'32.01.2026' ist ungültig"));
                    Boxes(d)[0].Text = "01.01.2026";
                    Boxes(d)[1].Text = "31.12.2027";
                    // Checking the first check box sets IncludeUndated, while IncludeUnstored
                    // stays false, as the assertions below show.
                    d.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<CheckBox>().First().Checked = true;
                    ButtonOf(d, "Exportieren").PerformClick();
                    Assert.Equal(DialogResult.OK, d.DialogResult);
                    Assert.Equal(new DateTime(2026, 1, 1), d.Result.From);
                    Assert.Equal(new DateTime(2027, 12, 31), d.Result.To);
                    Assert.False(d.Result.IncludeUnstored);
                    Assert.True(d.Result.IncludeUndated);
                }
                using (var d = new TextDialog("Hilfe", Texts.Usage))
                    Assert.Contains("\r\n2. Belege einlesen\r\n", d.Controls.OfType<TextBox>().Single().Text);
                using (var d = new TextDialog("Hinweis zu GoBD", Texts.Gobd))
                    Assert.Equal(Texts.Gobd.Split('\n').Length, d.Controls.OfType<TextBox>().Single().Lines.Length);
            });
        }
    }
}
