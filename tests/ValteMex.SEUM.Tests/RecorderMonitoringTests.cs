using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using csExWB;
using mshtml;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Native;
using ValteMex.SEUM.Common.XMLPersistence;
using ValteMex.SEUM.Recorder;
using Xunit;
using static ValteMex.SEUM.Tests.Ui;

namespace ValteMex.SEUM.Tests
{
    /// <summary>The recorder's monitoring, browser dialogs, results, help and start-up jobs, run from its main window.</summary>
    public class RecorderMonitoringTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "monitoring-" + Guid.NewGuid().ToString("N"));

        public RecorderMonitoringTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            UIUtilities.SupressMessage = false;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Monitoring left on with an interval under the minimum restarts on the fallback interval
        /// (one minute); the tab refuses an interval under the minimum, plays the recording in a
        /// loop with the countdown to the next playback, lists each playback with its status icon,
        /// shows a played step's details and plays at once on Play Now.
        /// </summary>
        [Fact]
        public void MonitoringLoopsPlaybackAndListsTheHistory()
        {
            var hits = 0;
            Settings["LoopPlaying"] = true;
            Settings["LoopInterval"] = 0.5;
            Settings.Save();
            try
            {
                using (var site = new TestSite(c =>
                {
                    if (Interlocked.Increment(ref hits) == 3) Thread.Sleep(2500);
                    TestSite.Send(c, "<html><head><title>Shop</title></head><body><p>Hello</p></body></html>");
                }))
                using (var answers = new Answerer((form, text) => form.Text == "Start Monitoring" ? "Yes" : null))
                using (var recorder = new RecorderProcess(SaveRecording("Shop", new ActionNavigate("Shop", site.Url))))
                {
                    var time = Control<TextBox>(recorder.Form, "tbTime");
                    var next = Control<Label>(recorder.Form, "lblNextPolling");
                    var history = Control<ListView>(recorder.Form, "lstViewStatus");
                    Wait(() => recorder.Do(f => history.Items.Count) == 1);
                    Assert.Equal("1", recorder.Do(f => time.Text));
                    Wait(() => Regex.IsMatch(recorder.Do(f => next.Text), @"^Playback # 2 starts in: 00:00:5\d$"));

                    // An application setting (no config sets it in the tests' host): 6 s, so that the loop repeats within the test.
                    Settings["MinimumLoopInterval"] = 6UL;
                    recorder.Do(f => Control<TabControl>(f, "mainTabControl").SelectedIndex = 1);
                    recorder.Form.BeginInvoke((Action)(() => time.Text = "0.05"));
                    Wait(() => answers.Saw("Invalid time") == 2 && recorder.Do(f => time.Text) == "1");
                    recorder.Do(f => time.Text = "0.1");
                    Wait(() => recorder.Do(f => history.Items.Count) == 2, 30);

                    recorder.Do(f => Control<CheckBox>(f, "chbLoop").Checked = false);
                    recorder.Form.BeginInvoke((Action)(() => Control<Button>(recorder.Form, "playBtn").PerformClick()));
                    Wait(() => recorder.Do(f => history.Items.Count) == 3);
                    var rows = recorder.Do(f => history.Items.Cast<ListViewItem>().Select(i => i.ImageIndex + " " + i.ToolTipText).ToArray());
                    Assert.Equal(new[] { "0 Thesholds Calculated", "2 OK", "1 Warning" }, rows);

                    var details = recorder.Do(f =>
                    {
                        history.Items[1].Selected = true;
                        var steps = RecorderProcess.Find<TreeView>(Control<RecordingSequenceView>(f, "recordingSequenceViewSteps"));
                        var bounds = steps.Nodes[0].Nodes[0].Bounds;
                        Raise(steps, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 2, bounds.Y + 2, 0));
                        var popup = Field<ToolStripDropDown>(steps.Parent, "popup");
                        var shown = popup.Visible;
                        popup.Close();
                        return shown + " " + string.Join("|", Texts(((ToolStripControlHost)popup.Items[0]).Control));
                    });
                    Assert.Matches(@"^True (\d+(\.\d+)? sec\|){2}Critical\|\d+(\.\d+)? sec\|Warning\|\d+(\.\d+)? sec\|Typical value\|.*\|OK\|$", details);
                    Assert.Equal(1, answers.Saw(UIUtilities.ApplicationName + ": Run completed in "));
                }
            }
            finally
            {
                Settings["LoopPlaying"] = false;
                Settings["LoopInterval"] = 5.0;
                Settings["LoopIntervalValue"] = 60;
                Settings["LastFile"] = string.Empty;
                Settings.Save();
            }
        }

        /// <summary>
        /// The interval typed just before the window closes is checked at the close (its check waits
        /// for the typing to pause): text that is no interval saves the last valid one.
        /// </summary>
        [Fact]
        public void ClosingWhileTheIntervalIsTypedSavesAValidOne()
        {
            try
            {
                using (var recorder = StartQuietly())
                {
                    var time = Control<TextBox>(recorder.Form, "tbTime");
                    recorder.Do(f => time.Text = "7");
                    recorder.Do(f =>
                    {
                        Raise(time, "OnKeyPress", new KeyPressEventArgs('!'));
                        time.Text = "7!";
                        f.Close();
                    });
                    Assert.True(recorder.WaitForExit(20), "the recorder did not close");
                }
                Assert.Equal(7.0, Settings["LoopInterval"]);
            }
            finally
            {
                Settings["LoopInterval"] = 5.0;
                Settings.Save();
            }
        }

        /// <summary>
        /// While recording, an HTTP login (AuthenticationDialog), a confirm and a MsgBox with the
        /// button chosen, a file download with its name and size checks and maximum size (FileDownloadDialog) and a
        /// file upload (the file chooser, then its backup) become actions; the recording plays them
        /// back to the site (the download with its ProgressDialog), and a later confirm is the person's again.
        /// </summary>
        [Fact]
        public void BrowserDialogsWhileRecordingBecomeActionsThatPlayBack()
        {
            var upload = Path.Combine(folder, "report.txt");
            File.WriteAllText(upload, "monthly report");
            using (var site = new TestSite(Serve))
            using (var answers = new Answerer((form, text) =>
            {
                if (form is AuthenticationDialog)
                {
                    Field<TextBox>(form, "userNameTextBox").Text = "alice";
                    Field<TextBox>(form, "passwordTextBox").Text = "secret";
                }
                if (form is FileDownloadDialog)
                {
                    Field<CheckBox>(form, "sizeCheckBox").Checked = true;
                    Field<ComboBox>(form, "fileSizeUnitsComboBox").SelectedItem = "KB";
                    Field<TextBox>(form, "sizeTextBox").Text = "2";
                    var max = Field<CheckBox>(form, "maxDownloadSizeCheckBox");
                    if (max.Enabled) // as a person can tick it
                    {
                        max.Checked = true;
                        Field<ComboBox>(form, "maxDownloadSizeUnitsComboBox").SelectedItem = "KB";
                        Field<TextBox>(form, "maxDownloadSizeTextBox").Text = "2";
                    }
                }
                if (form is NameDialog) Field<TextBox>(form, "nameTextBox").Text = "Dialogs";
                if (form.GetType().Name == "DialogForm") return ChooseFile(form, upload);
                return form.Text == "Message from webpage" ? (text == "Delete it?" ? "OK" : "Retry") : null;
            }))
            using (var recorder = StartQuietly())
            {
                recorder.Do(f =>
                {
                    Control<Control>(f, "addressBox").Text = site.Url;
                    Menu(f, "&Recording", "&Record").PerformClick();
                });
                WaitForPage(recorder, "Home");
                Click(recorder, "open");
                WaitForPage(recorder, "Secret");
                Click(recorder, "again");
                Click(recorder, "del");
                WaitForPage(recorder, "Deleted");
                Click(recorder, "get");
                Wait(() => recorder.Do(f => Field<RecordingSequence>(f, "recording").Steps.SelectMany(st => st.Actions).OfType<ActionFileDownload>().Any()));
                Click(recorder, "doc");
                Wait(() => File.Exists(recorder.Do(f => Field<RecordingSequence>(f, "recording").Steps.SelectMany(st => st.Actions).OfType<ActionFileUpload>().Select(a => a.BackupFullName).FirstOrDefault())));
                Click(recorder, "send");
                WaitForPage(recorder, "Sent");
                recorder.Do(f => Menu(f, "&Recording", "&Stop").PerformClick());

                var actions = recorder.Do(f => Field<RecordingSequence>(f, "recording").Steps.SelectMany(st => st.Actions).ToArray());
                Assert.Equal("Dialogs", recorder.Do(f => Field<RecordingSequence>(f, "recording").Name));
                Assert.Contains(actions.OfType<ActionAuthenticate>(), a => a.Username == "alice" && a.Password == "secret" && !a.Cancel);
                Assert.Equal(new[] { 4, 1 }, actions.OfType<ActionHandleDialog>().Select(a => a.Result));
                Assert.Contains(actions.OfType<ActionFileDownload>(), a => a.UseFileName && a.FileName == "report.zip" && a.UseFileSize && a.FileSize == 2048 && a.DownloadFile
                    && a.UseMaxDownloadSize && a.MaxDownloadSize == 2048);
                var backup = actions.OfType<ActionFileUpload>().Single(a => a.FullName == upload).BackupFullName;
                Assert.Equal("monthly report", File.ReadAllText(backup));

                var played = site.Requests.Length;
                uploaded = null;
                recorder.Do(f => Menu(f, "&Recording", "&Play").PerformClick());
                Wait(() => answers.Saw(UIUtilities.ApplicationName + ": Run completed") == 1, 30);
                Assert.Equal(new[] { "/", "/secret", "/deleted", "/report.zip", "/upload" }, site.Requests.Skip(played).Select(r => r.Split('?')[0]).Distinct());
                Assert.Contains("name=\"doc\"; filename=\"report.txt\"\r\nContent-Type: application/octet-stream\r\n\r\nmonthly report\r\n", uploaded);
                Assert.Equal(1, answers.Saw("Downloading file: "));
                Assert.Equal(2, answers.Saw("Message from webpage: "));

                // After the run the page's confirm is the person's again.
                recorder.Do(f =>
                {
                    Control<Control>(f, "addressBox").Text = site.Url + "secret";
                    Raise(Control<Control>(f, "goRecorderToolbarButton"), "OnClick", EventArgs.Empty);
                });
                WaitForPage(recorder, "Secret");
                Click(recorder, "del");
                Wait(() => answers.Saw("Message from webpage: Delete it?") == 2);
            }
        }

        /// <summary>
        /// A played recording's results stay on disk when their upload (to the address the code
        /// names, unreachable here) fails, as the marketing image's load does, leaving the run and
        /// the window undisturbed; Send Results packs the saved result files into the file chosen
        /// and removes them, and with none left says so.
        /// </summary>
        [Fact]
        public void SendResultsPacksTheResultsOfRunsWhoseUploadFailed()
        {
            var packed = Path.Combine(folder, "results.zip");
            using (var site = new TestSite(c => TestSite.Send(c, "<html><head><title>Shop</title></head><body><p>Hello</p></body></html>")))
            using (var answers = new Answerer((form, text) => form.GetType().Name == "DialogForm" ? ChooseFile(form, packed) : null))
            using (var recorder = StartQuietly(SaveRecording("Shop", new ActionNavigate("Shop", site.Url))))
            {
                var before = Directory.Exists(ResultsHelper.SequenceResultsFolderPath) ? Directory.GetFiles(ResultsHelper.SequenceResultsFolderPath) : new string[0];
                recorder.Do(f => Menu(f, "&Recording", "&Play").PerformClick());
                Wait(() => answers.Saw(UIUtilities.ApplicationName + ": Run completed") == 1);
                string result = null;
                Wait(() => (result = Directory.GetFiles(ResultsHelper.SequenceResultsFolderPath, "*.zip").Except(before).FirstOrDefault()) != null);
                Thread.Sleep(1000); // the upload has failed by then
                Assert.True(File.Exists(result));
                Assert.False(recorder.Do(f => Control<Panel>(f, "marketingPanel").Visible));
                Assert.Equal(1, answers.Saw(""));

                recorder.Do(f => Menu(f, "&File", "Send &Results...").PerformClick());
                Assert.Equal(1, answers.Saw(UIUtilities.ApplicationName + ": Please email the file \n\n " + packed + " \n\n to "));
                Assert.False(File.Exists(result));
                using (var zip = new ZipFile(packed))
                    Assert.Contains(zip.Cast<ZipEntry>(), entry => entry.Name == "RecorderResults/" + Path.GetFileName(result));

                recorder.Do(f => Menu(f, "&File", "Send &Results...").PerformClick());
                Assert.Equal(1, answers.Saw(UIUtilities.ApplicationName + ": There are currently no results to send."));
            }
        }

        /// <summary>
        /// Help > About shows the program's name and version and closes on a click; Help opens
        /// the help file and User Forum the forum's address, which can't be opened here (no file,
        /// no program for addresses): both fail quietly and the window goes on.
        /// </summary>
        [Fact]
        public void AboutHelpAndForumFromTheHelpMenu()
        {
            string about = null;
            using (var answers = new Answerer((form, text) =>
            {
                if (form.GetType().Name != "AboutDialog") return null;
                about = string.Join("|", Texts(form));
                Raise(form, "OnClick", EventArgs.Empty);
                return null;
            }))
            using (var recorder = StartQuietly())
            {
                recorder.Do(f => Menu(f, "&Help", "&About").PerformClick());
                Assert.Equal(1, answers.Saw("About Web Transaction Watcher: "));
                Assert.Equal("|1.0.0.0|Version:|Web Transaction Watcher", about);

                recorder.Do(f => Menu(f, "&Help", "&Help").PerformClick());
                recorder.Do(f => Menu(f, "&Help", "User &Forum").PerformClick());
                Assert.Equal(1, answers.Saw("")); // no other window opened
                Assert.Equal(UIUtilities.ApplicationName, recorder.Do(f => f.Text));
            }
        }

        /// <summary>
        /// At start the recorder asks to lower IE's security settings, to stop a document type's
        /// browser integration and to set the cookie privacy of the Windows host to the
        /// recommended template, and does so on Yes; declining the cookie fix offers to stop that
        /// question, which then is not asked again. The TopMost and start-with-Windows settings
        /// make the window topmost and put the recorder in the user's Run key.
        /// </summary>
        [Fact]
        public void StartUpChecksFixWhatThePersonAgreesTo()
        {
            const string zone = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3";
            const string acrobat = @"Software\Adobe\Acrobat Reader";
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (var key = Registry.CurrentUser.CreateSubKey(zone)) key.SetValue("1200", 3);
            Registry.CurrentUser.CreateSubKey(acrobat + @"\11.0").Close();
            using (var key = Registry.CurrentUser.CreateSubKey(run)) key.DeleteValue("ValteMex WTW", false);
            WinInet.SetCookiesPrivacyTemplate(PrivacyTemplate.PRIVACY_TEMPLATE_HIGH);
            Settings["TopMost"] = true;
            Settings["StartOnWindows"] = true;
            var fixCookies = "Yes";
            try
            {
                using (var answers = new Answerer((form, text) => text.StartsWith("Your privacy settings") ? fixCookies : text.StartsWith("Your Windows Internet Explorer security")
                    || text.StartsWith("These document types are integrated") || text.StartsWith("Do you want to supress warning") ? "Yes" : null))
                {
                    using (var recorder = new RecorderProcess())
                    {
                        // The window shows while its start-up checks still ask (in Load, which Mono's Exit must not cut short).
                        Wait(() => recorder.Do(f => f.TopMost));
                        recorder.WaitForIdle();
                    }
                    foreach (var question in new[] { "Your Windows Internet Explorer security", "These document types are integrated", "Your privacy settings" })
                        Assert.Equal(1, answers.Saw(UIUtilities.ApplicationName + ": " + question));
                    using (var key = Registry.CurrentUser.OpenSubKey(zone)) Assert.Equal(0, key.GetValue("1200"));
                    using (var key = Registry.CurrentUser.OpenSubKey(acrobat + @"\11.0\Originals")) Assert.Equal(0, key.GetValue("bBrowserIntegration"));
                    using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal("\"" + typeof(MainForm).Assembly.Location + "\"", key.GetValue("ValteMex WTW"));
                    Assert.Equal(PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM, WinInet.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_THIRD_PARTY));

                    WinInet.SetCookiesPrivacyTemplate(PrivacyTemplate.PRIVACY_TEMPLATE_HIGH);
                    fixCookies = "No";
                    using (var recorder = new RecorderProcess())
                    {
                        Wait(() => (bool)Settings["SupressCookiesWarning"]);
                        recorder.WaitForIdle();
                    }
                    new RecorderProcess().Dispose();
                    Assert.Equal(1, answers.Saw(UIUtilities.ApplicationName + ": Do you want to supress warning"));
                    Assert.Equal(2, answers.Saw(UIUtilities.ApplicationName + ": Your privacy settings"));
                    Assert.Equal(PrivacyTemplate.PRIVACY_TEMPLATE_HIGH, WinInet.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_FIRST_PARTY));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(acrobat, false);
                using (var key = Registry.CurrentUser.CreateSubKey(run)) key.DeleteValue("ValteMex WTW", false);
                WinInet.SetCookiesPrivacyTemplate(PrivacyTemplate.PRIVACY_TEMPLATE_MEDIUM);
                Settings["TopMost"] = false;
                Settings["StartOnWindows"] = false;
                Settings["SupressCookiesWarning"] = false;
                Settings.Save();
            }
        }

        /// <summary>
        /// Help > Network Requests opens the window that lists the browser's requests; Help >
        /// Debug Console shows the console, whose source command writes the page's source to a file
        /// (a path it can't write, or none, is told in the console).
        /// </summary>
        [Fact]
        public void NetworkRequestsWindowAndDebugConsoleOpenFromTheMenu()
        {
            var source = Path.Combine(folder, "page.html");
            const string page = "<html><head><title>Shop</title></head><body><p>Hello</p></body></html>";
            using (var site = new TestSite(c => TestSite.Send(c, page)))
            using (var recorder = StartQuietly())
            {
                recorder.Do(f => Menu(f, "&Help", "Network &Requests").PerformClick());
                recorder.Do(f =>
                {
                    Control<Control>(f, "addressBox").Text = site.Url + "shop";
                    Raise(Control<Control>(f, "goRecorderToolbarButton"), "OnClick", EventArgs.Empty);
                });
                WaitForPage(recorder, "Shop");
                var requests = Ui.OpenForms().OfType<NetworkRequestsWindow>().Single();
                Wait(() => recorder.Do(f => RecorderProcess.Find<DataGridView>(requests).Rows.Cast<DataGridViewRow>().Any(r => Equals(r.Cells[5].Value, site.Url + "shop"))));

                recorder.Do(f =>
                {
                    Menu(f, "&Help", "Debug &Console").PerformClick();
                    var console = Control<TextBox>(f, "consoleBox");
                    Assert.True(console.Visible);
                    console.Text = "source " + source;
                    Raise(console, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    console.AppendText("\nsource " + Path.Combine(folder, "none", "page.html"));
                    Raise(console, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    Assert.Contains("Could not find a part of the path", console.Text);
                    console.AppendText("\nsource");
                    Raise(console, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    Assert.EndsWith("Unknown command!", console.Text);
                });
                Assert.Equal(page, File.ReadAllText(source));
            }
        }

        /// <summary>Fills the file dialog's name and gives its Open or Save button.</summary>
        private static string ChooseFile(Form dialog, string path)
        {
            var chooser = Field<object>(dialog, "owner");
            Field<ComboBox>(chooser, "fileNameComboBox").Text = path;
            return Field<Button>(chooser, "openSaveButton").Text.Replace("&", "");
        }

        /// <summary>The body of the last form posted to /upload.</summary>
        private static string uploaded;

        private static void Serve(HttpListenerContext context)
        {
            switch (context.Request.Url.AbsolutePath)
            {
                case "/":
                    TestSite.Send(context, "<html><head><title>Home</title></head><body><form action=\"/secret\"><input type=\"submit\" name=\"open\" value=\"Secret\"></form></body></html>");
                    break;
                case "/secret":
                    if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret")))
                    {
                        context.Response.StatusCode = 401;
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"shop\"");
                        break;
                    }
                    TestSite.Send(context, "<html><head><title>Secret</title></head><body><form action=\"/deleted\">"
                        + "<input type=\"button\" name=\"again\" value=\"Again\" onclick='MsgBox(\"Try again?\", 5)'>"
                        + "<input type=\"submit\" name=\"del\" value=\"Delete\" onclick=\"return confirm('Delete it?')\"></form></body></html>");
                    break;
                case "/deleted":
                    TestSite.Send(context, "<html><head><title>Deleted</title></head><body><form action=\"/report.zip\"><input type=\"submit\" name=\"get\" value=\"Report\"></form>"
                        + "<form action=\"/upload\" method=\"post\" enctype=\"multipart/form-data\"><input type=\"file\" name=\"doc\"><input type=\"submit\" name=\"send\" value=\"Send\"></form></body></html>");
                    break;
                case "/report.zip":
                    // Slowly, so that the download's progress shows.
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=report.zip");
                    context.Response.ContentLength64 = 2048;
                    context.Response.OutputStream.Write(new byte[1024], 0, 1024);
                    context.Response.OutputStream.Flush();
                    Thread.Sleep(500);
                    context.Response.OutputStream.Write(new byte[1024], 0, 1024);
                    break;
                case "/upload":
                    using (var reader = new StreamReader(context.Request.InputStream)) uploaded = reader.ReadToEnd();
                    TestSite.Send(context, "<html><head><title>Sent</title></head><body><p>Sent</p></body></html>");
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>A person's click on the element of the page shown (see Element); returns when the windows it opened are answered.</summary>
        private static void Click(RecorderProcess recorder, string name, string text = null)
        {
            var done = recorder.Form.BeginInvoke((Action)(() => BrowserOf(recorder.Form).ClickElement(Element(BrowserOf(recorder.Form), name, text))));
            Assert.True(done.AsyncWaitHandle.WaitOne(20000), "the click's windows were not answered");
        }

        private static void WaitForPage(RecorderProcess recorder, string title)
        {
            Wait(() => recorder.Do(f => !BrowserOf(f).Busy && BrowserOf(f).DocumentTitle == title));
        }

        /// <summary>The element of the page shown with the name attribute (or the tag and text) given.</summary>
        private static IHTMLElement Element(cEXWB browser, string name, string text = null)
        {
            var document = ((WebBrowserObject)browser.WebbrowserObject).HtmlDocument;
            return document.Elements.First(e => text == null ? Equals(e.getAttribute("name"), name) : e.tagName == name && e.innerText == text);
        }

        /// <summary>Raises the control's event as its window would (OnClick, OnMouseUp, OnKeyDown...).</summary>
        private static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Starts the recorder with its start-up questions unasked (they are StartUpChecks'), so
        /// that the test acts on a window that has done loading; then its messages show again.
        /// </summary>
        private static RecorderProcess StartQuietly(params string[] args)
        {
            UIUtilities.SupressMessage = true;
            var recorder = new RecorderProcess(args);
            UIUtilities.SupressMessage = false;
            return recorder;
        }

        private string SaveRecording(string name, params ActionBase[] actions)
        {
            var recording = new Recording { Name = name };
            foreach (var action in actions) recording.AddAction(action);
            var path = Path.Combine(folder, name + ".recording");
            Recording2XML.ToXML(recording).Save(path);
            return path;
        }

        private static ApplicationSettingsBase Settings
        {
            get { return (ApplicationSettingsBase)typeof(MainForm).Assembly.GetType("ValteMex.SEUM.Recorder.Properties.Settings").GetProperty("Default").GetValue(null); }
        }

        private static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        private static IEnumerable<string> Texts(Control control)
        {
            return control.Controls.Cast<Control>().Select(c => c.Text);
        }

        private static void Wait(Func<bool> condition, int seconds = 20, [CallerLineNumber] int line = 0)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting at line " + line);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Until disposed, answers each window that opens over the recorder (a message box or a
        /// dialog) on its thread: with the button choose names for it and its message (choose may
        /// fill the window in), else No or OK, which change nothing.
        /// </summary>
        private sealed class Answerer : IDisposable
        {
            private readonly Thread thread;
            private volatile bool done;
            private readonly List<string> seen = new List<string>();
            private readonly HashSet<Form> opened = new HashSet<Form>();

            public Answerer(Func<Form, string, string> choose)
            {
                thread = new Thread(() =>
                {
                    while (!done)
                    {
                        foreach (var form in Ui.OpenForms().Where(f => !(f is MainForm) && f.Visible))
                        {
                            var field = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            var text = field == null ? string.Empty : (string)field.GetValue(form);
                            lock (seen) if (opened.Add(form)) seen.Add(form.Text + ": " + text);
                            try
                            {
                                form.Invoke((Action)(() =>
                                {
                                    var buttons = form.Controls.OfType<Button>().ToArray();
                                    var name = choose(form, text) ?? (buttons.Any(b => b.Text.Replace("&", "") == "No") ? "No" : "OK");
                                    var button = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == name);
                                    if (button != null && form.Visible) button.PerformClick();
                                }));
                            }
                            catch (InvalidOperationException)
                            {
                                // closed meanwhile
                            }
                        }
                        Thread.Sleep(50);
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            /// <summary>How many of the windows that opened read "caption: text" beginning so.</summary>
            public int Saw(string start)
            {
                lock (seen) return seen.Count(s => s.StartsWith(start));
            }

            public void Dispose()
            {
                done = true;
                thread.Join();
            }
        }
    }
}
