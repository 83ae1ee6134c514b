/*
 * Checks the Common library through its public API: recordings saved to XML with and without a
 * file password, the edit journal behind Undo and Redo, how actions link across steps, equality of
 * element identifications, cloning and disposing run results, and writing results to XML and to a
 * zip. Input builds one INPUT identification at /HTML:0/BODY:0/INPUT:1 in the TOP frame.
 * TwoStepRecording uses it to make the five-action recording that the persistence, linking and
 * result tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Common.XMLPersistence;
using Xunit;

namespace ValteMex.SEUM.Tests
{
    public class CommonTests
    {
        private static ElementIdentification Input(string type, string name)
        {
            // The tag goes to the constructor, and type and name are the only attributes. Two
            // calls with the same arguments therefore give identifications with equal contents,
            // which EqualElementsAreOneKey depends on.
            var id = new ElementIdentification("INPUT");
            id.Attributes.Add(new ElementAttribute("type", type));
            id.Attributes.Add(new ElementAttribute("name", name));
            // Each AddChild adds one path segment of tag and index; ToString writes them as
            // /HTML:0/BODY:0/INPUT:1, as the persistence test checks.
            id.Location.AddChild("HTML", 0);
            id.Location.AddChild("BODY", 0);
            id.Location.AddChild("INPUT", 1);
            id.FramesLocation.AddParent("TOP");
            return id;
        }

        private static Recording TwoStepRecording()
        {
            var recording = new Recording { Name = "Login" };
            recording.AddAction(new ActionNavigate("Login", "http://127.0.0.1/login", true));
            // This text is typed into a type=password input, so it is the text the saved files
            // must not show in plain form.
            recording.AddAction(new ActionTextWrite(Input("password", "pwd"), "s3cr3t-typed", 0));
            recording.AddAction(new ActionClick(Input("submit", "go")));
            recording.AddAction(new ActionNavigate("Home", "http://127.0.0.1/home", false));
            recording.AddAction(new ActionVerifyContent("Welcome", true));
            return recording;
        }

        [Fact]
        public void RecordingSavedWithPasswordOpensWithSameStepsAndRefusesWrongPassword()
        {
            var original = TwoStepRecording();
            // The second and third arguments save with a file password; FromXML needs the same
            // pair to open the result.
            string xml = Recording2XML.ToXMLString(original, true, "file-pass");

            // With a password even the verify text is absent, so more than password-field text is
            // hidden.
            Assert.DoesNotContain("s3cr3t-typed", xml);
            Assert.DoesNotContain("Welcome", xml);

            var opened = Recording2XML.FromXML(XElement.Parse(xml), true, "file-pass");
            Assert.Equal(original.Name, opened.Name);
            Assert.Equal(original.Steps.Select(s => s.Name), opened.Steps.Select(s => s.Name));
            // Descriptions are compared in order over all steps, which checks that both the step
            // split and the action order survive.
            Assert.Equal(original.Steps.SelectMany(s => s.Actions).Select(a => a.Description),
                         opened.Steps.SelectMany(s => s.Actions).Select(a => a.Description));

            var typed = opened.Steps.First().Actions.OfType<ActionTextWrite>().Single();
            Assert.Equal("s3cr3t-typed", typed.Text);
            Assert.Equal("/HTML:0/BODY:0/INPUT:1", typed.ElementIdentification.Location.ToString());
            // The type=password input is expected back as a PasswordField.
            Assert.Equal(ElementType.PasswordField, typed.ElementIdentification.ElementType);
            Assert.Equal("Welcome", opened.Steps.Last().Actions.OfType<ActionVerifyContent>().Single().TextToVerify);

            // The same XML opened with another password throws SEUMCryptographicException instead
            // of returning a recording.
            Assert.Throws<SEUMCryptographicException>(() => Recording2XML.FromXML(XElement.Parse(xml), true, "wrong-pass"));
        }

        [Fact]
        public void PlainFileKeepsPasswordFieldTextOutOfTheFile()
        {
            // Without a password the text typed into the password field is still absent from the
            // XML, yet FromXML restores it, so it is kept in another form.
            string xml = Recording2XML.ToXMLString(TwoStepRecording());
            Assert.DoesNotContain("s3cr3t-typed", xml);
            var typed = Recording2XML.FromXML(xml).Steps.First().Actions.OfType<ActionTextWrite>().Single();
            Assert.Equal("s3cr3t-typed", typed.Text);
        }

        [Fact]
        public void EditsAreJournaledForUndoAndRedo()
        {
            var recording = new Recording { Name = "Before" };
            recording.AddAction(new ActionNavigate("Start", "http://127.0.0.1/", true));
            recording.AddAction(new ActionClick(Input("submit", "go")));
            recording.Rename("After");

            // Undo walks the journal backwards: the rename first, then the click, then the
            // navigate, after which nothing is left to undo.
            recording.Undo();
            Assert.Equal("Before", recording.Name);
            recording.Undo();
            Assert.Single(recording.Steps.Single().Actions);
            recording.Undo();
            Assert.Empty(recording.Steps);
            Assert.False(recording.CanUndo);

            // Three redos replay the same edits forwards and leave nothing to redo.
            recording.Redo();
            recording.Redo();
            recording.Redo();
            Assert.Equal("After", recording.Name);
            Assert.Equal(2, recording.Steps.Single().Actions.Count());
            Assert.False(recording.CanRedo);
        }

        // A page whose title is still empty at navigation is recorded again when it completes.
        [Fact]
        public void EditAfterAPageCompletesIsUndoneAlone()
        {
            var recording = new Recording { Name = "Before" };
            recording.AddAction(new ActionNavigate("", "http://127.0.0.1/", true));
            // The same URL again, marked as coming from the document-complete event.
            recording.AddAction(new ActionNavigate("", "http://127.0.0.1/", true) { IsFromDocumentCompleteEvent = true });
            recording.Rename("After");

            // One undo reverts only the rename, and the recording still holds a single step.
            recording.Undo();
            Assert.Equal("Before", recording.Name);
            Assert.Single(recording.Steps);
        }

        [Fact]
        public void ActionAddedToAnEarlierStepLinksOnToTheNextStep()
        {
            var recording = TwoStepRecording();
            var first = recording.Steps.First();
            var last = first.Actions.Last();
            var added = new ActionClick(Input("submit", "again"));
            // The action is added to the first step, not at the end of the recording.
            first.AddAction(added);

            // The NextAction chain stays whole: the step's old last action now points to the new
            // one, and the new one points to the first action of the last step.
            Assert.Same(added, last.NextAction);
            Assert.Same(recording.Steps.Last().Actions.First(), added.NextAction);
        }

        [Fact]
        public void EqualElementsAreOneKey()
        {
            // Two separately built but equal identifications collapse to one set entry, so
            // equality and hash code follow the contents.
            Assert.Single(new HashSet<ElementIdentification> { Input("text", "q"), Input("text", "q") });
        }

        [Fact]
        public void ClonedRunResultKeepsItsOwnResultsWhenTheOriginalIsDisposed()
        {
            var run = new RunResult(TwoStepRecording());
            var step = run.StepsResults.Last();
            // Gives the step a failure screenshot and makes it current, so the clone has both to
            // copy.
            var failure = step.ScreenshotFailure = new PageScreenshot(step.StepId, new byte[] { 1 });
            run.CurrentStepResult = step;
            var clone = run.Clone();
            // Disposing the original clears its own step's screenshot, so the clone must hold
            // separate objects.
            run.Dispose();
            Assert.Null(step.ScreenshotFailure);

            var cloned = clone.StepsResults.Last();
            // The clone's indexers and CurrentStepResult resolve to the clone's own step and
            // action results, not to the original's.
            Assert.Same(cloned, clone[step.StepId]);
            Assert.Same(cloned, clone.CurrentStepResult);
            Assert.NotSame(failure, cloned.ScreenshotFailure);
            var action = cloned.ActionsResults.First();
            Assert.Same(action, cloned[action.ActionId]);
        }

        [Fact]
        public void RunResultsRoundTripAndArePackedIntoZip()
        {
            var recording = TwoStepRecording();
            var run = new RunResult(recording) { Successful = false, Finished = true };
            var failed = run.StepsResults.Last();
            failed.Executed = true;
            // The step is executed and has a fail exception; read back, it reports Failed and the
            // exception keeps its concrete type.
            failed.FailException = new ContentVerificationFailedException("<html/>", "Welcome", true);

            var read = Result2XML.FromXML(Result2XML.ToXML(run));
            Assert.Equal(run.StepsResults.Select(s => s.StepId), read.StepsResults.Select(s => s.StepId));
            Assert.Equal(RunStatus.Failed, read.StepsResults.Last().Status);
            Assert.IsType<ContentVerificationFailedException>(read.StepsResults.Last().FailException);

            // Returns the path of the written zip, whose entries are named after the recording:
            // Login.xml and Login.html.
            string zip = ResultsHelper.SaveResults(Guid.NewGuid(), new EventArgs<RunResult>(run), "<html>page</html>", 1, 1, "", "1.0.0");
            using (var file = new ZipFile(zip))
            {
                var names = file.Cast<ZipEntry>().Select(e => e.Name).ToList();
                Assert.Contains(names, n => n.EndsWith("Login.xml"));
                Assert.Contains(names, n => n.EndsWith("Login.html"));
            }
            // SaveResults leaves the zip on disk, so the test removes it.
            File.Delete(zip);
        }

        [Fact]
        public void LicenceValidationRefusesWithoutLicence()
        {
            // With no licence available the singleton fails validation; the expected message ends
            // with a space.
            var ex = Assert.Throws<SEUMLicensingException>(() => LicenseHelper.ValidateLicense(Common.Licensing.Instance, LicensedModule.Website));
            Assert.Equal("License is expired or not available. ", ex.Message);
        }
    }
}
