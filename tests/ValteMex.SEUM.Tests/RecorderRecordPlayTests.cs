/*
 * Drives the recorder's main window from start to exit, reading its private fields by reflection
 * and using its menus and toolbar, while a local HttpListener site serves a form page, a slow
 * submit page and a popup. Each test goes through Run, which starts the program, gives the body
 * the RecorderProcess and the TestSite, and then quits, answering No to any question. Work on the
 * window runs on the window's own thread through recorder.Do or BeginInvoke. The test thread polls
 * with WaitFor and WaitForPage, and it answers modal dialogs and message boxes through Answer and
 * Boxes while the window's thread is blocked in them. The withUserField flag is shared between the
 * test thread and the site's serving thread, and turning it off makes the form page drop its text
 * field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using csExWB;
using mshtml;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Recorder;
using ValteMex.SEUM.Recorder.Components;
using Xunit;
using static ValteMex.SEUM.Tests.Ui;

namespace ValteMex.SEUM.Tests
{
    /// <summary>
    /// The recorder's record, match-content, play and debug jobs, its browser bar and new windows,
    /// run from the main window as Program starts it, on pages served from 127.0.0.1.
    /// </summary>
    public class RecorderRecordPlayTests
    {
        private const string FormPage = @"<html><head><title>Form</title></head><body>
<a href=""/popup"" target=""_blank"">Help</a> <a href=""sw://record/"">Record again</a>
<form action=""/submit"" method=""get"">
<input type=""text"" name=""user""> <input type=""checkbox"" name=""agree"" value=""yes"">
<select name=""color""><option value=""r"">Red</option><option value=""g"">Green</option></select>
<input type=""submit"" name=""go"" value=""Send"">
</form></body></html>";

        /// <summary>Whether the form page still has its text field (a page changed since it was recorded has not).</summary>
        private volatile bool withUserField = true;

        /// <summary>
        /// RecordForm records six actions in two steps: a navigate, the typing, the checkbox, the
        /// select list, the click, and a navigate to the submitted page.
        /// </summary>
        [Fact]
        public void RecordTurnsThePersonsActionsIntoStepsAndAsksAName()
        {
            Run((recorder, site) =>
            {
                RecordForm(recorder, site, "alice", "Shop");

                // The recording is read on the window's thread, because the window owns it and
                // keeps changing it.
                var recording = recorder.Do(form => Field<RecordingSequence>(form, "recording"));
                var actions = recording.Steps.SelectMany(s => s.Actions).ToList();
                Assert.Equal("Shop", recording.Name);
                Assert.Equal(new[] { "Form", "Thanks" }, recording.Steps.Select(s => s.Name));
                Assert.IsType<ActionNavigate>(actions[0]);
                Assert.Equal("alice", ((ActionTextWrite)actions[1]).Text);
                Assert.True(((ActionCheckbox)actions[2]).IsChecked);
                Assert.Equal("g", ((ActionSelectList)actions[3]).Value);
                Assert.IsType<ActionClick>(actions[4]);
                // The fields appear in the order of the form: the text, the checked box, the
                // chosen option, then the submit button.
                Assert.Equal(site.Url + "submit?user=alice&agree=yes&color=g&go=Send", ((ActionNavigate)actions[5]).Url);
                // Nine lines make up the timeline: one for the recording, two for its steps and
                // six for its actions.
                Assert.Equal(9, recorder.Do(form => Tree(form)).Count);

                // The page's sw://record/ link starts a new recording, as Record does (the changed one is not saved).
                recorder.Do(form =>
                {
                    // The address box and Go load the form without starting a recording, so the
                    // later link click is what starts one.
                    Field<Control>(form, "addressBox").Text = site.Url + "form";
                    Click(Field<Control>(form, "goRecorderToolbarButton"));
                });
                WaitForPage(recorder, "Form");
                // The link click shows exactly one message box, and No is its answer; the new
                // recording then loads the form page again.
                Boxes(recorder, form => BrowserOf(form).ClickElement(Element(BrowserOf(form), "a", "Record again")), "No");
                WaitForPage(recorder, "Form");
                recording = recorder.Do(form => Field<RecordingSequence>(form, "recording"));
                Assert.Equal(RecordingSequenceState.Recording, recording.CurrentState);
                // A recording started by the link holds a single step, and that step holds only
                // the navigate to the link's page.
                Assert.Equal(site.Url + "form", ((ActionNavigate)recording.Steps.Single().Actions.Single()).Url);
                // Stop opens the name dialog, and Cancel closes it, so Run's exit sees a changed
                // recording and gets No as the answer.
                Answer<NameDialog>(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick(), dialog => Press(dialog, "Cancel"));
            });
        }

        /// <summary>
        /// Typing goes to the page, not to the menus' mnemonics; Enter in a field, held while the
        /// window's loop runs, ends the field's step with the typing and the key, and the page the
        /// form loads is the next step.
        /// </summary>
        [Fact]
        public void TypingAndEnterInAFieldStayInItsStepAndTheLoadedPageIsTheNext()
        {
            Run((recorder, site) =>
            {
                StartRecording(recorder, site);
                recorder.Do(form =>
                {
                    var wb = BrowserOf(form);
                    wb.ClickElement(Element(wb, "user"));
                    // WM_CHAR 'e' would match a menu mnemonic such as the one in "&Edit", so a
                    // true result from PreProcessMessage would mean the menus ate the key.
                    var letter = Message.Create(wb.Handle, 0x102 /* WM_CHAR */, (IntPtr)'e', IntPtr.Zero);
                    Assert.False(wb.PreProcessMessage(ref letter), "a menu took the letter");
                    wb.TypeText("zoo");
                    // Only the key-down is sent here. The key-up goes in a later Invoke, after the
                    // window's loop has handled the key-down.
                    wb.SendKeyDown(Keys.Enter);
                });
                // The wait lets the messages queued by the key-down run before Enter is released.
                recorder.WaitForIdle();
                recorder.Do(form => BrowserOf(form).SendKeyUp(Keys.Enter));
                WaitForPage(recorder, "Thanks");

                var steps = recorder.Do(form => Field<RecordingSequence>(form, "recording")).Steps.ToList();
                Assert.Equal(new[] { "Form", "Thanks" }, steps.Select(s => s.Name));
                // The typing and the Enter, recorded as "{ENTER}", both land in the Form step and
                // not in the Thanks step the form loads.
                Assert.Equal("zoo", steps[0].Actions.OfType<ActionTextWrite>().Single().Text);
                Assert.Equal("{ENTER}", steps[0].Actions.OfType<ActionKeyPress>().Single().KeyValue);
                Answer<NameDialog>(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick(), dialog => Press(dialog, "Cancel"));
            });
        }

        [Fact]
        public void MatchContentAddsAVerificationWhileRecordingAndAfterTheSelectedActionWhenStopped()
        {
            Run((recorder, site) =>
            {
                StartRecording(recorder, site);
                // The check added while recording goes at the end of the current step; it later
                // turns up as the last action.
                Answer<VerifyContentDialog>(recorder, form => Menu(form, "&Recording", "&Match Content...").PerformClick(), dialog =>
                {
                    // "Help" is text the form page does contain, because of its link.
                    Field<TextBox>(dialog, "textBox").Text = "Help";
                    Press(dialog, "OK");
                });
                Answer<NameDialog>(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick(), dialog => Press(dialog, "Cancel"));

                // Stopped: the check goes right after the action selected in the timeline.
                var recording = recorder.Do(form => Field<RecordingSequence>(form, "recording"));
                var navigate = recording.Steps.Single().Actions.First();
                // Four timeline lines are expected: the recording, its step, the navigate and the
                // Help check. The wait lets the tree be rebuilt before a node is selected in it.
                WaitFor(recorder, form => Tree(form).Count == 4);
                Answer<VerifyContentDialog>(recorder, form =>
                {
                    var tree = Field<TreeView>(Field<Control>(form, "recordingSequenceView"), "_tree");
                    // Node tags hold the action objects, so the navigate's node is found by
                    // reference.
                    tree.SelectedNode = Flatten(tree.Nodes).Single(n => n.Tag == navigate);
                    Menu(form, "&Recording", "&Match Content...").PerformClick();
                }, dialog =>
                {
                    Field<TextBox>(dialog, "textBox").Text = "Error";
                    // This radio button makes ShouldContain false.
                    Field<RadioButton>(dialog, "shouldNotContainRadioButton").PerformClick();
                    Press(dialog, "OK");
                });

                var actions = recording.Steps.Single().Actions.ToList();
                // The order navigate, Error, Help shows that the check added while stopped went
                // right after the selected navigate, ahead of the one added while recording.
                Assert.Equal(3, actions.Count);
                Assert.Same(navigate, actions[0]);
                Assert.Equal("Error", ((ActionVerifyContent)actions[1]).TextToVerify);
                Assert.False(((ActionVerifyContent)actions[1]).ShouldContain);
                Assert.Equal("Help", ((ActionVerifyContent)actions[2]).TextToVerify);
                Assert.True(((ActionVerifyContent)actions[2]).ShouldContain);
            });
        }

        [Fact]
        public void PlayShowsProgressDurationsAndTheRunsEndAndOffersToSkipAMissingElement()
        {
            Run((recorder, site) =>
            {
                RecordForm(recorder, site, "alice", "Shop");

                // A run that passes shows one box, and OK is its answer.
                var passed = Boxes(recorder, form => Menu(form, "&Recording", "&Play").PerformClick(), "OK");
                Assert.Matches(@"^Web Transaction Watcher: Run completed in \d+(\.\d+)? seconds$", passed.Single());
                // The recording has two steps, so the progress bar ends at 2.
                Assert.Equal("Step 2 of 2", recorder.Do(form => Field<Label>(form, "playingStepsLabel").Text));
                Assert.Equal(2, recorder.Do(form => Field<ProgressBar>(form, "playingProgressBar").Value));
                var tree = recorder.Do(form => Tree(form));
                // Index 0 is the recording, 1 is the Form step, 2 to 6 are its five actions and 7
                // is the Thanks step. The Thanks step's time must match a value of at least 0.3:
                // either "0." followed by a digit from 3 to 9, or a number starting with 1 to 9.
                Assert.Matches(@"^1\) \d+(\.\d+)? sec :  Form$", tree[1]);
                Assert.Matches(@"^2\) (0\.[3-9]\d*|[1-9][\d.]*) sec :  Thanks$", tree[7]); // its page takes 0.3 s

                // The page has lost its text field: skipping it is declined, then accepted.
                withUserField = false;
                // The answers go in order: No to skipping the missing field, OK to the failure
                // box, and No to the submit question that follows a failed run.
                var failed = Boxes(recorder, form => Menu(form, "&Recording", "&Play").PerformClick(), "No", "OK", "No");
                Assert.Equal("Element not found: Element for last action was not found on the page.\nDo you want to skip this action and try to continue?", failed[0]);
                Assert.StartsWith("Web Transaction Watcher: Run failed: ", failed[1]);
                Assert.Contains("Reason: ", failed[1]);
                Assert.StartsWith("Submit: May we include", failed[2]);

                // The answers go in order: Yes to skip, OK to the completion box, Yes to removing
                // the skipped action, and OK to the last box.
                var skipped = Boxes(recorder, form => Menu(form, "&Recording", "&Play").PerformClick(), "Yes", "OK", "Yes", "OK");
                Assert.StartsWith("Element not found: ", skipped[0]);
                Assert.StartsWith("Web Transaction Watcher: Run completed in ", skipped[1]);
                Assert.Equal("Web Transaction Watcher: There is 1 skipped action. Do you want to remove it from recording?", skipped[2]);
                var actions = recorder.Do(form => Field<RecordingSequence>(form, "recording")).Steps.First().Actions;
                // Accepting the removal deletes the text write from the first step.
                Assert.DoesNotContain(actions, a => a is ActionTextWrite);
            });
        }

        [Fact]
        public void DebugPlaysOneActionAtEachPress()
        {
            Run((recorder, site) =>
            {
                RecordForm(recorder, site, "bob", "Shop");
                var actions = recorder.Do(form => Field<RecordingSequence>(form, "recording")).Steps.SelectMany(s => s.Actions).ToList();

                // With six actions, five Debug presses play actions 0 to 4. The sixth press, made
                // by Boxes, plays the last action and ends the run.
                for (int i = 0; i < actions.Count - 1; i++)
                {
                    recorder.Do(form => Menu(form, "&Recording", "&Debug").PerformClick());
                    // The run waits at the action it has just played until Debug is pressed again.
                    WaitFor(recorder, form => Menu(form, "&Recording", "&Debug").Enabled && Selected(form) == actions[i]);
                    // The form was sent once while recording. Replaying the click at index 4 sends
                    // it again, so the count is 1 for i = 0 to 3 and 2 at i = 4.
                    Assert.Equal(i < 4 ? 1 : 2, site.Requests.Count(r => r.StartsWith("/submit"))); // the form is sent again at its click, the 5th action
                }
                var end = Boxes(recorder, form => Menu(form, "&Recording", "&Debug").PerformClick(), "OK");
                Assert.StartsWith("Web Transaction Watcher: Run completed in ", end.Single());
                // When the run ends, the last action it played stays selected in the timeline.
                Assert.Same(actions.Last(), recorder.Do(form => Selected(form)));
            });
        }

        [Fact]
        public void BrowserBarGoesBackForwardRefreshesAndGoesToTheTypedAddress()
        {
            Run((recorder, site) =>
            {
                recorder.Do(form =>
                {
                    Field<Control>(form, "addressBox").Text = site.Url + "form";
                    Click(Field<Control>(form, "goRecorderToolbarButton"));
                });
                WaitForPage(recorder, "Form");
                recorder.Do(form =>
                {
                    var address = Field<RecorderAddressBox>(form, "addressBox");
                    address.Text = site.Url + "popup";
                    // Return is delivered by calling the protected OnKeyDown of the address box's
                    // inner TextBox through reflection, just as a key press would reach it.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(address.TextBox, new object[] { new KeyEventArgs(Keys.Return) });
                });
                WaitForPage(recorder, "Help");

                recorder.Do(form => Click(Field<Control>(form, "backRecorderToolbarButton")));
                WaitForPage(recorder, "Form");
                // Going back also puts the page's address back into the address box.
                Assert.Equal(site.Url + "form", recorder.Do(form => Field<Control>(form, "addressBox").Text));
                recorder.Do(form => Click(Field<Control>(form, "forwardRecorderToolbarButton")));
                WaitForPage(recorder, "Help");
                Assert.Equal(site.Url + "popup", recorder.Do(form => Field<Control>(form, "addressBox").Text));

                // Refresh loads the page again from the site.
                Assert.Equal(2, site.Requests.Count(r => r == "/popup"));
                // /popup has been fetched twice so far (the typed address, then Forward), so a
                // third request shows that Refresh went to the site.
                recorder.Do(form => Click(Field<Control>(form, "refreshRecorderToolbarButton")));
                // The wait is on the request count, because the title is already Help before the
                // refresh.
                WaitFor(recorder, form => site.Requests.Count(r => r == "/popup") == 3);
                WaitForPage(recorder, "Help");
            });
        }

        [Fact]
        public void NewWindowIsStackedWithItsBarAndClosingItIsRecorded()
        {
            Run((recorder, site) =>
            {
                StartRecording(recorder, site);
                // The form page's browser is kept so it can be compared by reference once the new
                // window is closed.
                var first = recorder.Do(form => Field<SEUMWebBrowser>(form, "browser"));
                // The link's target="_blank" opens a new window: a second browser is pushed on
                // browserStack and becomes the window's browser.
                recorder.Do(form => BrowserOf(form).ClickElement(Element(BrowserOf(form), "a", "Help")));
                WaitForPage(recorder, "Help");
                recorder.Do(form =>
                {
                    Assert.NotSame(first, Field<SEUMWebBrowser>(form, "browser"));
                    Assert.Equal(2, Field<Stack<SEUMWebBrowser>>(form, "browserStack").Count);
                    Assert.True(Field<Control>(form, "newWindowNotificationPanel").Visible);
                    Click(Field<Control>(form, "dismissNewWindowNotificationLinkLabel"));
                    Assert.False(Field<Control>(form, "newWindowNotificationPanel").Visible);
                    Assert.True(Field<Control>(form, "closeNewWindowPanel").Visible);
                    Assert.Equal("Help", Field<Label>(form, "pageTitleLabel").Text);
                    // Closing the new window pops the stack back to the first browser.
                    Click(Field<Control>(form, "closeNewWindowButton"));
                });

                recorder.Do(form =>
                {
                    Assert.Same(first, Field<SEUMWebBrowser>(form, "browser"));
                    Assert.Equal(1, Field<Stack<SEUMWebBrowser>>(form, "browserStack").Count);
                    Assert.False(Field<Control>(form, "closeNewWindowPanel").Visible);
                });
                var actions = recorder.Do(form => Field<RecordingSequence>(form, "recording")).Steps.SelectMany(s => s.Actions).ToList();
                // The close is recorded as a second-to-last action, followed by a navigate back to
                // the form page as the last one.
                Assert.IsType<ActionCloseWindow>(actions[actions.Count - 2]);
                Assert.Equal(site.Url + "form", ((ActionNavigate)actions.Last()).Url);
                Answer<NameDialog>(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick(), dialog => Press(dialog, "Cancel"));
            });
        }

        /// <summary>The person types the form page's address and starts recording.</summary>
        private static void StartRecording(RecorderProcess recorder, TestSite site)
        {
            // The address is typed before Record, so the recording begins by navigating to the
            // form page.
            recorder.Do(form =>
            {
                Field<Control>(form, "addressBox").Text = site.Url + "form";
                Menu(form, "&Recording", "&Record").PerformClick();
            });
            WaitForPage(recorder, "Form");
        }

        /// <summary>
        /// Records a click in the field, the typing, the checkbox, the Green option and the submit
        /// as two steps, then names the recording.
        /// </summary>
        private void RecordForm(RecorderProcess recorder, TestSite site, string user, string name)
        {
            StartRecording(recorder, site);
            recorder.Do(form =>
            {
                var wb = BrowserOf(form);
                wb.ClickElement(Element(wb, "user"));
                wb.TypeText(user);
                wb.ClickElement(Element(wb, "agree"));
                // The option is chosen by clicking its option element, found by its tag and text.
                wb.ClickElement(Element(wb, "option", "Green"));
                wb.ClickElement(Element(wb, "go"));
            });
            WaitForPage(recorder, "Thanks");
            Answer<NameDialog>(recorder, form => Menu(form, "&Recording", "&Stop").PerformClick(), dialog =>
            {
                Field<TextBox>(dialog, "nameTextBox").Text = name;
                Press(dialog, "OK");
            });
            // The root line of the timeline is the recording's name, so this wait ends once the
            // rename shows.
            WaitFor(recorder, form => Tree(form)[0] == name); // the timeline shows the new name
        }

        /// <summary>
        /// Start-up runs with messages suppressed, the body runs with them shown, and exit answers
        /// No to every message box until the program thread ends.
        /// </summary>
        private void Run(Action<RecorderProcess, TestSite> body)
        {
            UIUtilities.SupressMessage = true; // the start-up questions stay unasked
            try
            {
                using (var site = new TestSite(Serve))
                using (var recorder = new RecorderProcess())
                {
                    UIUtilities.SupressMessage = false; // the window is up: its messages show, as to a person
                    body(recorder, site);
                    // Leaving asks to save a changed recording: the answer is No.
                    recorder.Form.BeginInvoke((Action)(() => Application.Exit()));
                    // Polls for up to 200 × 50 ms = 10 s. Each visible No button is pressed with
                    // BeginInvoke on its own thread, so the test thread never blocks on the box's
                    // modal loop.
                    for (int i = 0; i < 200 && !recorder.WaitForExit(0); i++)
                    {
                        Thread.Sleep(50);
                        var no = MessageBoxes().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text.Replace("&", "") == "No");
                        if (no != null) no.BeginInvoke((Action)no.PerformClick);
                    }
                    Assert.True(recorder.WaitForExit(0), "the recorder did not close");
                }
            }
            finally
            {
                // The setting is restored even when start-up throws, so later tests do not run
                // with messages suppressed.
                UIUtilities.SupressMessage = false;
            }
        }

        private static IEnumerable<Form> MessageBoxes()
        {
            // Message boxes are matched by their class name, and only visible ones count.
            return Ui.OpenForms().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList();
        }

        /// <summary>Runs the job on the window's thread and answers the message boxes it shows in turn; returns their texts.</summary>
        private static List<string> Boxes(RecorderProcess recorder, Action<MainForm> job, params string[] answers)
        {
            var texts = new List<string>();
            // BeginInvoke is used because the job blocks in each box's modal loop, and the test
            // thread must stay free to answer.
            var done = recorder.Form.BeginInvoke(job, recorder.Form);
            foreach (var answer in answers)
            {
                var box = Dialog<Form>(f => f.GetType().Name == "MessageBoxForm");
                // Each text has the form "caption: message", with the message read from the box's
                // private msgbox_text field.
                texts.Add(box.Text + ": " + Field<string>(box, "msgbox_text"));
                Answer(recorder, box, b => Press(b, answer));
            }
            // The job must end within 30 s of the last answer; a job that shows more boxes than
            // there are answers stops here.
            Assert.True(done.AsyncWaitHandle.WaitOne(30000), "the job did not end");
            return texts;
        }

        /// <summary>Runs the job on the window's thread and answers the modal dialog it opens.</summary>
        private static void Answer<T>(RecorderProcess recorder, Action<MainForm> job, Action<T> answer) where T : Form
        {
            var done = recorder.Form.BeginInvoke(job, recorder.Form);
            // The first visible dialog of type T is answered, whatever it shows.
            Answer(recorder, Dialog<T>(f => true), answer);
            Assert.True(done.AsyncWaitHandle.WaitOne(30000), "the job did not end");
        }

        private static T Dialog<T>(Func<T, bool> match) where T : Form
        {
            // Polls for up to 600 × 50 ms = 30 s before giving up.
            for (int i = 0; i < 600; i++)
            {
                var dialog = Ui.OpenForms().OfType<T>().FirstOrDefault(f => f.Visible && match(f));
                if (dialog != null) return dialog;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no " + typeof(T).Name);
        }

        /// <summary>
        /// Answers the dialog on its thread. Mono's modal loop ends only at the next window message,
        /// so one is made (Invalidate); then waits until the window's thread has left the dialog's
        /// loop or the next dialog is up, as a person's next click would find it.
        /// </summary>
        private static void Answer<T>(RecorderProcess recorder, T dialog, Action<T> answer) where T : Form
        {
            // The depth counts the ShowDialog frames on the stack of whichever thread runs it. It
            // is run through Do, so it measures the window thread's modal nesting.
            Func<MainForm, int> depth = form => new StackTrace().GetFrames().Count(f => f.GetMethod().Name == "ShowDialog");
            int before = recorder.Do(depth);
            dialog.Invoke((Action)(() => { answer(dialog); recorder.Form.Invalidate(true); }));
            // The wait ends when the depth drops below its earlier value, when another visible
            // modal form appears, or after 200 × 20 ms = 4 s.
            for (int i = 0; i < 200 && recorder.Do(depth) >= before && !Ui.OpenForms().Any(f => f.Visible && f.Modal && f != dialog); i++)
                Thread.Sleep(20);
        }

        private static void Press(Form dialog, string button)
        {
            // Ampersands are stripped so that "&No" matches "No"; First throws if no button has
            // the text.
            dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        /// <summary>A click on a toolbar button (a picture box), which a person can click only when it is enabled.</summary>
        private static void Click(Control button)
        {
            // A disabled control fails the test instead of being clicked.
            Assert.True(button.Enabled, button.Name + " is disabled");
            var link = button as LinkLabel;
            if (link != null)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            else
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
        }

        private static void WaitFor(RecorderProcess recorder, Func<MainForm, bool> condition)
        {
            // The condition is checked on the window's thread every 50 ms for up to 400 tries,
            // about 20 s, then asserted one last time.
            for (int i = 0; i < 400 && !recorder.Do(condition); i++) Thread.Sleep(50);
            Assert.True(recorder.Do(condition), "timed out");
        }

        private static void WaitForPage(RecorderProcess recorder, string title)
        {
            // Busy has to be false as well, because a reload keeps the old title while the page
            // loads.
            WaitFor(recorder, form => !BrowserOf(form).Busy && BrowserOf(form).DocumentTitle == title);
        }

        /// <summary>The timeline's lines: the recording, its steps and their actions.</summary>
        private static List<string> Tree(MainForm form)
        {
            // The TreeView is the private _tree inside the recordingSequenceView control.
            var tree = Field<TreeView>(Field<Control>(form, "recordingSequenceView"), "_tree");
            return Flatten(tree.Nodes).Select(n => n.Text).ToList();
        }

        private static object Selected(MainForm form)
        {
            var node = Field<TreeView>(Field<Control>(form, "recordingSequenceView"), "_tree").SelectedNode;
            // A selected node's Tag is its recording object, such as an action; with no selection
            // the result is null.
            return node == null ? null : node.Tag;
        }

        private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes)
        {
            // Pre-order: each node comes before its children, so the order is the recording, a
            // step and its actions, then the next step.
            return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Flatten(n.Nodes)));
        }

        /// <summary>The element of the page shown whose name attribute (or tag and text) is given.</summary>
        private static IHTMLElement Element(cEXWB wb, string name, string text = null)
        {
            var doc = ((WebBrowserObject)wb.WebbrowserObject).HtmlDocument;
            // Without text, the element is matched on its name attribute. With text, tagName is
            // compared in upper case and innerText must equal the text. First throws when nothing
            // matches.
            return doc.Elements.First(e => text == null ? Equals(e.getAttribute("name"), name) : e.tagName == name.ToUpperInvariant() && e.innerText == text);
        }

        private void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            // Runs on the site's thread, which reads withUserField from there. When the flag is
            // false, the text input is cut out of the page.
            if (path == "/form") TestSite.Send(context, withUserField ? FormPage : FormPage.Replace("<input type=\"text\" name=\"user\">", ""));
            else if (path == "/submit")
            {
                Thread.Sleep(300); // a page that takes its time, as its step's duration shows
                // The submitted user name is HTML-encoded into the Thanks page.
                TestSite.Send(context, "<html><head><title>Thanks</title></head><body><p>Thanks " + WebUtility.HtmlEncode(context.Request.QueryString["user"]) + "</p></body></html>");
            }
            else if (path == "/popup") TestSite.Send(context, "<html><head><title>Help</title></head><body><p>Help text</p></body></html>");
            else context.Response.StatusCode = 404;
        }
    }
}
