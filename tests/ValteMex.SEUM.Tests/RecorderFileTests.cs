using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using csExWB;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.IESecurity;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.XMLPersistence;
using ValteMex.SEUM.Recorder;
using ValteMex.SEUM.Recorder.Components;
using ValteMex.SEUM.Recorder.Configuration;
using Xunit;
using static ValteMex.SEUM.Tests.Ui;

namespace ValteMex.SEUM.Tests
{
    /// <summary>
    /// The recorder's file jobs (save, open, new, undo/redo, timeline edits) run from the main
    /// window as a person runs them; message boxes and dialogs are answered from the test thread.
    /// </summary>
    public class RecorderFileTests : IDisposable
    {
        /// <summary>Pages, each linking to the next.</summary>
        private static readonly string[] Pages = { "Shop", "Basket", "Checkout", "Done" };

        private readonly string folder = Path.Combine(Path.GetTempPath(), "seum-file-tests-" + Guid.NewGuid().ToString("N"));
        private volatile int pageDelayMs;

        public RecorderFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// With a file open, a new recording is made; changed and never played, it is played first
        /// on Save, where Stop playback pauses it, No resumes it and Yes stops it; it is then saved
        /// with a password (confirm field checked) to a file chosen for it, not over the open one;
        /// Save As writes it unprotected to another file, Export writes the current file again,
        /// and a new, empty recording is refused.
        /// </summary>
        [Fact]
        public void SaveSaveAsAndExportWriteTheRecordingFile()
        {
            string locked = Path.Combine(folder, "locked.recording"), plain = Path.Combine(folder, "plain.recording"), old = WriteRecording("old", null);
            Run(recorder =>
            {
                RecordShop(recorder, Pages.Length);
                pageDelayMs = 1000;
                int requests = site.Requests.Length, reports = Reports(recorder);
                Start(recorder, form => Menu(form, "&File", "&Save").PerformClick());
                var playing = Dialog<PlayingRecordingDialog>(d => { });
                foreach (var answer in new[] { DialogResult.No, DialogResult.Yes })
                {
                    // Stop playback pressed while a page of the playback loads: the run pauses
                    // after that page and stays paused while the question is open.
                    WaitFor(() => site.Requests.Length > requests);
                    requests = site.Requests.Length;
                    Act(playing, d => Field<Button>(d, "stopPlaybackButton").PerformClick());
                    WaitFor(() => Reports(recorder) > reports);
                    reports = Reports(recorder);
                    Thread.Sleep(500);
                    Assert.Equal(requests, site.Requests.Length);
                    Box("Are you sure you want to stop playback of 'Shop'?", answer);
                    Assert.Equal(answer == DialogResult.No, playing.Visible);
                }
                pageDelayMs = 0;
                Box("Do you want to password protect Shop?", DialogResult.Yes);
                Dialog<PasswordDialog>(d => Password(d, "s3cret", "other"));
                Box("Passwords don't match.", DialogResult.OK);
                Dialog<PasswordDialog>(d => Password(d, "s3cret", "s3cret"));
                ChooseFile(locked);
                WaitFor(() => File.Exists(locked) && !Recording(recorder).NeedSave);
                Assert.Equal(requests, site.Requests.Length); // the stopped playback loaded no more pages

                Start(recorder, form => Menu(form, "&File", "Save &As...").PerformClick());
                Box("Do you want to password protect Shop?", DialogResult.No);
                ChooseFile(plain);
                WaitFor(() => File.Exists(plain));
                File.Delete(plain);
                Start(recorder, form => Menu(form, "&File", "&Export...").PerformClick());
                Box("Do you want to password protect Shop?", DialogResult.No);
                WaitFor(() => File.Exists(plain));

                Start(recorder, form => Menu(form, "&File", "&New Recording").PerformClick());
                Start(recorder, form => Menu(form, "&File", "&Save").PerformClick());
                Box("Empty recording can't be saved.", DialogResult.OK);
            }, old);

            Assert.Empty(Recording2XML.FromXML(XElement.Load(locked)).Steps);
            var saved = Recording2XML.FromXML(XElement.Load(locked), true, "s3cret");
            Assert.Equal("Shop", saved.Name);
            Assert.Equal(Pages, saved.Steps.Select(s => s.Name));
            Assert.Equal(Pages, Recording2XML.FromXML(XElement.Load(plain)).Steps.Select(s => s.Name));
            Assert.Equal("old", Recording2XML.FromXML(XElement.Load(old)).Name);
        }

