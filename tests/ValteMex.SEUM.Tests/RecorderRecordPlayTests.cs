using System;
using System.Collections.Generic;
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
using Xunit;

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

        [Fact]
        public void RecordTurnsThePersonsActionsIntoStepsAndAsksAName()
        {
            Run((recorder, site) =>
            {
                RecordForm(recorder, site, "alice", "Shop");

                var recording = recorder.Do(form => Field<RecordingSequence>(form, "recording"));
                var actions = recording.Steps.SelectMany(s => s.Actions).ToList();
                Assert.Equal("Shop", recording.Name);
                Assert.Equal(new[] { "Form", "Thanks" }, recording.Steps.Select(s => s.Name));
                Assert.IsType<ActionNavigate>(actions[0]);
                Assert.Equal("alice", ((ActionTextWrite)actions[1]).Text);
                Assert.True(((ActionCheckbox)actions[2]).IsChecked);
                Assert.Equal("g", ((ActionSelectList)actions[3]).Value);
                Assert.IsType<ActionClick>(actions[4]);
                Assert.Equal(site.Url + "submit?user=alice&agree=yes&color=g&go=Send", ((ActionNavigate)actions[5]).Url);
                WaitFor(recorder, form => Tree(form).Count == 9 && Tree(form)[0] == "Shop");

                // The page's sw://record/ link starts a new recording, as Record does (the changed one is not saved).
                recorder.Do(form =>
                {
                    Field<Control>(form, "addressBox").Text = site.Url + "form";
                    Click(Field<Control>(form, "goRecorderToolbarButton"));
                });
                WaitForPage(recorder, "Form");
                Boxes(recorder, form => Browser(form).ClickElement(Element(Browser(form), "a", "Record again")), "No");
                WaitForPage(recorder, "Form");
                recording = recorder.Do(form => Field<RecordingSequence>(form, "recording"));
                Assert.Equal(RecordingSequenceState.Recording, recording.CurrentState);
                Assert.Equal(site.Url + "form", ((ActionNavigate)recording.Steps.Single().Actions.Single()).Url);
                Answer<NameDialog>(recorder, form => Menu(form, "&Stop").PerformClick(), dialog => Press(dialog, "Cancel"));
            });
        }

        [Fact]
        public void MatchContentAddsAVerificationWhileRecordingAndAfterTheSelectedActionWhenStopped()
        {
            Run((recorder, site) =>
            {
                recorder.Do(form =>
                {
                    Field<Control>(form, "addressBox").Text = site.Url + "form";
                    Menu(form, "&Record").PerformClick();
                });
                WaitForPage(recorder, "Form");
                Answer<VerifyContentDialog>(recorder, form => Menu(form, "&Match Content...").PerformClick(), dialog =>
                {
                    Field<TextBox>(dialog, "textBox").Text = "Help";
                    Press(dialog, "OK");
                });
                Answer<NameDialog>(recorder, form => Menu(form, "&Stop").PerformClick(), dialog => Press(dialog, "Cancel"));

                // Stopped: the check goes right after the action selected in the timeline.
                var recording = recorder.Do(form => Field<RecordingSequence>(form, "recording"));
                var navigate = recording.Steps.Single().Actions.First();
                WaitFor(recorder, form => Tree(form).Count == 4);
                Answer<VerifyContentDialog>(recorder, form =>
                {
                    var tree = Field<TreeView>(Field<Control>(form, "recordingSequenceView"), "_tree");
                    tree.SelectedNode = Flatten(tree.Nodes).Single(n => n.Tag == navigate);
                    Menu(form, "&Match Content...").PerformClick();
                }, dialog =>
                {
                    Field<TextBox>(dialog, "textBox").Text = "Error";
                    Field<RadioButton>(dialog, "shouldNotContainRadioButton").PerformClick();
                    Press(dialog, "OK");
                });

                var actions = recording.Steps.Single().Actions.ToList();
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

                var passed = Boxes(recorder, form => Menu(form, "&Play").PerformClick(), "OK");
                Assert.Matches(@"^Web Transaction Watcher: Run completed in \d+(\.\d+)? seconds$", passed.Single());
                Assert.Equal("Step 2 of 2", recorder.Do(form => Field<Label>(form, "playingStepsLabel").Text));
                Assert.Equal(2, recorder.Do(form => Field<ProgressBar>(form, "playingProgressBar").Value));
                var tree = recorder.Do(form => Tree(form));
                Assert.Matches(@"^1\) \d+(\.\d+)? sec :  Form$", tree[1]);
                Assert.Matches(@"^2\) 0\.[3-9]\d* sec :  Thanks$", tree[7]);

                // The page has lost its text field: skipping it is declined, then accepted.
                withUserField = false;
                var failed = Boxes(recorder, form => Menu(form, "&Play").PerformClick(), "No", "OK", "No");
                Assert.Equal("Element not found: Element for last action was not found on the page.\nDo you want to skip this action and try to continue?", failed[0]);
                Assert.StartsWith("Web Transaction Watcher: Run failed: ", failed[1]);
                Assert.Contains("Reason: ", failed[1]);
                Assert.StartsWith("Submit: May we include", failed[2]);

                var skipped = Boxes(recorder, form => Menu(form, "&Play").PerformClick(), "Yes", "OK", "Yes", "OK");
                Assert.StartsWith("Element not found: ", skipped[0]);
                Assert.StartsWith("Web Transaction Watcher: Run completed in ", skipped[1]);
                Assert.Equal("Web Transaction Watcher: There is 1 skipped action. Do you want to remove it from recording?", skipped[2]);
                var actions = recorder.Do(form => Field<RecordingSequence>(form, "recording")).Steps.First().Actions;
                Assert.DoesNotContain(actions, a => a is ActionTextWrite);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + recorder.Do(form => Field<TextBox>(form, "consoleBox").Text));
            });
        }

        private void RecordForm(RecorderProcess recorder, TestSite site, string user, string name)
        {
            recorder.Do(form =>
            {
                Field<Control>(form, "addressBox").Text = site.Url + "form";
                Menu(form, "&Record").PerformClick();
            });
            WaitForPage(recorder, "Form");
            recorder.Do(form =>
            {
                var wb = Browser(form);
                wb.ClickElement(Element(wb, "user"));
                wb.TypeText(user);
                wb.ClickElement(Element(wb, "agree"));
                wb.ClickElement(Element(wb, "option", "Green"));
                wb.ClickElement(Element(wb, "go"));
            });
            WaitForPage(recorder, "Thanks");
            Answer<NameDialog>(recorder, form => Menu(form, "&Stop").PerformClick(), dialog =>
            {
                Field<TextBox>(dialog, "nameTextBox").Text = name;
                Press(dialog, "OK");
            });
        }

        private void Run(Action<RecorderProcess, TestSite> body)
        {
            UIUtilities.SupressMessage = true; // the start-up questions stay unasked
            try
            {
                using (var site = new TestSite(Serve))
                using (var recorder = new RecorderProcess())
                {
                    body(recorder, site);
                    // Leaving asks to save a changed recording: the answer is No.
                    recorder.Form.BeginInvoke((Action)(() => Application.Exit()));
                    for (int i = 0; i < 200 && !recorder.WaitForExit(0); i++)
                    {
                        Thread.Sleep(50);
                        var no = MessageBoxes().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text.Replace("&", "") == "No");
                        if (no != null) no.BeginInvoke((Action)no.PerformClick);
                    }
                }
            }
            finally
            {
                UIUtilities.SupressMessage = false;
            }
        }

        private static IEnumerable<Form> MessageBoxes()
        {
            return Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList();
        }

        /// <summary>Runs the job on the window's thread and answers the message boxes it shows in turn; returns their texts.</summary>
        private static List<string> Boxes(RecorderProcess recorder, Action<MainForm> job, params string[] answers)
        {
            var texts = new List<string>();
            var done = recorder.Form.BeginInvoke(job, recorder.Form);
            foreach (var answer in answers)
            {
                Form box = null;
                for (int i = 0; i < 600 && box == null; i++)
                {
                    Thread.Sleep(50);
                    box = MessageBoxes().FirstOrDefault();
                }
                Assert.True(box != null, "no message box for " + answer + " after " + string.Join(" | ", texts));
                texts.Add(box.Text + ": " + Field<string>(box, "msgbox_text"));
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + texts.Last());
                box.Invoke((Action)(() => Press(box, answer)));
                // Until the box is gone the window's thread is still in its modal loop.
                int k = 0;
                recorder.Form.BeginInvoke((Action)(() => { }));
                for (; k < 250 && !box.IsDisposed; k++) Thread.Sleep(20);
                Console.WriteLine("waited " + k + " visible " + box.Visible + " disposed " + box.IsDisposed);
            }
            Assert.True(done.AsyncWaitHandle.WaitOne(30000), "the job did not end");
            return texts;
        }

        /// <summary>Runs the job on the window's thread and answers the modal dialog it opens.</summary>
        private static void Answer<T>(RecorderProcess recorder, Action<MainForm> job, Action<T> answer) where T : Form
        {
            var done = recorder.Form.BeginInvoke(job, recorder.Form);
            T dialog = null;
            for (int i = 0; i < 300 && dialog == null; i++)
            {
                Thread.Sleep(50);
                dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            }
            Assert.NotNull(dialog);
            dialog.Invoke(answer, dialog);
            Assert.True(done.AsyncWaitHandle.WaitOne(30000), "the job did not end");
        }

        private static void Press(Form dialog, string button)
        {
            dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        /// <summary>A click on a toolbar button (a picture box), which a person can click only when it is enabled.</summary>
        private static void Click(Control button)
        {
            Assert.True(button.Enabled, button.Name + " is disabled");
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
        }

        private static void WaitFor(RecorderProcess recorder, Func<MainForm, bool> condition)
        {
            for (int i = 0; i < 400 && !recorder.Do(condition); i++) Thread.Sleep(50);
            Assert.True(recorder.Do(condition), "timed out");
        }

        private static void WaitForPage(RecorderProcess recorder, string title)
        {
            WaitFor(recorder, form => !Browser(form).Busy && Browser(form).DocumentTitle == title);
        }

        /// <summary>The timeline's lines: the recording, its steps and their actions.</summary>
        private static List<string> Tree(MainForm form)
        {
            var tree = Field<TreeView>(Field<Control>(form, "recordingSequenceView"), "_tree");
            return Flatten(tree.Nodes).Select(n => n.Text).ToList();
        }

        private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Flatten(n.Nodes)));
        }

        private static cEXWB Browser(MainForm form)
        {
            return Field<SEUMWebBrowser>(form, "browser").InternalBrowser;
        }

        private static ToolStripMenuItem Menu(MainForm form, string item)
        {
            var recording = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().First(m => m.Text == "&Recording");
            return recording.DropDownItems.OfType<ToolStripMenuItem>().First(m => m.Text == item);
        }

        private static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>The element of the page shown whose name attribute (or tag and text) is given.</summary>
        private static IHTMLElement Element(cEXWB wb, string name, string text = null)
        {
            var doc = ((WebBrowserObject)wb.WebbrowserObject).HtmlDocument;
            return doc.Elements.First(e => text == null ? Equals(e.getAttribute("name"), name) : e.tagName == name.ToUpperInvariant() && e.innerText == text);
        }

        private void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            if (path == "/form") TestSite.Send(context, withUserField ? FormPage : FormPage.Replace("<input type=\"text\" name=\"user\">", ""));
            else if (path == "/submit")
            {
                Thread.Sleep(300); // a page that takes its time, as its step's duration shows
                TestSite.Send(context, "<html><head><title>Thanks</title></head><body><p>Thanks " + WebUtility.HtmlEncode(context.Request.QueryString["user"]) + "</p></body></html>");
            }
            else if (path == "/popup") TestSite.Send(context, "<html><head><title>Help</title></head><body><p>Help text</p></body></html>");
            else context.Response.StatusCode = 404;
        }
    }
}
