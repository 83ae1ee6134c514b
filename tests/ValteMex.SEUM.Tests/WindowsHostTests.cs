/*
 * Four xUnit tests drive a SEUMWebBrowser on a shown form and check its calls into Windows: a key
 * press replayed by WatiNPlayer, the file chooser, the backups of uploaded files with pause and
 * continue, and cookies with privacy templates. WithBrowser runs each body on an STA thread, with
 * a TestSite serving one form page and a FormContext installed so posted callbacks run on that
 * form. Tests read what the site saw (LastRequest, LastCookie) and collect what the browser
 * reports through ActionPerformed. Each body must navigate before it looks up an element, and each
 * FileUploadSelectionStart handler must answer with OnCancelFileUploadSelection or
 * OnFileUploadSelectionEnd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using csExWB;
using mshtml;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Native;
using ValteMex.SEUM.Player.WatiN;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    /// <summary>The code that calls Windows, run on the Windows-host stand-in under SEUMWebBrowser.</summary>
    public class WindowsHostTests
    {
        private const string Page = @"<html><head><title>Host</title></head><body>
<form action=""/sent"" method=""get""><input type=""text"" name=""user""> <input type=""file"" name=""doc""> <input type=""submit"" name=""go"" value=""Send""></form>
</body></html>";

        /// <summary>
        /// The chooser window's title, looked for among the titles NativeMethods.GetOpenWindows
        /// returns.
        /// </summary>
        private const string Chooser = "Choose File to Upload";

        [Fact]
        public void KeyPressPlayedThroughTheKeyboardSimulatorSubmitsTheForm()
        {
            WithBrowser((browser, server) =>
            {
                var user = new ElementIdentification("INPUT");
                // Index 0 at each step picks the first INPUT of the first FORM, which is the text
                // box; the name attribute narrows it further.
                foreach (var step in new[] { "HTML", "BODY", "FORM", "INPUT" }) user.Location.AddChild(step, 0);
                user.Attributes.Add(new ElementAttribute("name", "user"));
                var recording = new Recording { Name = "enter" };
                recording.AddAction(new ActionNavigate("Host", server.Url, true));
                recording.AddAction(new ActionTextWrite(user, "alice", 0));
                recording.AddAction(new ActionKeyPress(user, "{ENTER}"));
                using (var player = new WatiNPlayer())
                {
                    player.Init(browser, browser.FindForm());
                    player.Run(recording, false);
                    // Prefixing "" turns a null LastRequest into an empty string, so StartsWith
                    // doesn't throw before any request has arrived.
                    Ui.WaitFor(() => ("" + server.LastRequest).StartsWith("/sent?user=alice&"));
                }
            });
        }

        [Fact]
        public void FileChooserOfAFileInputIsFilledOrCancelledByTheUploadProcessor()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "upload me");
            WithBrowser((browser, server) =>
            {
                var actions = new List<ActionBase>();
                // One answer per click, in click order: the first click cancels and the second
                // picks the file.
                var choices = new Queue<Action>(new Action[] { browser.OnCancelFileUploadSelection, () => browser.OnFileUploadSelectionEnd(file) });
                var chooserOpenAndHidden = new List<bool>();
                browser.ActionPerformed += (s, e) => actions.Add(e.Object);
                browser.FileUploadSelectionStart += (s, e) =>
                {
                    chooserOpenAndHidden.Add(NativeMethods.GetOpenWindows(false).Values.Contains(Chooser) && !NativeMethods.GetOpenWindows(true).Values.Contains(Chooser));
                    choices.Dequeue()();
                };
                browser.Navigate(server.Url, false);
                var input = (IHTMLInputFileElement)Element(browser, "doc");

                // The click returns once its chooser is closed (as IE's modal one), here by the person's choice.
                browser.InternalBrowser.ClickElement((IHTMLElement)input);
                // A cancelled chooser leaves the input empty.
                Assert.Equal(string.Empty, input.value);
                browser.InternalBrowser.ClickElement((IHTMLElement)input);
                Assert.Equal(file, input.value);
                Assert.Equal(new[] { true, true }, chooserOpenAndHidden);
                Assert.DoesNotContain(Chooser, NativeMethods.GetOpenWindows(false).Values);
                // The upload action arrives asynchronously through ActionPerformed, so wait;
                // Single then also shows that the cancel recorded no upload.
                Ui.WaitFor(() => actions.OfType<ActionFileUpload>().Any());
                var upload = actions.OfType<ActionFileUpload>().Single();
                Assert.Equal(file, upload.FullName);
                Assert.Equal("upload me", File.ReadAllText(upload.BackupFullName));
            });
        }

        [Fact]
        public void BackupPausedAgainWaitsAndABackupEndingAfterALaterOneRecordsItsOwnFile()
        {
            // A pipe stands for a file whose copy is still going on: its backup waits for the text written into it.
            var slow = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // mkfifo makes a named pipe, so reading it blocks until something writes to it.
            Shell("mkfifo " + slow);
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "second");
            WithBrowser((browser, server) =>
            {
                var uploads = new List<ActionFileUpload>();
                // Three clicks, three answers: the pipe, the plain file, then the pipe again.
                var chosen = new Queue<string>(new[] { slow, file, slow });
                browser.ActionPerformed += (s, e) => { if (e.Object is ActionFileUpload) uploads.Add((ActionFileUpload)e.Object); };
                browser.FileUploadSelectionStart += (s, e) => browser.OnFileUploadSelectionEnd(chosen.Dequeue());
                browser.Navigate(server.Url, false);
                var input = Element(browser, "doc");

                // A second file is chosen while the first one's backup goes on; each backup records its own file.
                browser.InternalBrowser.ClickElement(input);
                browser.InternalBrowser.ClickElement(input);
                // The plain file's backup ends first, while the pipe's is still blocked, so only
                // one upload is recorded.
                Ui.WaitFor(() => uploads.Count == 1);
                // Writing to the pipe lets the first backup finish.
                Shell("printf first > " + slow);
                Ui.WaitFor(() => uploads.Count == 2);
                // Uploads are recorded in the order their backups end, each with the file it was
                // chosen for.
                Assert.Equal(new[] { file, slow }, uploads.Select(u => u.FullName));
                Assert.Equal("first", File.ReadAllText(uploads[1].BackupFullName));

                // Cancel on the progress dialog pauses, No continues, Cancel again pauses until continued.
                browser.InternalBrowser.ClickElement(input);
                // Retried until PauseFileUploadBackup stops throwing InvalidOperationException;
                // the Continue and Pause after it follow the Cancel, No, Cancel steps above.
                Ui.WaitFor(() => { try { browser.PauseFileUploadBackup(); return true; } catch (InvalidOperationException) { return false; } });
                browser.ContinueFileUploadBackup();
                browser.PauseFileUploadBackup();
                Shell("printf third > " + slow);
                var until = DateTime.Now.AddSeconds(1);
                // Messages are pumped for about a second with the pipe already written, so a
                // completion posted to the form could run; the count staying at 2 shows the paused
                // backup records nothing.
                while (DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.Equal(2, uploads.Count);
                browser.ContinueFileUploadBackup();
                Ui.WaitFor(() => uploads.Count == 3);
                Assert.Equal("third", File.ReadAllText(uploads[2].BackupFullName));
            });
        }

        [Fact]
        public void ClearCookiesRemovesTheSessionCookieAndPrivacyTemplateRoundTrips()
        {
            WithBrowser((browser, server) =>
            {
                // /cookie sets sid=42, and the next request sends it back.
                browser.Navigate(server.Url + "cookie", false);
                browser.Navigate(server.Url, false);
                Assert.Equal("sid=42", server.LastCookie);
                browser.ClearCookies();
                browser.Navigate(server.Url, false);
                // After ClearCookies the next request has no cookie, so LastCookie is null.
                Assert.Null(server.LastCookie);

                var original = browser.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_FIRST_PARTY);
                browser.SetCookiesPrivacyTemplate(PrivacyTemplate.PRIVACY_TEMPLATE_HIGH);
                // Setting one template changes both the first-party and the third-party setting,
                // as these two asserts check.
                Assert.Equal(PrivacyTemplate.PRIVACY_TEMPLATE_HIGH, browser.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_FIRST_PARTY));
                Assert.Equal(PrivacyTemplate.PRIVACY_TEMPLATE_HIGH, browser.GetCookiesPrivacyTemplate(PrivacyType.PRIVACY_TYPE_THIRD_PARTY));
                browser.SetCookiesPrivacyTemplate(original);
            });
        }

        /// <summary>Runs the command in another process (Mono would refuse this one writing a file that its backup reads).</summary>
        private static void Shell(string command)
        {
            // WaitForExit makes sure the pipe or the write exists before the test goes on.
            System.Diagnostics.Process.Start("sh", "-c \"" + command + "\"").WaitForExit();
        }

        private static IHTMLElement Element(SEUMWebBrowser browser, string name)
        {
            // getAttribute returns an object, hence the static Equals; First throws if the page
            // has no element with that name.
            return ((WebBrowserObject)browser.NativeBrowser).HtmlDocument.Elements.First(e => Equals(e.getAttribute("name"), name));
        }

        /// <summary>SEUMWebBrowser with every processor on a shown form, on an STA thread, with the site serving the page (/cookie also sets a session cookie).</summary>
        private static void WithBrowser(Action<SEUMWebBrowser, TestSite> body)
        {
            Ui.RunSta(() =>
            {
                using (var server = new TestSite(context =>
                {
                    // Only /cookie sets a header; every path, /sent included, gets the same page.
                    if (context.Request.Url.AbsolutePath == "/cookie") context.Response.Headers.Add("Set-Cookie", "sid=42; path=/");
                    TestSite.Send(context, Page);
                }))
                using (var form = new Form { Width = 800, Height = 600 })
                {
                    var browser = Ui.ShowBrowser(form);
                    // Installed after the browser is shown and before the body, so work the body
                    // starts posts back to this form.
                    SynchronizationContext.SetSynchronizationContext(new FormContext(form));
                    // Leaving the usings disposes the form first, then the server.
                    body(browser, server);
                }
            }, 90);
        }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the first thread that made a control, so
        /// a BackgroundWorker started on this test's thread completes on this thread's form instead.
        /// </summary>
        private sealed class FormContext : SynchronizationContext
        {
            /// <summary>
            /// The control whose message loop runs every posted callback.
            /// </summary>
            private readonly Control form;

            public FormContext(Control form)
            {
                this.form = form;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // BeginInvoke queues the callback without waiting, as Post should; Send is left to
                // the base class.
                form.BeginInvoke(d, state);
            }
        }
    }
}