        /// <summary>
        /// Open asks a protected file's password (no confirm field), refuses a wrong one and opens
        /// it with the right one; Import of a file that is no recording is refused; a file given on
        /// the command line opens at start and is the one saved to, also after an Open given up at
        /// the password; the next start offers it again. A page's sw://open/ link opens the server's
        /// Open dialog, which has no list of recordings here: a name typed in it is not found.
        /// </summary>
        [Fact]
        public void OpenImportAndReopenRecordingFiles()
        {
            string plain = WriteRecording("plain", null), locked = WriteRecording("locked", "s3cret"), junk = Path.Combine(folder, "junk.recording");
            File.WriteAllText(junk, "no recording");
            Run(recorder =>
            {
                Start(recorder, form => Menu(form, "&File", "&Open...").PerformClick());
                ChooseFile(locked);
                var asked = Dialog<PasswordDialog>(d => Password(d, "wrong", ""));
                Assert.False(Field<TextBox>(asked, "confirmBox").Visible);
                Box("The password is incorrect.", DialogResult.OK);
                Dialog<PasswordDialog>(d => Password(d, "s3cret", ""));
                WaitFor(() => Recording(recorder) != null && Recording(recorder).Name == "locked");
                Assert.Equal(new[] { "Shop", "Basket" }, Recording(recorder).Steps.Select(s => s.Name));

                Start(recorder, form => Menu(form, "&File", "&Import...").PerformClick());
                ChooseFile(junk);
                Box("File is not a valid recording and can't be opened.", DialogResult.OK);
                Assert.Equal("locked", Recording(recorder).Name);

                Start(recorder, form => BrowserOf(form).Navigate("sw://open/"));
                Dialog<SaveOpenDialog>(d =>
                {
                    Field<TextBox>(d, "recordingNameEdit").Text = "plain";
                    Field<Button>(d, "acceptButton").PerformClick();
                });
                Box("Recording with that name not found.", DialogResult.OK);
                Dialog<SaveOpenDialog>(d => Field<Button>(d, "cancelButton").PerformClick());
                Assert.Equal("locked", Recording(recorder).Name);
            });

            Run(recorder =>
            {
                Assert.Equal("plain", Recording(recorder).Name);
                Start(recorder, form => Menu(form, "&File", "&Open...").PerformClick());
                ChooseFile(locked);
                Dialog<PasswordDialog>(d => Field<Button>(d, "cancelButton").PerformClick());
                Box("Recording can't be imported without correct password.", DialogResult.OK);
                File.Delete(plain);
                Start(recorder, form => Menu(form, "&File", "&Export...").PerformClick());
                Box("Do you want to password protect plain?", DialogResult.No);
                WaitFor(() => File.Exists(plain));
            }, plain);
            Assert.Equal("locked", Recording2XML.FromXML(XElement.Load(locked), true, "s3cret").Name);

            var answer = Task.Run(() => Box("Load the most recent recording file?", DialogResult.Yes));
            Run(recorder =>
            {
                Assert.True(answer.Wait(30000));
                WaitFor(() => Recording(recorder) != null && Recording(recorder).Name == "plain");
            });
        }

