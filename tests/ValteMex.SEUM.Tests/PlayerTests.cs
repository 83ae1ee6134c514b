/*
 * Plays recordings with WatiNPlayer in SEUMWebBrowser against a local TestSite whose pages come
 * from Serve, and checks both the run results and the requests the site received. Play does the
 * hosting: on an STA thread from Ui.RunSta it shows a form with the browser, sets up the player
 * and its events, starts the run and waits until EndPlayback fires or a stopped final result
 * arrives. Results sent before the run finishes go to the test's onPartial callback, which decides
 * whether to continue or stop. FormRecording and Id build the recordings, with element locations
 * written as /TAG:index paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Player.WatiN;
using Xunit;

// Mono's WinForms crashes (SIGSEGV in pango) or hangs when test classes show forms on their own
// threads at the same time, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValteMex.SEUM.Tests
{
    /// <summary>Recordings played by WatiNPlayer on SEUMWebBrowser, driven as the recorder drives it, on pages served from 127.0.0.1.</summary>
    public class PlayerTests
    {
        /// <summary>
        /// Within the form the recordings address the inputs as INPUT:0 (user), INPUT:1 (checkbox)
        /// and INPUT:2 (submit), and the select as SELECT:0, so each index counts siblings of the
        /// same tag. A GET submit puts every field into the query string that the tests look for in
        /// server.Requests.
        /// </summary>
        private const string FormPage = @"<html><head><title>Form</title></head><body>
<form action=""/submit"" method=""get"">
<input type=""text"" name=""user"">
<select name=""color""><option value=""r"">Red</option><option value=""g"">Green</option></select>
<input type=""checkbox"" name=""agree"" value=""yes"">
<input type=""submit"" name=""go"" value=""Send"">
</form></body></html>";

        /// <summary>
        /// The inputs are addressed as INPUT:0 (styled), INPUT:1 and INPUT:2 (both named q) and
        /// INPUT:3 (submit), and the Done link as A:0 directly under BODY. Some recordings address
        /// them by other paths on purpose.
        /// </summary>
        private const string FindPage = @"<html><head><title>Find</title></head><body><p>Top</p>
<form action=""/find"" method=""get"">
<input type=""text"" name=""styled"" style=""color:red"">
<input type=""text"" name=""q""><input type=""text"" name=""q"">
<input type=""submit"" name=""go"" value=""Send"">
</form><a href=""/done"">Done</a></body></html>";

        private const string Form = "/HTML:0/BODY:0/FORM:0/";
        /// <summary>
        /// Served at /file; its length of 1234 is the size a download action compares with Equals.
        /// </summary>
        private static readonly byte[] FileBody = Encoding.ASCII.GetBytes(new string('x', 1234));

        [Fact]
        public void RecordingPlaysToCompletionWithTimedStepsAndThresholds()
        {
            using (var server = new TestSite(Serve))
            {
                var recording = FormRecording(server, "alice", new ActionVerifyContent("Thanks alice", true));
                var run = Play(recording, false, null);

                // Finished, successful and not stopped: the whole recording passed.
                Assert.True(run.Finished && run.Successful && !run.Stopped);
                // The query shows that every form action reached the page: the typed user, option
                // value g, the ticked box and the submit button.
                Assert.Contains("/submit?user=alice&color=g&agree=yes&go=Send", server.Requests);
                foreach (var step in run.StepsResults)
                {
                    Assert.True(step.Executed && step.Successful && step.ActionsResults.All(a => a.Successful));
                    Assert.True(step.Duration > TimeSpan.Zero);
                    // Expected thresholds for the multipliers and minimums set in Play: the
                    // duration d is floored at 500 ms, the warning is max(2×d, 1000 ms) and the
                    // critical is max(3×d, 2000 ms). A 300 ms step gives d 500, a warning of 1000
                    // ms and a critical of 2000 ms; an 800 ms step gives 1600 ms and 2400 ms.
                    double duration = Math.Max(step.Duration.TotalMilliseconds, 500);
                    Assert.Equal(PollingStatus.Thesholds_Calculated, step.Step.PollingStatus);
                    Assert.Equal(TimeSpan.FromMilliseconds(Math.Max(duration * 2, 1000)), step.Step.WarningThreshold);
                    Assert.Equal(TimeSpan.FromMilliseconds(Math.Max(duration * 3, 2000)), step.Step.CriticalThreshold);
                }
            }
        }

        [Fact]
        public void MissingElementIsSkippedAndFailedVerificationStopsTheRun()
        {
            using (var server = new TestSite(Serve))
            {
                var recording = FormRecording(server, "bob", new ActionVerifyContent("Goodbye", true));
                // The form page has no TEXTAREA, so this click must fail with
                // ElementNotFoundException.
                var missing = new ActionClick(Id("TEXTAREA", Form + "TEXTAREA:0", "name=comment"));
                var step = recording.Steps.First();
                // Inserted into the first step, placed by reference to that step's first action,
                // the navigate.
                recording.AddAction(step, missing, step.Actions.First());
                var failures = new List<Exception>();

                // As the recorder does: a missing element is skipped and the run continued, any other failure stops it.
                Play(recording, false, (player, r) =>
                {
                    // With FireEventsForFailedActions on, each failure arrives as an unfinished
                    // result whose FailException wraps the cause.
                    var failure = (ActionFailedException)r.FailException;
                    failures.Add(failure.InnerException);
                    if (failure.InnerException is ElementNotFoundException)
                    {
                        // Marks the current step successful, then resumes in the same debug mode
                        // the run has.
                        r.CurrentStepResult.Successful = true;
                        player.Continue(r.IsDebugMode);
                    }
                    else
                    {
                        // Stop ends the run, and Play then waits for the stopped final result
                        // because no EndPlayback follows.
                        player.Stop();
                    }
                });

                // Exactly two failures are expected: the missing TEXTAREA, then the verify for
                // Goodbye on a page that says Thanks bob. The submit request shows the run went on
                // after the skip.
                Assert.Equal(2, failures.Count);
                Assert.IsType<ElementNotFoundException>(failures[0]);
                Assert.IsType<ContentVerificationFailedException>(failures[1]);
                Assert.Contains("/submit?user=bob&color=g&agree=yes&go=Send", server.Requests);
            }
        }

        [Fact]
        public void DebugRunStopsAfterEachActionUntilContinued()
        {
            using (var server = new TestSite(Serve))
            {
                var recording = FormRecording(server, "carol", new ActionVerifyContent("Thanks carol", true));
                // FormRecording has seven actions, counted here over all steps.
                int actions = recording.Steps.Sum(s => s.Actions.Count());
                var executedAtPause = new List<int>();
                var executedAtContinue = new List<int>();

                var run = Play(recording, true, (player, r) =>
                {
                    // In debug mode the player pauses after each action, so at the k-th pause
                    // exactly k actions have run.
                    executedAtPause.Add(Executed(r));
                    // After the last action the run is expected to finish without a Continue.
                    if (Executed(r) == actions)
                    {
                        return;
                    }

                    // Continue is deferred through a WinForms timer, which ticks on this form's
                    // thread after the handler has returned. 300 ms later the executed count must
                    // still be the same, showing that nothing ran while paused.
                    var timer = new System.Windows.Forms.Timer { Interval = 300 };
                    timer.Tick += (s, e) =>
                    {
                        timer.Dispose();
                        executedAtContinue.Add(Executed(r));
                        player.Continue(true);
                    };
                    timer.Start();
                });

                Assert.True(run.Finished && run.Successful && run.IsDebugMode);
                // With seven actions the pauses are seen at counts 1 to 7 and the continues at 1
                // to 6.
                Assert.Equal(Enumerable.Range(1, actions), executedAtPause);
                Assert.Equal(executedAtPause.Take(actions - 1), executedAtContinue);
            }
        }

        [Fact]
        public void AuthenticationAndFileDownloadPlayBack()
        {
            using (var server = new TestSite(Serve))
            {
                var recording = new Recording { Name = "auth and download" };
                // The first request to /secret gets 401 with a Basic challenge, which the
                // authenticate action answers with user and pw.
                recording.AddAction(new ActionNavigate("Secret", server.Url + "secret", true));
                recording.AddAction(new ActionAuthenticate("user", "pw"));
                recording.AddAction(new ActionVerifyContent("Welcome user", true));
                recording.AddAction(new ActionNavigate("Downloads", server.Url + "downloads", true));
                recording.AddAction(new ActionClick(Id("A", "/HTML:0/BODY:0/A:0", "href=/file")) );
                // Expects the download to be named report.txt, as Serve's Content-Disposition
                // gives it, and to be 1234 bytes long.
                recording.AddAction(new ActionFileDownload
                {
                    DownloadFile = true,
                    UseFileName = true, FileName = "report.txt", FileNameRelation = FileAttributeRelation.Equals,
                    UseFileSize = true, FileSize = FileBody.Length, FileSizeRelation = FileAttributeRelation.Equals
                });

                var run = Play(recording, false, null);

                Assert.True(run.Finished && run.Successful, run.FailException == null ? "" : run.FailException.ToString());
                Assert.True(run.StepsResults.All(s => s.Executed && s.Successful));
                Assert.Contains("/file", server.Requests);
            }
        }

        [Fact]
        public void DeleteKeyRemovesTheCharacterAfterTheCaretUpToTheEnd()
        {
            using (var server = new TestSite(Serve))
            {
                var user = Id("INPUT", Form + "INPUT:0", "type=text", "name=user");
                var recording = new Recording { Name = "delete" };
                recording.AddAction(new ActionNavigate("Form", server.Url + "form", true));
                recording.AddAction(new ActionTextWrite(user, "ab", 0));
                recording.AddAction(new ActionTextWrite(user, "c", 1)); // "acb", the caret before the last character
                // Deletes the b after the caret, leaving ac.
                recording.AddAction(new ActionKeyPress(user, "{DEL}"));
                recording.AddAction(new ActionKeyPress(user, "{DEL}")); // at the end: nothing to remove
                recording.AddAction(new ActionClick(Id("INPUT", Form + "INPUT:2", "type=submit", "name=go", "value=Send")));

                // Any partial result stops the run, so a successful run that was not stopped means
                // no action failed.
                var run = Play(recording, false, (player, r) => player.Stop());

                Assert.True(run.Successful && !run.Stopped);
                // color=r is the select's first option, left unchanged; agree is absent because
                // the box was never ticked.
                Assert.Contains("/submit?user=ac&color=r&go=Send", server.Requests);
            }
        }

        [Fact]
        public void ElementsAreFoundWhenRecordedAttributesAreIgnoredOrHaveNoValue()
        {
            using (var server = new TestSite(Serve))
            {
                // The style has no value: it matches any element.
                var styled = Id("INPUT", Form + "INPUT:0", "type=text", "name=styled");
                styled.Attributes.Add(new ElementAttribute("style", null));

                // Not where it was recorded, two alike: the second by its index in the group; the
                // ignored attribute (its value set by a script) takes no part.
                var second = Id("INPUT", Form + "DIV:0/INPUT:0", "type=text", "name=q", "jQuery17=5");
                // Zero-based, so 1 selects the second name=q input; the query shows q=&q=two.
                second.IndexInGroup = 1;

                // Not where it was recorded and only an ignored attribute: found by its inner HTML.
                var link = Id("A", "/HTML:0/BODY:0/DIV:0/A:0", "jQuery17=6");
                // Matched against the anchor's inner HTML; the /done request shows the click
                // landed.
                link.InnerHtml = "Done";

                var recording = new Recording { Name = "find" };
                recording.AddAction(new ActionNavigate("Find", server.Url + "find", true));
                recording.AddAction(new ActionTextWrite(styled, "s", 0));
                recording.AddAction(new ActionTextWrite(second, "two", 0));
                recording.AddAction(new ActionClick(Id("INPUT", Form + "INPUT:3", "type=submit", "name=go", "value=Send")));
                recording.AddAction(new ActionClick(link));
                Exception failure = null;

                // Keeps the cause of any failure and stops, so the assertions below can report it.
                var run = Play(recording, false, (player, r) => { failure = r.FailException.InnerException; player.Stop(); });

                Assert.Null(failure);
                Assert.True(run.Successful, Convert.ToString(run.FailException));
                // Only the second q got text, and the styled input got s.
                Assert.Contains("/find?styled=s&q=&q=two&go=Send", server.Requests);
                Assert.Contains("/done", server.Requests);
            }
        }

        [Fact]
        public void DownloadInANewWindowClosesOnlyThatWindow()
        {
            using (var server = new TestSite(Serve))
            {
                var recording = new Recording { Name = "windows" };
                recording.AddAction(new ActionNavigate("Windows", server.Url + "windows", true));
                // target=_blank raises the browser's NewWindow event, and Play gives the download
                // a second browser there.
                recording.AddAction(new ActionClick(Id("A", "/HTML:0/BODY:0/A:0", "href=/file", "target=_blank")));
                recording.AddAction(new ActionFileDownload { DownloadFile = true });
                recording.AddAction(new ActionClick(Id("A", "/HTML:0/BODY:0/A:1", "href=/help", "target=_blank")));
                recording.AddAction(new ActionClick(Id("A", "/HTML:0/BODY:0/A:0", "href=/file")));
                recording.AddAction(new ActionFileDownload { DownloadFile = true });
                // Passes only if playback is on the Help page after both downloads, the second of
                // them started from a link without a target.
                recording.AddAction(new ActionVerifyContent("Help page", true));
                Exception failure = null;

                var run = Play(recording, false, (player, r) => { failure = r.FailException.InnerException; player.Stop(); });

                Assert.Null(failure);
                Assert.True(run.Successful, Convert.ToString(run.FailException));
                // Both downloads fetched the file: one through the first new window, one from the
                // help page.
                Assert.Equal(2, server.Requests.Count(r => r == "/file"));
            }
        }

        [Fact]
        public void PlayerDisposedWithoutInitThrowsNothing()
        {
            new WatiNPlayer().Dispose();
        }

        /// <summary>Navigate to the form, type the user, pick Green, tick the box, submit; then the verify action on the answer.</summary>
        private static Recording FormRecording(TestSite server, string user, ActionVerifyContent verify)
        {
            // Seven actions; the second navigate's URL is exactly the one the submit produces for
            // this user.
            var recording = new Recording { Name = "form" };
            recording.AddAction(new ActionNavigate("Form", server.Url + "form", true));
            recording.AddAction(new ActionTextWrite(Id("INPUT", Form + "INPUT:0", "type=text", "name=user"), user, 0));
            recording.AddAction(new ActionSelectList(Id("SELECT", Form + "SELECT:0", "name=color"), "g", false));
            recording.AddAction(new ActionCheckbox(Id("INPUT", Form + "INPUT:1", "type=checkbox", "name=agree", "value=yes"), true));
            recording.AddAction(new ActionClick(Id("INPUT", Form + "INPUT:2", "type=submit", "name=go", "value=Send")));
            recording.AddAction(new ActionNavigate("Thanks", server.Url + "submit?user=" + user + "&color=g&agree=yes&go=Send", false));
            recording.AddAction(verify);
            return recording;
        }

        private static ElementIdentification Id(string tagName, string location, params string[] attributes)
        {
            var id = new ElementIdentification(tagName);
            // Splits a path such as /HTML:0/BODY:0/FORM:0/INPUT:2 into segments, dropping the
            // empty part before the leading slash, and splits each segment at ':' into tag and
            // index. A segment without a number makes int.Parse throw.
            foreach (var step in location.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(':')))
            {
                id.Location.AddChild(step[0], int.Parse(step[1]));
            }

            // Attributes are written as name=value and split at '=', so names and values here must
            // not contain '='.
            foreach (var attribute in attributes.Select(a => a.Split('=')))
            {
                id.Attributes.Add(new ElementAttribute(attribute[0], attribute[1]));
            }

            return id;
        }

        private static int Executed(RunResult run)
        {
            // Counts executed action results over every step, the number the debug test compares
            // at each pause.
            return run.StepsResults.SelectMany(s => s.ActionsResults).Count(a => a.Executed);
        }

        /// <summary>
        /// Plays the recording on a shown form holding SEUMWebBrowser, with the player set up and its
        /// events handled as MainForm does; onPartial gets each result sent before the run ends.
        /// Returns the final result.
        /// </summary>
        private static RunResult Play(Recording recording, bool debug, Action<WatiNPlayer, RunResult> onPartial)
        {
            // Set only by the finished result sent through RunCompleted.
            RunResult final = null;
            // The browser control is run on an STA thread, together with the whole playback.
            Ui.RunSta(() =>
            {
                using (var form = new Form { Width = 800, Height = 600 })
                using (var player = new WatiNPlayer { WarnMultiplier = 2, WarnMinimum = 1, CriticalMultiplier = 3, CriticalMinimum = 2 })
                {
                    var browser = Ui.ShowBrowser(form);
                    bool ended = false;
                    player.Init(browser, form);
                    // Failures then come through RunCompleted as unfinished results, which the
                    // tests' onPartial handlers rely on.
                    player.FireEventsForFailedActions = true;
                    player.ThrowWrongLocationExceptions = true;
                    // A page that opens a window gets a new browser in the same form. That browser
                    // is put into playback mode, handed to the player and returned through
                    // e.NewWindowBrowser.
                    browser.NewWindow += (s, e) =>
                    {
                        var window = Ui.ShowBrowser(form);
                        window.BeginPlayback();
                        player.SetNewWindowBrowser(window);
                        e.NewWindowBrowser = window;
                    };
                    // The browser's playback mode follows the player's, and ended marks
                    // EndPlayback for the wait below.
                    player.BeginPlayback += (s, e) => browser.BeginPlayback();
                    player.EndPlayback += (s, e) => { browser.EndPlayback(); ended = true; };
                    player.RunCompleted += (s, e) =>
                    {
                        // Unfinished results go to onPartial when one is given and are dropped
                        // otherwise; the finished result becomes the return value.
                        if (!e.Object.Finished && onPartial != null) onPartial(player, e.Object);
                        else if (e.Object.Finished) final = e.Object;
                    };
                    player.Run(recording, debug);

                    // A stopped run sends no EndPlayback.
                    Ui.WaitFor(() => ended || (final != null && final.Stopped), 90);
                }
            }, 120);
            // Fails the test when no finished result came before the waits ran out.
            Assert.NotNull(final);
            return final;
        }

        /// <summary>The test's web site: the form and its answer, a page behind HTTP authentication and a file download.</summary>
        private static void Serve(HttpListenerContext context)
        {
            // Routes by path alone; only /submit reads the query string.
            var path = context.Request.Url.AbsolutePath;
            // The /submit answer echoes the user HTML-encoded, so a verify action can look for
            // Thanks and the name. /secret serves its page only when the Authorization header
            // equals Basic plus the Base64 of user:pw.
            if (path == "/form") TestSite.Send(context, FormPage);
            else if (path == "/submit") TestSite.Send(context, "<html><head><title>Thanks</title></head><body><p>Thanks " + WebUtility.HtmlEncode(context.Request.QueryString["user"]) + "</p></body></html>");
            else if (path == "/find") TestSite.Send(context, FindPage);
            else if (path == "/done") TestSite.Send(context, "<html><head><title>Done</title></head><body><p>Done</p></body></html>");
            else if (path == "/windows") TestSite.Send(context, "<html><head><title>Windows</title></head><body><a href=\"/file\" target=\"_blank\">Report</a><a href=\"/help\" target=\"_blank\">Help</a></body></html>");
            else if (path == "/help") TestSite.Send(context, "<html><head><title>Help</title></head><body><a href=\"/file\">Report</a><p>Help page</p></body></html>");
            else if (path == "/downloads") TestSite.Send(context, "<html><head><title>Downloads</title></head><body><a href=\"/file\">Report</a></body></html>");
            else if (path == "/secret" && context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pw")))
                TestSite.Send(context, "<html><head><title>Secret</title></head><body><p>Welcome user</p></body></html>");
            else if (path == "/secret")
            {
                // Without that header /secret answers 401 with a Basic challenge, the one the
                // authenticate action answers in the playback test.
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
                TestSite.Send(context, "<html><body>Unauthorized</body></html>");
            }
            else if (path == "/file")
            {
                // attachment with filename report.txt makes the response a download, whose name
                // the download action checks.
                context.Response.AddHeader("Content-Disposition", "attachment; filename=report.txt");
                TestSite.Send(context, FileBody, "application/octet-stream");
            }
            else context.Response.StatusCode = 404;
        }
    }
}
