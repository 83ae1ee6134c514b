using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValteMex.Logging;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Recorder.Configuration;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Recorder's Main window
    /// </summary>
    public partial class MainForm : Form
    {
        #region Buttons state configuration

        ///<summary>
        ///Changes the view for playing in recording mode
        ///</summary>
        private void SetupControlsState(ButtonConfiguration btnConfig)
        {
            // Each case assigns the controls explicitly rather than relying on the previous mode.
            // Playing, Debugging and Paused lock editing and navigation and leave only stop, help
            // and the Cancel button usable. Recording keeps the browser and address bar live, and
            // Stopped depends on whether a recording is loaded.
            switch (btnConfig)
            {
                // The browser is disabled so user input cannot reach the page while the player
                // drives it.
                case ButtonConfiguration.Playing:

                    // HideStartupPage may make gettingStartedPanel visible again, so it must run
                    // before the panel assignments below, which hide that panel for this mode.
                    HideStartupPage();

                    closeNewWindowButton.Enabled = false;

                    browser.Enabled = false;
                    newRecordingButton.Enabled = false;
                    openRecordingButton.Enabled = false;
                    saveRecordingButton.Enabled = false;

                    undoToolStripButton.Enabled = false;
                    redoToolStripButton.Enabled = false;

                    newRecordingToolStripMenuItem.Enabled = false;
                    openToolStripMenuItem.Enabled = false;
                    saveToolStripMenuItem.Enabled = false;
                    saveAsToolStripMenuItem.Enabled = false;

                    undoToolStripMenuItem.Enabled = false;
                    redoToolStripMenuItem.Enabled = false;

                    recordToolStripMenuItem.Enabled = false;
                    stopToolStripMenuItem.Enabled = true;
                    matchContentToolStripMenuItem.Enabled = false;
                    playToolStripMenuItem.Enabled = false;
                    debugToolStripMenuItem.Enabled = false;
                    helpToolStripMenuItem.Enabled = true;
                    thwackUserForumToolStripMenuItem.Enabled = true;
                    aboutRecorderToolStripMenuItem.Enabled = false;

                    backRecorderToolbarButton.Enabled = false;
                    forwardRecorderToolbarButton.Enabled = false;
                    // This field is cleared here together with disabling back and forward, and the
                    // Stopped case sets it back to true after refreshing those buttons from the
                    // browser history.
                    refreshBrowserHistoryControlsState = false;
                    refreshRecorderToolbarButton.Enabled = false;
                    // The address box becomes read-only so the URL shown during playback cannot be
                    // edited.
                    addressBox.ReadOnly = true;
                    addressBox.ShowAlternativeText = false;
                    goRecorderToolbarButton.Enabled = false;

                    recordRecorderToolbarButton.Enabled = false;
                    stopRecorderToolbarButton.Enabled = true;
                    matchContentRecorderToolbarButton.Enabled = false;
                    playRecorderToolbarButton.Enabled = false;
                    debugRecorderToolbarButton.Enabled = false;

                    recordingPanel.Visible = false;
                    playingPanel.Visible = true;
                    newWindowNotificationPanel.Visible = false;
                    closeNewWindowPanel.Visible = false;
                    stoppedRecordingPanel.Visible = false;
                    gettingStartedPanel.Visible = false;

                    RefreshNewWindowPanelPermissions();
                    
                    // During a run the play button works as a cancel button; Recording and Stopped
                    // restore the "Play Now" text.
                    playBtn.Text = "Cancel";
                    playBtn.Enabled = true;
                    lblNextPolling.Text = "Playing in progress";

                    break;

                // Same lock-down as Playing, so a debug run shows the playing panel and the Cancel
                // button too.
                case ButtonConfiguration.Debugging:

                    HideStartupPage();

                    closeNewWindowButton.Enabled = false;

                    browser.Enabled = false;
                    newRecordingButton.Enabled = false;
                    openRecordingButton.Enabled = false;
                    saveRecordingButton.Enabled = false;

                    undoToolStripButton.Enabled = false;
                    redoToolStripButton.Enabled = false;

                    newRecordingToolStripMenuItem.Enabled = false;
                    openToolStripMenuItem.Enabled = false;
                    saveToolStripMenuItem.Enabled = false;
                    saveAsToolStripMenuItem.Enabled = false;

                    undoToolStripMenuItem.Enabled = false;
                    redoToolStripMenuItem.Enabled = false;

                    recordToolStripMenuItem.Enabled = false;
                    stopToolStripMenuItem.Enabled = true;
                    matchContentToolStripMenuItem.Enabled = false;
                    playToolStripMenuItem.Enabled = false;
                    debugToolStripMenuItem.Enabled = false;
                    helpToolStripMenuItem.Enabled = true;
                    thwackUserForumToolStripMenuItem.Enabled = true;
                    aboutRecorderToolStripMenuItem.Enabled = false;

                    backRecorderToolbarButton.Enabled = false;
                    forwardRecorderToolbarButton.Enabled = false;
                    refreshBrowserHistoryControlsState = false;
                    refreshRecorderToolbarButton.Enabled = false;
                    addressBox.ReadOnly = true;
                    addressBox.ShowAlternativeText = false;
                    goRecorderToolbarButton.Enabled = false;

                    recordRecorderToolbarButton.Enabled = false;
                    stopRecorderToolbarButton.Enabled = true;
                    matchContentRecorderToolbarButton.Enabled = false;
                    playRecorderToolbarButton.Enabled = false;
                    debugRecorderToolbarButton.Enabled = false;

                    recordingPanel.Visible = false;
                    playingPanel.Visible = true;
                    stoppedRecordingPanel.Visible = false;
                    gettingStartedPanel.Visible = false;

                    RefreshNewWindowPanelPermissions();
                    
                    playBtn.Text = "Cancel";
                    playBtn.Enabled = true;
                    lblNextPolling.Text = "Playing in progress";

                    break;

                // In recording mode the browser is enabled and focused so the user's input goes to
                // the page being recorded.
                case ButtonConfiguration.Recording:

                    HideStartupPage();

                    closeNewWindowButton.Enabled = true;

                    browser.Enabled = true;
                    browser.Focus();
                    newRecordingButton.Enabled = false;
                    openRecordingButton.Enabled = false;
                    saveRecordingButton.Enabled = false;

                    // Undo and redo follow the recording's history; CanUndo and CanRedo return
                    // false when no recording is loaded.
                    undoToolStripButton.Enabled = CanUndo();
                    redoToolStripButton.Enabled = CanRedo();

                    newRecordingToolStripMenuItem.Enabled = false;
                    openToolStripMenuItem.Enabled = false;
                    saveToolStripMenuItem.Enabled = false;
                    saveAsToolStripMenuItem.Enabled = false;

                    undoToolStripMenuItem.Enabled = CanUndo();
                    redoToolStripMenuItem.Enabled = CanRedo();

                    recordToolStripMenuItem.Enabled = false;
                    stopToolStripMenuItem.Enabled = true;
                    // Match content is enabled only here and in Stopped with a recording, the two
                    // states in which AddVerifyTextAction does anything.
                    matchContentToolStripMenuItem.Enabled = true;
                    playToolStripMenuItem.Enabled = false;
                    debugToolStripMenuItem.Enabled = false;
                    helpToolStripMenuItem.Enabled = true;
                    thwackUserForumToolStripMenuItem.Enabled = true;
                    aboutRecorderToolStripMenuItem.Enabled = false;

                    backRecorderToolbarButton.Enabled = false;
                    forwardRecorderToolbarButton.Enabled = false;
                    refreshBrowserHistoryControlsState = false;
                    refreshRecorderToolbarButton.Enabled = false;
                    // The address box and Go button stay usable so the user can navigate to other
                    // pages while recording.
                    addressBox.ReadOnly = false;
                    goRecorderToolbarButton.Enabled = true;

                    recordRecorderToolbarButton.Enabled = false;
                    stopRecorderToolbarButton.Enabled = true;
                    matchContentRecorderToolbarButton.Enabled = true;
                    playRecorderToolbarButton.Enabled = false;
                    debugRecorderToolbarButton.Enabled = false;

                    recordingPanel.Visible = true;
                    playingPanel.Visible = false;
                    newWindowNotificationPanel.Visible = false;
                    closeNewWindowPanel.Visible = false;
                    // The second pane of splitContainer is shown while recording; Stopped without
                    // a recording collapses it again.
                    splitContainer.Panel2Collapsed = false;
                    stoppedRecordingPanel.Visible = false;
                    gettingStartedPanel.Visible = false;

                    RefreshNewWindowPanelPermissions();

                    playBtn.Text = "Play Now";
                    playBtn.Enabled = false;
                    lblNextPolling.Text = string.Empty;

                    break;

                // Paused is set by Debug when an already running debug player is told to continue.
                // Unlike the other run modes it does not call HideStartupPage.
                case ButtonConfiguration.Paused:

                    closeNewWindowButton.Enabled = false;

                    browser.Enabled = false;
                    newRecordingButton.Enabled = false;
                    openRecordingButton.Enabled = false;
                    saveRecordingButton.Enabled = false;

                    undoToolStripButton.Enabled = CanUndo();
                    redoToolStripButton.Enabled = CanRedo();

                    newRecordingToolStripMenuItem.Enabled = false;
                    openToolStripMenuItem.Enabled = false;
                    saveToolStripMenuItem.Enabled = false;
                    saveAsToolStripMenuItem.Enabled = false;

                    undoToolStripMenuItem.Enabled = CanUndo();
                    redoToolStripMenuItem.Enabled = CanRedo();

                    recordToolStripMenuItem.Enabled = false;
                    stopToolStripMenuItem.Enabled = true;
                    matchContentToolStripMenuItem.Enabled = false;
                    playToolStripMenuItem.Enabled = false;
                    debugToolStripMenuItem.Enabled = false;
                    helpToolStripMenuItem.Enabled = true;
                    thwackUserForumToolStripMenuItem.Enabled = true;
                    aboutRecorderToolStripMenuItem.Enabled = false;

                    backRecorderToolbarButton.Enabled = false;
                    forwardRecorderToolbarButton.Enabled = false;
                    refreshBrowserHistoryControlsState = false;
                    refreshRecorderToolbarButton.Enabled = false;
                    addressBox.ReadOnly = true;
                    goRecorderToolbarButton.Enabled = false;

                    recordRecorderToolbarButton.Enabled = false;
                    stopRecorderToolbarButton.Enabled = true;
                    matchContentRecorderToolbarButton.Enabled = false;
                    playRecorderToolbarButton.Enabled = false;
                    debugRecorderToolbarButton.Enabled = false;

                    recordingPanel.Visible = false;
                    playingPanel.Visible = true;
                    stoppedRecordingPanel.Visible = false;
                    gettingStartedPanel.Visible = false;

                    RefreshNewWindowPanelPermissions();

                    playBtn.Text = "Cancel";
                    playBtn.Enabled = true;
                    lblNextPolling.Text = "Playing in progress";

                    break;

                // Stopped has two variants: one with no recording loaded, which returns early, and
                // one with a loaded recording.
                case ButtonConfiguration.Stopped:

                    browser.Enabled = true;

                    // With no recording there is nothing to save, play or verify, so only open,
                    // record and browsing stay enabled. The early return keeps the code below,
                    // which reads recording's properties, from running.
                    if (recording == null)
                    {
                        newRecordingButton.Enabled = false;
                        saveRecordingButton.Enabled = false;

                        openRecordingButton.Enabled = true;
                        undoToolStripButton.Enabled = CanUndo();
                        redoToolStripButton.Enabled = CanRedo();

                        newRecordingToolStripMenuItem.Enabled = false;
                        saveToolStripMenuItem.Enabled = false;
                        saveAsToolStripMenuItem.Enabled = false;

                        undoToolStripMenuItem.Enabled = CanUndo();
                        redoToolStripMenuItem.Enabled = CanRedo();

                        recordToolStripMenuItem.Enabled = true;
                        stopToolStripMenuItem.Enabled = false;
                        matchContentToolStripMenuItem.Enabled = false;
                        playToolStripMenuItem.Enabled = false;
                        debugToolStripMenuItem.Enabled = false;
                        helpToolStripMenuItem.Enabled = true;
                        thwackUserForumToolStripMenuItem.Enabled = true;
                        aboutRecorderToolStripMenuItem.Enabled = true;

                        // Back and forward are set from browser.CanGoBack and CanGoForward before
                        // the refresh flag is turned back on.
                        RefreshBrowserHistoryControlsState();
                        refreshBrowserHistoryControlsState = true;
                        refreshRecorderToolbarButton.Enabled = true;

                        addressBox.ReadOnly = false;
                        goRecorderToolbarButton.Enabled = true;

                        // Record acts only when this button is checked, so it is unchecked to be
                        // ready for the next click.
                        recordRecorderToolbarButton.Checked = false;
                        recordRecorderToolbarButton.Enabled = true;
                        stopRecorderToolbarButton.Enabled = false;
                        matchContentRecorderToolbarButton.Enabled = false;
                        playRecorderToolbarButton.Enabled = false;
                        debugRecorderToolbarButton.Enabled = false;

                        recordingPanel.Visible = false;
                        playingPanel.Visible = false;
                        newWindowNotificationPanel.Visible = false;
                        closeNewWindowPanel.Visible = false;
                        splitContainer.Panel2Collapsed = true;
                        stoppedRecordingPanel.Visible = false;
                        gettingStartedPanel.Visible = false;

                        RefreshNewWindowPanelPermissions();

                        playBtn.Text = "Play Now";
                        playBtn.Enabled = false;
                        lblNextPolling.Text = string.Empty;

                        return;
                    }

                    closeNewWindowButton.Enabled = false;

                    newRecordingButton.Enabled = true;
                    saveRecordingButton.Enabled = true;
                    openRecordingButton.Enabled = true;
                    undoToolStripButton.Enabled = CanUndo();
                    redoToolStripButton.Enabled = CanRedo();

                    newRecordingToolStripMenuItem.Enabled = true;
                    openToolStripMenuItem.Enabled = true;
                    saveToolStripMenuItem.Enabled = true;
                    saveAsToolStripMenuItem.Enabled = true;
                    undoToolStripMenuItem.Enabled = CanUndo();
                    redoToolStripMenuItem.Enabled = CanRedo();

                    recordToolStripMenuItem.Enabled = true;
                    stopToolStripMenuItem.Enabled = false;
                    matchContentToolStripMenuItem.Enabled = true;
                    helpToolStripMenuItem.Enabled = true;
                    thwackUserForumToolStripMenuItem.Enabled = true;
                    aboutRecorderToolStripMenuItem.Enabled = true;

                    // This branch does not set the play and debug controls itself;
                    // RefreshPlayControlsState decides them from the loaded recording.
                    RefreshPlayControlsState();
                    RefreshBrowserHistoryControlsState();
                    refreshBrowserHistoryControlsState = true;
                    refreshRecorderToolbarButton.Enabled = true;

                    addressBox.ReadOnly = false;
                    goRecorderToolbarButton.Enabled = true;

                    recordRecorderToolbarButton.Checked = false;
                    recordRecorderToolbarButton.Enabled = true;
                    stopRecorderToolbarButton.Enabled = false;
                    matchContentRecorderToolbarButton.Enabled = true;

                    recordingPanel.Visible = false;
                    playingPanel.Visible = false;
                    // The stopped-recording panel and the Play Now button depend on the same test.
                    // A freshly recorded sequence with steps shows the panel and enables the
                    // button, while a recording whose IsNewRecording is false, or an empty one,
                    // does neither.
                    stoppedRecordingPanel.Visible = recording.IsNewRecording && !recording.IsEmpty;
                    gettingStartedPanel.Visible = false;

                    RefreshNewWindowPanelPermissions();

                    playBtn.Text = "Play Now";
                    playBtn.Enabled = recording.IsNewRecording && !recording.IsEmpty;
                    lblNextPolling.Text = string.Empty;

                    break;
            }
        }

        #endregion

        #region Add actions

        /// <summary>
        /// Shows the verify-content dialog modally. On OK it builds an action from the entered text
        /// and the contain/not-contain choice; any other result returns null, so callers must check
        /// for null.
        /// </summary>
        private ActionBase GetVerifyTextAction()
        {
            var textDialog = new VerifyContentDialog();
            if (textDialog.ShowDialog(this) == DialogResult.OK)
            {
                return new ActionVerifyContent(textDialog.TextToVerify, textDialog.ShouldContain);
            }
            return null;
        }

        /// <summary>
        /// In Recording state the verify action is appended at the end through AddAction. In
        /// Stopped state it is inserted right after the action selected in the sequence view. In
        /// any other state nothing happens.
        /// </summary>
        private void AddVerifyTextAction()
        {
            if (recording == null)
            {
                return;
            }
            if (recording.CurrentState == RecordingSequenceState.Recording)
            {
                var action = GetVerifyTextAction();
                if (action != null) AddAction(action);
            }
            else if (recording.CurrentState == RecordingSequenceState.Stopped)
            {
                var selectedAction = recordingSequenceView.GetSelectedAction();
                // In stopped mode an insertion point is required, so without a selected action the
                // user gets a warning and no dialog.
                if (selectedAction == null)
                {
                    UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(actionMustBeSelectedWarning));
                    return;
                }
                var recordingStep = selectedAction.Step;
                int actionPosition;
                // If the selected action cannot be located in its step, the method returns without
                // a message.
                if (!recordingStep.TryGetActionPosition(selectedAction, out actionPosition)) return;
                // The new action goes after the selected one, so a selected action at position 2
                // gives an insert index of 3.
                int actionIndex = actionPosition + 1;
                string errorMessage;
                // Validation runs before the dialog so the user is not asked for text that cannot
                // be inserted at this position.
                if (!recording.CanAddAction(recordingStep, ActionType.VerifyContent, actionIndex, out errorMessage))
                {
                    UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(errorMessage));
                    return;
                }

                var action = GetVerifyTextAction();
                if (action != null)
                {
                    // The owning step is set before insertion. This path calls recording.AddAction
                    // directly, so it skips AddAction's address-bar update and console output.
                    action.Step = recordingStep;
                    recording.AddAction(recordingStep, action, actionIndex);
                }
            }
        }

        /// <summary>
        /// Entry point for actions captured from the browser while recording, and for commands sent
        /// as dummy actions.
        /// </summary>
        private void AddAction(ActionBase action)
        {
            // Update address bar every action which can cause address change.
            if (action.ActionType != ActionType.Dummy) UpdateAddressBar();

            if (action.ActionType == ActionType.Dummy)
            {
                var dummyAction = action as ActionDummy;
                if (dummyAction != null)
                {
                    var command = dummyAction.Text;
                    if (command.StartsWith("sw://"))
                    {
                        switch (command)
                        {
                            case "sw://open/":
                                OpenRecording();
                                return;
                            case "sw://record/":
                                // Record only acts when the record button is checked, so the
                                // button is checked before the call.
                                recordRecorderToolbarButton.Checked = true;
                                Record();
                                return;
                            case "sw://pack-results/":
                                PackResults();
                                return;
                        }
                    }
                }
            }

            // Non-dummy actions are stored only when a recording exists; otherwise they are just
            // echoed to the console.
            if (recording != null && action.ActionType != ActionType.Dummy)
            {
                // When the first action of an empty recording is neither a navigate nor a
                // dialog-handling action, a navigate to the browser's current title and URL is
                // stored first. For example, a click as the first action is recorded as navigate
                // then click, so playback opens the right page before clicking.
                if (recording.IsEmpty && action.ActionType != ActionType.Navigate && action.ActionType != ActionType.HandleDialog)
                {
                    recording.AddAction(new ActionNavigate(browser.DocumentTitle, browser.CurrentUrl));
                }
                recording.AddAction(action);
            }

            ConsoleWrite(action.ToString());
            ConsoleWrite("\n");
        }

        private void UpdateAddressBar()
        {
            addressBox.Text = browser.CurrentUrl;
        }

        #endregion

        /// <summary>
        /// Bundles the zip files in the results folder into one archive at a path the user picks,
        /// then deletes the bundled source zips and tells the user where the archive is.
        /// </summary>
        private void PackResults()
        {
            bool resultsPacked = false;
            var fileName = string.Empty;
            // The file list is taken before the dialog opens; only these files are zipped and
            // later deleted, so zips created afterwards stay in the folder.
            var files = System.IO.Directory.GetFiles(ResultsHelper.SequenceResultsFolderPath, "*.zip");
            if (files.Length == 0)
            {
                // With no zips present, the user is told there is nothing to send and no dialog is
                // shown.
                UIUtilities.ShowInfo("There are currently no results to send.\nPlease record and play some web playbacks to generate some results.");
                return;
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.FileName = "ValteMexUserTransaction-Results.zip";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                dialog.Filter = "Zip Files (*.zip)|*.zip|All files (*.*)|*.*";
                dialog.DefaultExt = "zip";

                // Any dialog result other than Cancel is treated as confirmation.
                if (dialog.ShowDialog(this) != DialogResult.Cancel)
                {
                    fileName = dialog.FileName;
                    ResultsHelper.ZipResults(ResultsHelper.SequenceResultsFolderPath, dialog.FileName, files);
                    resultsPacked = true;
                }
            }
            // Source zips are deleted only after packing returns without throwing. A failed delete
            // is logged and skipped (the others are still deleted), and the email prompt is still
            // shown.
            if (resultsPacked)
            {
                foreach (var fileToDelete in files)
                {
                    try
                    {
                        if (System.IO.File.Exists(fileToDelete))
                        {
                            System.IO.File.Delete(fileToDelete);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }

                // The message shows the archive path the user chose.
                string message = string.Format("Please email the file \n\n {0} \n\n to feedback@support.example .", fileName);
                UIUtilities.ShowInfo(message);
            }
        }

        #region Record Mode

        /// <summary>
        /// Requires a loaded recording. When the last playback skipped actions, asks whether to
        /// remove them, with wording that follows the count: 1 gives "There is 1 skipped action ...
        /// remove it", and 3 gives "There are 3 skipped actions ... remove them".
        /// </summary>
        private void ProcessSkippedActions(bool showResultInfoMessage)
        {
            if (recording.AnyActionsSkipped)
            {
                if (UIUtilities.ShowQuestion(string.Format("There {0} {1} skipped action{2}. Do you want to remove {3} from recording?",
                    recording.ActionsSkippedCount == 1 ? "is" : "are", recording.ActionsSkippedCount, recording.ActionsSkippedCount == 1 ? "" : "s",
                    recording.ActionsSkippedCount == 1 ? "it" : "them")) == DialogResult.Yes)
                {
                    // The showResultInfoMessage argument only decides whether the confirmation
                    // after removal is shown.
                    recording.RemoveSkippedActions();
                    if (showResultInfoMessage)
                    {
                        UIUtilities.ShowInfo("Skipped steps were removed from recording. You can now play recording again.");
                    }
                }
                else
                {
                    // Preserving skipped actions can be reset in the next playback run.
                    // To prevent the user to leave this group of skipped actions without an answer, 
                    // we call preserve here to set value after Showing dialog window.
                    recording.PreserveSkippedActions();
                }
            }
        }

        #endregion

        ///<summary>
        ///Navigates browser to provided url.
        ///</summary>
        ///<param name="url">Url for browser to navigate</param>
        ///<param name="newWindow">Determines if url should open in new window</param>
        private void Navigate(string url, bool newWindow)
        {
            // The startup page is taken out first so the browser is visible for the navigation.
            HideStartupPage();
            
            // The user can start to interact with the navigated page before the page is loaded.
            // If the Recording begins, the recording is interrupted by a page reset which dismisses the new web context (causing exception).
            browser.Focus();

            browser.Navigate(url, newWindow);
        }

        #region Browser structuring

        /// <summary>
        /// When clearBrowserStack is true, the stack is trimmed down to one browser; with three
        /// browsers on it, CloseCurrentBrowser runs twice. The dispose queue is then drained and
        /// each queued browser is disposed.
        /// </summary>
        private void DisposeUnusedBrowsers(bool clearBrowserStack)
        {
            // Current SEUMWebBrowser is always on the beginning of browser stack.
            // 1 + Any items in Stack must be removed. Those net items are not used any more.
            if (clearBrowserStack)
            {
                while (browserStack.Count > 1)
                {
                    CloseCurrentBrowser();
                }
            }

            while (browsersToDisposeQueue.Count > 0)
            {
                var browserToDispose = browsersToDisposeQueue.Dequeue();
                browserToDispose.Dispose();
            }
        }

        /// <summary>
        /// Play and Debug call this before each run, so every run starts from one new browser and a
        /// new player. The player is destroyed before the browsers are closed and created again
        /// only after the new browser exists.
        /// </summary>
        private void Reinitialize()
        {
            DestroyPlayer();
            while (browserStack.Count > 0) CloseCurrentBrowser();
            // False is passed because the loop above has already emptied the browser stack; only
            // the dispose queue remains to drain.
            DisposeUnusedBrowsers(false);

            // Command line options parsing sets that file is downloaded by playback in a new window.
            // This action resets that parameter.
            isFileDownloadInNewWindow = false;

            OpenNewBrowser();
            InitPlayer();
        }

        /// <summary>
        /// Sets up stop mode.
        /// </summary>
        private void Stop()
        {
            // Stop requests are ignored while an automatic playback is in progress.
            if (automaticPlaybackInProgress) return;

            // Read before player.Stop and EndRecording change the recording's state. Only a
            // recording that was actively recording and still has its default name gets the naming
            // prompt.
            var justAfterRecording = recording != null && recording.HasDefaultName && recording.CurrentState == RecordingSequenceState.Recording;
            player.Stop();
            EndRecording();

            // The controls switch to Stopped and the cursor is reset before the naming dialog
            // opens, so the dialog appears over the stopped layout.
            SetupControlsState(ButtonConfiguration.Stopped);
            Cursor = Cursors.Default;

            if (justAfterRecording)
            {
                var nameDialog = new NameDialog();
                // The name is applied only on OK with a non-empty name and a recording still
                // loaded; NotifySequenceUpdate then tells listeners that the sequence changed.
                if (nameDialog.ShowDialog() == DialogResult.OK && recording != null && !string.IsNullOrEmpty(nameDialog.RecordName))
                {
                    recording.Name = nameDialog.RecordName;
                    recording.NotifySequenceUpdate();
                }
            }

            StartLoop();
        }

        #endregion

        #region Edit mode

        /// <summary>
        /// Determines if you can undo last action of current recording.
        /// </summary>
        /// <returns></returns>
        private bool CanUndo()
        {
            // Null-safe wrapper, so the control setup can call it in any mode.
            if (recording == null) return false;
            return recording.CanUndo;
        }

        /// <summary>
        /// Determines if you can redo last action of current recording.
        /// </summary>
        /// <returns></returns>
        private bool CanRedo()
        {
            if (recording == null) return false;
            return recording.CanRedo;
        }

        /// <summary>
        /// Undo last action of current recording.
        /// </summary>
        private void Undo()
        {
            // After an undo the play controls are refreshed, because the recording's contents, and
            // so whether it can be played, may have changed.
            if (CanUndo())
            {
                recording.Undo();
                RefreshPlayControlsState();
            }
        }

        /// <summary>
        /// Redo last action of current recording.
        /// </summary>
        private void Redo()
        {
            if (CanRedo())
            {
                recording.Redo();
                RefreshPlayControlsState();
            }
        }

        #endregion

        #region Record mode

        /// <summary>
        /// Sets up record mode.
        /// </summary>
        private void Record()
        {
            // Runs only when the record button is checked; an unchecking click does nothing here.
            if (recordRecorderToolbarButton.Checked)
            {
                // For an unsaved, non-empty recording, a deferred call is registered that checks
                // the button again and restarts Record, returning true so later queued actions
                // still run. SaveOrFlushChangesConfirmation clears this stack on No and Cancel,
                // and on Yes unless an automatic playback is in progress.
                if (recording != null && recording.NeedSave && !recording.IsEmpty)
                {
                    Func<bool> afterPlaybackAction = () =>
                        {
                            recordRecorderToolbarButton.Checked = true;
                            Record();
                            return true;
                        };
                    RegisterAfterPlaybackAction(afterPlaybackAction);
                }                

                // If no new recording could be started, the button is unchecked so it does not
                // show recording mode.
                if (!NewRecording(false))
                {
                    recordRecorderToolbarButton.Checked = false;
                    return;
                }
                // Starting a new recording (which clears the file path, so that the next save asks
                // for a name) resets the polling count and the monitoring display.
                if (pollingEngine != null)
                    pollingEngine.Reset();
                ResetMonitoringConsole();

                // Set recording name on left top corner.
                if (this.recording != null)
                {
                    // The title label and its tooltip show the new recording's name.
                    this.lblRecordingTitle.Text = this.recording.Name;
                    this.nameTooltip.SetToolTip(this.lblRecordingTitle, this.lblRecordingTitle.Text);
                }

                // The typed address is kept, the browser is reset to about:blank, and recording
                // begins on the blank page. The kept address is then loaded so its first page load
                // happens while recording is active. If the box already held about:blank, the
                // second navigation is skipped.
                string addressToNavigateAfterRecording = addressBox.Text;
                browser.Navigate("about:blank", false);
                BeginRecording();

                if (addressToNavigateAfterRecording != "about:blank")
                {
                    browser.Navigate(addressToNavigateAfterRecording, false);
                }
            }
        }

        #endregion

        #region Play mode

        /// <summary>
        /// Sets up play mode.
        /// </summary>
        private void Play()
        {
            // Runs only when the play button is checked. The state is set to Playing before the
            // controls are switched, and the player gets a fresh browser through Reinitialize.
            if (playRecorderToolbarButton.Checked)
            {
                Reinitialize();
                recording.CurrentState = RecordingSequenceState.Playing;
                SetupControlsState(ButtonConfiguration.Playing);

                try
                {
                    // If Run throws, the state and controls go back to Stopped and the error is
                    // shown; the wait cursor below is then not set.
                    player.Run(recording.Recording);
                }
                catch (Exception ex)
                {
                    log.Error("Exception occurs during playback mode.", ex);
                    recording.CurrentState = RecordingSequenceState.Stopped;
                    SetupControlsState(ButtonConfiguration.Stopped);
                    UIUtilities.ShowError(string.Format(errorDuringPlaybackError, ex.Message.TrimEnd('.')));
                    return;
                }

                // The wait cursor stays until Stop sets the default cursor again.
                Cursor = Cursors.WaitCursor;
            }
        }

        /// <summary>
        /// Sets up debug mode.
        /// </summary>
        private void Debug()
        {
            // During an automatic playback a debug request is refused and its button is unchecked
            // again.
            if (automaticPlaybackInProgress)
            {
                debugRecorderToolbarButton.Checked = false;
                return;
            }

            try
            {
                // The first debug click starts the player in debug mode. Later clicks while it
                // runs switch to the Paused controls and call Continue(true) to move the run
                // forward.
                if (!player.IsRunning)
                {
                    Reinitialize();
                    recording.CurrentState = RecordingSequenceState.Playing;
                    // Runs in debug mode.
                    player.Run(recording.Recording, true);
                    SetupControlsState(ButtonConfiguration.Debugging);
                }
                else
                {
                    SetupControlsState(ButtonConfiguration.Paused);
                    player.Continue(true);
                }
                Cursor = Cursors.WaitCursor;
            }
            catch (Exception ex)
            {
                // Unlike Play, a failure here is only logged and not shown to the user, but the
                // state and controls still return to Stopped.
                log.Error("Exception occurs during playback mode.", ex);
                recording.CurrentState = RecordingSequenceState.Stopped;
                SetupControlsState(ButtonConfiguration.Stopped);
            }
        }

        #endregion

        ///<summary>
        /// Refreshes the state of the back and forward buttons from the browser history.
        ///</summary>
        private void RefreshBrowserHistoryControlsState()
        {
            backRecorderToolbarButton.Enabled = browser.CanGoBack;
            forwardRecorderToolbarButton.Enabled = browser.CanGoForward;
        }

        #region ChromeNotificationHandlers

        /// <summary>
        /// Turns a bit-flag dialog type from a browser notification into MessageBox buttons, icon
        /// and default button, shows the box with this form as owner, and maps the user's choice
        /// back to a result constant. The three groups are tested separately, so one dialog type
        /// can carry a button choice, an icon and a default button at the same time.
        /// </summary>
        private int ShowGeneralDialog(string caption, string text, int dialogType)
        {
            MessageBoxButtons messageBoxButton;
            // The masked checks run in this order, so overlapping bit patterns resolve to the
            // first match. For example, 3 gives YesNoCancel before the check for 1 (OKCancel) is
            // reached, and 7 gives YesNoCancel too. A value of 5 (RetryCancel) is tested before 4
            // (YesNo), whose bit it contains.
            if ((dialogType & MessageBoxConstants.BTN_YES_NO_CANCEL) == MessageBoxConstants.BTN_YES_NO_CANCEL)
            {
                messageBoxButton = MessageBoxButtons.YesNoCancel;
            }
            else if ((dialogType & MessageBoxConstants.BTN_RETRY_CANCEL) == MessageBoxConstants.BTN_RETRY_CANCEL)
            {
                messageBoxButton = MessageBoxButtons.RetryCancel;
            }
            else if ((dialogType & MessageBoxConstants.BTN_YES_NO) == MessageBoxConstants.BTN_YES_NO)
            {
                messageBoxButton = MessageBoxButtons.YesNo;
            }
            else if ((dialogType & MessageBoxConstants.BTN_OK_CANCEL) == MessageBoxConstants.BTN_OK_CANCEL)
            {
                messageBoxButton = MessageBoxButtons.OKCancel;
            }
            else if ((dialogType & MessageBoxConstants.BTN_CANCEL_TRY_CONTINUE) == MessageBoxConstants.BTN_CANCEL_TRY_CONTINUE)
            {
                messageBoxButton = MessageBoxButtons.AbortRetryIgnore;
            }
            else if ((dialogType & MessageBoxConstants.BTN_ABORT_RETRY_IGNORE) == MessageBoxConstants.BTN_ABORT_RETRY_IGNORE)
            {
                messageBoxButton = MessageBoxButtons.AbortRetryIgnore;
            }
            else
            {
                messageBoxButton = MessageBoxButtons.OK;
            }

            //
            // Icon <- type
            //
            MessageBoxIcon messageBoxIcon;
            // As with the buttons, the first matching icon test wins, so its order decides between
            // overlapping bit patterns.
            if ((dialogType & MessageBoxConstants.ICON_EXCLAMATION) == MessageBoxConstants.ICON_EXCLAMATION)
            {
                messageBoxIcon = MessageBoxIcon.Exclamation;
            }
            else if ((dialogType & MessageBoxConstants.ICON_HAND) == MessageBoxConstants.ICON_HAND)
            {
                messageBoxIcon = MessageBoxIcon.Hand;
            }
            else if ((dialogType & MessageBoxConstants.ICON_QUESTION) == MessageBoxConstants.ICON_QUESTION)
            {
                messageBoxIcon = MessageBoxIcon.Question;
            }
            else if ((dialogType & MessageBoxConstants.ICON_ASTERISK) == MessageBoxConstants.ICON_ASTERISK)
            {
                messageBoxIcon = MessageBoxIcon.Asterisk;
            }
            else
            {
                messageBoxIcon = MessageBoxIcon.None;
            }

            //
            // Default Button <- type;
            //
            MessageBoxDefaultButton messageBoxDefaultButton;
            // DEFBUTTON2 is tested before DEFBUTTON3, so a value that contains both patterns gets
            // Button2.
            if ((dialogType & MessageBoxConstants.DEFBUTTON2) == MessageBoxConstants.DEFBUTTON2)
            {
                messageBoxDefaultButton = MessageBoxDefaultButton.Button2;
            }
            else if ((dialogType & MessageBoxConstants.DEFBUTTON3) == MessageBoxConstants.DEFBUTTON3)
            {
                messageBoxDefaultButton = MessageBoxDefaultButton.Button3;
            }
            else
            {
                messageBoxDefaultButton = MessageBoxDefaultButton.Button1;
            }

            //
            // Show Native Message Box.
            //
            DialogResult dialogResult = MessageBox.Show(this, text, caption, messageBoxButton, messageBoxIcon,
                                                                   messageBoxDefaultButton);

            // RES_IDOK is the starting value, so any result the switch does not list, such as
            // DialogResult.None, is reported as OK.
            int result = MessageBoxConstants.RES_IDOK;

            //
            // DialogResult to DialogType
            //
            switch (dialogResult)
            {
                case DialogResult.Yes:
                    result = MessageBoxConstants.RES_IDYES;
                    break;
                case DialogResult.Retry:
                    result = MessageBoxConstants.RES_IDRETRY;
                    break;
                case DialogResult.OK:
                    result = MessageBoxConstants.RES_IDOK;
                    break;
                case DialogResult.No:
                    result = MessageBoxConstants.RES_IDNO;
                    break;
                case DialogResult.Ignore:
                    result = MessageBoxConstants.RES_IDIGNORE;
                    break;
                case DialogResult.Cancel:
                    result = MessageBoxConstants.RES_IDCANCEL;
                    break;
                case DialogResult.Abort:
                    result = MessageBoxConstants.RES_IDABORT;
                    break;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Advances the progress bar by its step size and fills playingStepXofY with the bar's
        /// value and the recording's step count; a value of 3 with 10 steps gives the format
        /// arguments 3 and 10. The steps are counted again on every call.
        /// </summary>
        private void PerformStep()
        {
            playingProgressBar.PerformStep();
            playingStepsLabel.Text = string.Format(playingStepXofY, playingProgressBar.Value, recording.Steps.Count());
        }

        #region New Window Support

        /// <summary>
        /// Closes sub window.
        /// </summary>
        private void CloseNewWindow()
        {
            // The window is closed before anything is recorded, so the navigate action below reads
            // the browser's title and URL after the window has gone.
            CloseCurrentBrowser();

            var recordingInProgress = recording != null && recording.CurrentState == RecordingSequenceState.Recording;
            // Close and navigate actions are added only while recording; otherwise the window is
            // just closed.
            if (recordingInProgress)
            {
                AddAction(new ActionCloseWindow());

                // Next to the close action, the recorded address stays on the previous page. Next action based on the recorded data can fail.
                // If there will be the need to reckognize user behavior when he/she closes the page, the NavigateAction stays here, in the
                // conditionn section. 
                AddAction(new ActionNavigate(browser.DocumentTitle, browser.CurrentUrl, false));
            }
        }

        private void RefreshCloseNewWindowPanelInformations()
        {
            // A page without a title shows the untitledPageTitle text instead of an empty label.
            pageTitleLabel.Text = string.IsNullOrEmpty(browser.DocumentTitle) ? untitledPageTitle : browser.DocumentTitle;
        }

        /// <summary>
        /// Replaces the new-window notification with the close-window panel and fills that panel
        /// with the current page title.
        /// </summary>
        private void DismissNewWindowNotification()
        {
            newWindowNotificationPanel.Visible = false;
            closeNewWindowPanel.Visible = true;

            RefreshCloseNewWindowPanelInformations();
        }

        #endregion

        #region Save changes confirmation

        /// <summary>
        /// Returns true when the caller may go on. With no recording, nothing unsaved or an empty
        /// recording, it returns true without asking. The message format receives the recording
        /// name as its first argument.
        /// </summary>
        private bool SaveOrFlushChangesConfirmation(string message)
        {
            if (recording != null && recording.NeedSave && !recording.IsEmpty)
            {
                var messageBox = MessageBoxConfiguration.GetDefaultCancelableAlertQuestion(string.Format(message, recording.Name));
                // The box is shown without an owner window, using the settings of the default
                // cancelable question.
                var result = MessageBox.Show(messageBox.Message, messageBox.Caption, messageBox.Buttons, messageBox.Icon, messageBox.DefaultButton, messageBox.Options, messageBox.DisplayHelpButton);

                switch (result)
                {
                    // Yes continues only if the export succeeds; queued after-playback actions are
                    // kept only while the playback before the save runs. No discards them and
                    // continues. Cancel discards them, restores Stopped controls and aborts.
                    case DialogResult.Yes:
                        var exported = ExportRecording();
                        if (!automaticPlaybackInProgress) ClearAfterPlaybackActions();
                        if (!exported) return false;
                        break;
                    case DialogResult.No:
                        ClearAfterPlaybackActions();
                        break;
                    case DialogResult.Cancel:
                        ClearAfterPlaybackActions();
                        SetupControlsState(ButtonConfiguration.Stopped);
                        return false;
                }
            }
            return true;
        }

        #endregion

        #region Startup page

        /// <summary>
        /// The startup page is created once, with its link action wired to ImportRecording, and the
        /// same instance is reused each time. It is docked to fill mainPanel and brought to the
        /// front over the other content.
        /// </summary>
        private void ShowStartupPage()
        {
            if (startUpPage == null)
            {
                startUpPage = new StartupPageView
                                  {
                                      OpenLinkAction = ImportRecording
                                  };
            }

            // The getting-started panel is hidden while the startup page covers the window;
            // HideStartupPage may show it again.
            gettingStartedPanel.Visible = false;

            mainPanel.Controls.Add(startUpPage);
            startUpPage.Dock = DockStyle.Fill;
            startUpPage.BringToFront();
        }

        /// <summary>
        /// The page is removed from mainPanel but kept for reuse. The getting-started panel comes
        /// back when no recording is loaded, or when the recording is stopped and the
        /// stopped-recording panel is not showing.
        /// </summary>
        private void HideStartupPage()
        {
            if (startUpPage == null)
            {
                return;
            }

            mainPanel.Controls.Remove(startUpPage);

            if (recording == null || (recording.CurrentState == RecordingSequenceState.Stopped && !stoppedRecordingPanel.Visible))
            {
                gettingStartedPanel.Visible = true;
            }
        }

        #endregion

        #region After playback actions

        /// <summary>
        /// The stack is created on demand, because ClearAfterPlaybackActions sets it to null.
        /// </summary>
        private void EnsureAfterPlaybackActionStack()
        {
            if (afterPlaybackActionStack == null)
            {
                afterPlaybackActionStack = new Stack<Func<bool>>();
            }
        }

        private void RegisterAfterPlaybackAction(Func<bool> afterPlaybackAction)
        {
            EnsureAfterPlaybackActionStack();
            afterPlaybackActionStack.Push(afterPlaybackAction);
        }

        /// <summary>
        /// Runs the queued actions newest first and stops at the first one that returns false or
        /// when the stack is empty. For example, with A pushed before B, B runs first, and if B
        /// returns false, A is dropped.
        /// </summary>
        private void ExecuteAfterPlaybackActions()
        {
            if (afterPlaybackActionStack == null || afterPlaybackActionStack.Count == 0)
            {
                return;
            }

            // A do-while is used because the early return has already ensured that at least one
            // action is on the stack.
            Func<bool> action;
            do
            {
                action = afterPlaybackActionStack.Pop();
            } while (action() && afterPlaybackActionStack.Count > 0);

            // Anything still on the stack after a false result, including entries pushed by the
            // actions that ran, is discarded.
            ClearAfterPlaybackActions();
        }

        /// <summary>
        /// Besides emptying the stack, the reference is set to null, so the next registration
        /// creates a new stack.
        /// </summary>
        private void ClearAfterPlaybackActions()
        {
            if (afterPlaybackActionStack != null)
            {
                afterPlaybackActionStack.Clear();
                afterPlaybackActionStack = null;
            }
        }

        #endregion
    }
}