        /// <summary>
        /// New recording offers to save the changed one: No drops it, Yes saves it (played first)
        /// and then starts the new one; Record asks the same. A save given up (of a played
        /// recording, saved at once) leaves nothing to run after the next playback.
        /// </summary>
        [Fact]
        public void NewRecordingOffersToSaveTheChangedOne()
        {
            string saved = Path.Combine(folder, "saved.recording"), played = Path.Combine(folder, "played.recording");
            Run(recorder =>
            {
                RecordShop(recorder, 1);
                Start(recorder, form => Menu(form, "&File", "&New Recording").PerformClick());
                Box("Save changes to 'Shop' before starting a new recording?", DialogResult.No);
                WaitFor(() => Recording(recorder).IsEmpty);

                RecordShop(recorder, 1);
                Start(recorder, form => Menu(form, "&File", "&New Recording").PerformClick());
                Box("Save changes to 'Shop' before starting a new recording?", DialogResult.Yes);
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Shop?", DialogResult.No);
                var chosen = DateTime.Now;
                ChooseFile(saved);
                WaitFor(() => File.Exists(saved) && Recording(recorder).IsEmpty);
                Assert.True(DateTime.Now - chosen < TimeSpan.FromSeconds(8), "the window hung"); // not waiting on the player it replaces
                Assert.Null(OpenBox());

                RecordShop(recorder, 1);
                Start(recorder, form => Menu(form, "&Recording", "&Record").PerformClick());
                Box("Save changes to 'Shop' before starting a new recording?", DialogResult.Yes);
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Shop?", DialogResult.No);
                chosen = DateTime.Now;
                ChooseFile(played);
                WaitFor(() => File.Exists(played) && Recording(recorder).Steps.Count() == 1);
                Assert.True(DateTime.Now - chosen < TimeSpan.FromSeconds(8), "the window hung");
                Start(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick());
                Dialog<NameDialog>(d => Field<Button>(d, "okButton").PerformClick());
                Start(recorder, form => Menu(form, "&Recording", "&Play").PerformClick());
                Box("Run completed in", DialogResult.OK);
                Thread.Sleep(1000);
                Assert.Null(OpenBox());

                // Record again, and the save it asks for is given up in the file chooser.
                Start(recorder, form => Menu(form, "&Recording", "&Record").PerformClick());
                Box("Save changes to", DialogResult.Yes);
                Box("Do you want to password protect", DialogResult.No);
                ChooseFile("", "cancelButton");
                Thread.Sleep(500);
                Start(recorder, form => Menu(form, "&Recording", "&Play").PerformClick());
                Box("Run completed in", DialogResult.OK);
                Thread.Sleep(1000);
                Assert.Null(OpenBox());
            });
            Assert.Equal("Shop", Recording2XML.FromXML(XElement.Load(saved)).Steps.Single().Name);
        }

        /// <summary>
        /// New on an opened, changed recording: Cancel leaves the recording, its timeline and its
        /// file as they were; Yes plays it and saves it to that file, then starts anew.
        /// </summary>
        [Fact]
        public void NewCancelledKeepsTheRecordingAndYesSavesItToItsFile()
        {
            string file = Path.Combine(folder, "shop.recording");
            Run(recorder =>
            {
                RecordShop(recorder, 1);
                Start(recorder, form => Menu(form, "&File", "&Save").PerformClick());
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Shop?", DialogResult.No);
                ChooseFile(file);
                Start(recorder, form => Menu(form, "&File", "&Open...").PerformClick());
                ChooseFile(file);
                Rename(recorder, n => n.Tag is Recording, "Renamed");
                Start(recorder, form => Menu(form, "&File", "&New Recording").PerformClick());
                Box("Save changes to 'Renamed' before starting a new recording?", DialogResult.Cancel);
                Assert.False(recorder.Do(form => Field<SplitContainer>(form, "splitContainer").Panel2Collapsed)); // the timeline stays
                Assert.Equal("Renamed", Recording(recorder).Name);

                Start(recorder, form => Menu(form, "&File", "&New Recording").PerformClick());
                Box("Save changes to 'Renamed' before starting a new recording?", DialogResult.Yes);
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Renamed?", DialogResult.No);
                WaitFor(() => Recording(recorder).IsEmpty); // no file chooser
            });
            Assert.Equal("Renamed", Recording2XML.FromXML(XElement.Load(file)).Name);
        }

        /// <summary>
        /// Save As to one file, then to another; a new recording's Save given up in the file
        /// chooser writes no file, so the first keeps its recording. The second, opened and
        /// changed, keeps its file through Record > Cancel: Save writes it, with no chooser.
        /// </summary>
        [Fact]
        public void SaveCancelledWritesOverNoOtherRecording()
        {
            string first = Path.Combine(folder, "first.recording"), second = Path.Combine(folder, "second.recording");
            Run(recorder =>
            {
                RecordShop(recorder, 2);
                Start(recorder, form => Menu(form, "&File", "Save &As...").PerformClick());
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Shop?", DialogResult.No);
                ChooseFile(first);
                Start(recorder, form => Menu(form, "&File", "Save &As...").PerformClick());
                Box("Do you want to password protect Shop?", DialogResult.No);
                ChooseFile(second);

                RecordShop(recorder, 1);
                Start(recorder, form => Menu(form, "&File", "&Save").PerformClick());
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Shop?", DialogResult.No);
                ChooseFile("", "cancelButton");
                recorder.WaitForIdle();

                Start(recorder, form => Menu(form, "&File", "&Open...").PerformClick());
                Box("Save changes to", DialogResult.No);
                ChooseFile(second);
                Assert.Equal("Shop", recorder.Do(form => Field<Label>(form, "lblRecordingTitle").Text)); // the monitoring title
                Rename(recorder, n => n.Tag is Recording, "Renamed");
                Start(recorder, form => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Field<Control>(form, "recordRecorderToolbarButton"), new object[] { EventArgs.Empty }));
                Box("Save changes to 'Renamed' before starting a new recording?", DialogResult.Cancel);
                Start(recorder, form => Menu(form, "&File", "&Save").PerformClick());
                Box("Run completed in", DialogResult.OK);
                Box("Do you want to password protect Renamed?", DialogResult.No);
                WaitFor(() => !Recording(recorder).NeedSave); // no file chooser
            });
            Assert.Equal(2, Recording2XML.FromXML(XElement.Load(first)).Steps.Count());
            Assert.Equal("Renamed", Recording2XML.FromXML(XElement.Load(second)).Name);
        }

        /// <summary>Edit > Undo takes back the last recorded step and Edit > Redo brings it back.</summary>
        [Fact]
        public void UndoAndRedoRecordingEdits()
        {
            Run(recorder =>
            {
                RecordShop(recorder, 2);
                Assert.Single(Recording(recorder).Steps.First().Actions.OfType<ActionClick>()); // the link clicked once
                Assert.True(recorder.Do(form => Menu(form, "&Edit", "&Undo").Enabled && !Menu(form, "&Edit", "&Redo").Enabled));
                recorder.Do(form => Menu(form, "&Edit", "&Undo").PerformClick());
                Assert.Equal(new[] { "Shop" }, Recording(recorder).Steps.Select(s => s.Name));
                Assert.True(recorder.Do(form => Menu(form, "&Edit", "&Redo").Enabled));
                recorder.Do(form => Menu(form, "&Edit", "&Redo").PerformClick());
                Assert.Equal(new[] { "Shop", "Basket" }, Recording(recorder).Steps.Select(s => s.Name));
                WaitFor(() => recorder.Do(form => TimelineNodes(form).Count(n => n.Tag is RecordingStep)) == 2);
            });
        }

        /// <summary>
        /// In the timeline a person renames the recording and a step, edits the typed password
        /// (masked) and the verify text, and deletes a step and an action.
        /// </summary>
        [Fact]
        public void TimelineEditsChangeTheRecording()
        {
            Run(recorder =>
            {
                Rename(recorder, n => n.Tag is Recording, "Renamed");
                Rename(recorder, n => n.Tag is RecordingStep, "Entry");

                Timeline(recorder, n => n.Tag is ActionTextWrite, "&Edit");
                string shown = null;
                var masked = Dialog<EditForm>(d =>
                {
                    shown = d.EditValue;
                    d.EditValue = "n3w";
                    d.AcceptButton.PerformClick();
                }).IsPassword;
                Assert.True(masked);
                Assert.Equal("s3cret", shown);
                Timeline(recorder, n => n.Tag is ActionVerifyContent, "&Edit");
                Dialog<VerifyContentDialog>(d =>
                {
                    d.TextToVerify = "Thanks";
                    Field<Button>(d, "okButton").PerformClick();
                });
                WaitFor(() => recorder.Do(form => TimelineNodes(form).Any(n => n.Text == "Verify that page contains 'Thanks'")));

                Timeline(recorder, n => n.Tag is ActionVerifyContent, "&Delete");
                Box("Do you really want to remove selected action?", DialogResult.Yes);
                Timeline(recorder, n => n.Tag is RecordingStep && ((RecordingStep)n.Tag).Name == "Basket", "&Delete");
                Box("Do you really want to remove selected step?", DialogResult.Yes);

                WaitFor(() => recorder.Do(form => TimelineNodes(form).Count()) == 4);
                var recording = Recording(recorder);
                var actions = recording.Steps.Single().Actions.ToList();
                Assert.Equal("Renamed", recording.Name);
                Assert.Equal("Entry", recording.Steps.Single().Name);
                Assert.Equal("n3w", actions.OfType<ActionTextWrite>().Single().Text);
                Assert.Empty(actions.OfType<ActionVerifyContent>());
                Assert.Contains(recorder.Do(form => TimelineNodes(form).Select(n => n.Text).ToList()), t => t.StartsWith("Type '********'"));
                Assert.True(recording.NeedSave);
            }, WriteRecording("Shop", null));
        }

        private TestSite site;

        /// <summary>
        /// Writes a recording of the pages Shop (navigate, a typed password, a verify text) and
        /// Basket as the recorder's file format does.
        /// </summary>
        private string WriteRecording(string name, string password)
        {
            var field = new ElementIdentification("INPUT");
            field.Attributes.Add(new ElementAttribute("type", "password"));
            var recording = new Recording { Name = name };
            recording.AddAction(new ActionNavigate("Shop", "http://127.0.0.1/Shop"));
            recording.AddAction(new ActionTextWrite(field, "s3cret", -1));
            recording.AddAction(new ActionVerifyContent("Welcome", true));
            recording.AddAction(new ActionNavigate("Basket", "http://127.0.0.1/Basket"));
            var path = Path.Combine(folder, name + ".recording");
            Recording2XML.ToXML(recording, password != null, password).Save(path);
            return path;
        }

        /// <summary>Records the first pages through the window (address, Record, the Next links, Stop) as Shop.</summary>
        private void RecordShop(RecorderProcess recorder, int pages)
        {
            Start(recorder, form =>
            {
                Field<Control>(form, "addressBox").Text = site.Url + Pages[0];
                Menu(form, "&Recording", "&Record").PerformClick();
            });
            foreach (var page in Pages.Take(pages))
            {
                WaitFor(() => recorder.Do(form => BrowserOf(form) != null && !BrowserOf(form).Busy && BrowserOf(form).DocumentTitle == page));
                if (page != Pages[pages - 1])
                    Start(recorder, form => BrowserOf(form).ClickElement(((WebBrowserObject)BrowserOf(form).WebbrowserObject).HtmlDocument.Elements.First(e => e.tagName == "A")));
            }
            WaitFor(() => Recording(recorder).Steps.Count() == pages);
            Start(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick());
            Dialog<NameDialog>(d =>
            {
                Field<TextBox>(d, "nameTextBox").Text = "Shop";
                Field<Button>(d, "okButton").PerformClick();
            });
            WaitFor(() => Recording(recorder).Name == "Shop");
        }

        /// <summary>The run results the player has reported to the window (its console lists each).</summary>
        private static int Reports(RecorderProcess recorder)
        {
            return recorder.Do(form => Field<TextBox>(form, "consoleBox").Text.Split(new[] { "Run completed" }, StringSplitOptions.None).Length);
        }

        private static void Password(PasswordDialog dialog, string password, string confirm)
        {
            Field<TextBox>(dialog, "passwordBox").Text = password;
            Field<TextBox>(dialog, "confirmBox").Text = confirm;
            Field<Button>(dialog, "okButton").PerformClick();
        }

        private void Run(Action<RecorderProcess> body, params string[] args)
        {
            UIUtilities.SupressMessage = false;
            IESecurityHandler.EnsureIESecuritySettings(RecorderConfiguration.Instance.UserIESecuritySettings); // the start-up question was answered before
            foreign = Ui.OpenForms(); // what an earlier test left open is none of this one's
            using (site = new TestSite(Serve))
            {
                var recorder = new RecorderProcess(args);
                try
                {
                    body(recorder);
                }
                finally
                {
                    // Quit, leaving unsaved changes unsaved (and closing what a failed test left open).
                    for (int i = 0; i < 100 && !recorder.WaitForExit(0); i++)
                    {
                        var box = OpenBox();
                        var dialog = Forms().FirstOrDefault(f => !(f is MainForm) && f != box);
                        if (box != null)
                            Click(box, box.Controls.OfType<Button>().Any(c => c.Text == "No") ? DialogResult.No : DialogResult.OK);
                        else if (dialog != null)
                            dialog.BeginInvoke((Action)(() => dialog.Close()));
                        else if (i % 20 == 0)
                            Start(recorder, form => Menu(form, "&File", "E&xit").PerformClick());
                        Thread.Sleep(100);
                    }
                    recorder.Dispose();
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Thread.Sleep(pageDelayMs);
            int page = Array.IndexOf(Pages, context.Request.Url.AbsolutePath.Trim('/'));
            if (page < 0) context.Response.StatusCode = 404;
            else TestSite.Send(context, "<html><head><title>" + Pages[page] + "</title></head><body><p>Welcome</p>"
                + (page + 1 < Pages.Length ? "<a href=\"/" + Pages[page + 1] + "\">Next</a>" : "") + "</body></html>");
        }

        #region Person at the window

        private static void Start(RecorderProcess recorder, Action<MainForm> job)
        {
            recorder.Form.BeginInvoke(job, recorder.Form);
        }

        private static RecordingSequence Recording(RecorderProcess recorder)
        {
            return recorder.Do(form => Field<RecordingSequence>(form, "recording"));
        }

        private static TreeViewExt Tree(MainForm form)
        {
            return Field<TreeViewExt>(Field<RecordingSequenceView>(form, "recordingSequenceView"), "_tree");
        }

        private static IEnumerable<TreeNode> TimelineNodes(MainForm form)
        {
            var nodes = Tree(form).Nodes.Cast<TreeNode>().ToList();
            for (int i = 0; i < nodes.Count; i++) nodes.AddRange(nodes[i].Nodes.Cast<TreeNode>());
            return nodes;
        }

        /// <summary>
        /// Once the timeline has caught up with the last change (it rebuilds on a timer),
        /// right-clicks the node and presses the item of the menu that opens.
        /// </summary>
        private static void Timeline(RecorderProcess recorder, Func<TreeNode, bool> node, string item)
        {
            WaitFor(() => recorder.Do(form => !Field<System.Windows.Forms.Timer>(Field<RecordingSequenceView>(form, "recordingSequenceView"), "refreshTreeTimer").Enabled));
            Start(recorder, form =>
            {
                var bounds = TimelineNodes(form).First(node).Bounds;
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Tree(form), new object[] { new MouseEventArgs(MouseButtons.Right, 1, bounds.X + 2, bounds.Y + 2, 0) });
                var menu = Field<ContextMenuStrip>(Field<RecordingSequenceView>(form, "recordingSequenceView"), "timeLineContextMenuStrip");
                menu.Close();
                menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == item).PerformClick();
            });
        }

        /// <summary>Edit in the node's menu, the new label typed into the box that opens, and Enter.</summary>
        private static void Rename(RecorderProcess recorder, Func<TreeNode, bool> node, string label)
        {
            Timeline(recorder, node, "&Edit");
            recorder.Do(form =>
            {
                Tree(form).Controls.OfType<TextBox>().Single(b => b.Visible).Text = label;
                Tree(form).SelectedNode.EndEdit(false);
            });
            WaitFor(() => recorder.Do(form => TimelineNodes(form).Any(n => n.Text.EndsWith(label))));
        }

        /// <summary>Waits for the open dialog of type T (no message box over it) and acts on it.</summary>
        private static T Dialog<T>(Action<T> act) where T : Form
        {
            T dialog = null;
            WaitFor(() => OpenBox() == null && (dialog = Forms().OfType<T>().FirstOrDefault()) != null);
            Act(dialog, act);
            return dialog;
        }

        /// <summary>Acts on the form's thread; returns when the act is done or has opened a message box.</summary>
        private static void Act<T>(T form, Action<T> act) where T : Form
        {
            var done = form.BeginInvoke(act, form);
            WaitFor(() => done.IsCompleted || OpenBox() != null);
        }

        /// <summary>Waits for a message box, checks its text begins as expected and presses the button.</summary>
        private static void Box(string text, DialogResult button)
        {
            Form box = null;
            WaitFor(() => (box = OpenBox()) != null);
            Assert.StartsWith(text, BoxText(box));
            Click(box, button);
            WaitFor(() => !box.Visible);
        }

        private static string BoxText(Form box)
        {
            return Field<string>(box, "msgbox_text");
        }

        private static List<Form> foreign = new List<Form>();

        /// <summary>The visible windows of this test's recorder.</summary>
        private static IEnumerable<Form> Forms()
        {
            return Ui.OpenForms().Where(f => f.Visible && !foreign.Contains(f)).ToList();
        }

        private static Form OpenBox()
        {
            return Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
        }

        private static void Click(Form box, DialogResult button)
        {
            box.BeginInvoke((Action)(() => box.Controls.OfType<Button>().First(b => b.Text == button.ToString()).PerformClick()));
        }

        /// <summary>Types the path into the open file dialog and presses its Save/Open button (or the one named).</summary>
        private static void ChooseFile(string path, string button = "openSaveButton")
        {
            Form dialog = null;
            WaitFor(() => (dialog = Forms().FirstOrDefault(f => f.GetType().Name == "DialogForm")) != null);
            var owner = Field<FileDialog>(dialog, "owner");
            dialog.BeginInvoke((Action)(() =>
            {
                Field<ComboBox>(owner, "fileNameComboBox").Text = path;
                Field<Button>(owner, button).PerformClick();
            }));
            WaitFor(() => !dialog.Visible);
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out; open: " + string.Join(", ", Forms().Select(f => f == OpenBox() ? BoxText(f) : f.GetType().Name)));
                Thread.Sleep(50);
            }
        }

        #endregion
    }
}
