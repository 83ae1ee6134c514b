/*
 * Manages the recorder window's stack of embedded browsers, the playback engine and the lifecycle
 * of the open recording sequence. A window opened by the page pushes a new browser onto
 * browserStack and hides the previous one behind a notification panel; closing or hiding pops the
 * top and restores the one beneath, and the browser field names the browser currently shown. New,
 * open, import, export and save all act on the shared recording field, and each asks whether to
 * save or discard unsaved changes before replacing it. Export and save of an unplayed, changed
 * recording register themselves as after-playback actions, start automatic playback and return
 * false, so the operation repeats once playback ends. Event handlers are attached when a browser
 * or player is created and detached when it is removed or destroyed.
 */
namespace ValteMex.SEUM.Recorder
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Linq;

    using ValteMex.Logging;
    using ValteMex.SEUM.Browser;
    using ValteMex.SEUM.Browser.Events;
    using ValteMex.SEUM.Common;
    using ValteMex.SEUM.Common.Actions;
    using ValteMex.SEUM.Common.Exceptions;
    using ValteMex.SEUM.Common.Helpers;
    using ValteMex.SEUM.Common.Models;
    using ValteMex.SEUM.Common.Player;
    using ValteMex.SEUM.Common.XMLPersistence;
    using ValteMex.SEUM.Player.WatiN;
    using ValteMex.SEUM.Player.WatiN.Configuration;
    using ValteMex.SEUM.Recorder.Configuration;

    #endregion

    public partial class MainForm : Form
    {
        #region Methods

        /// <summary>
        /// Creates a browser with every event processor flag set, copies the click-aware element
        /// lists and the mixed-content setting from configuration, wires the form's handlers, and
        /// pushes it as the new top of browserStack, making it the current browser.
        /// </summary>
        private void OpenNewBrowser()
        {
            browser = new SEUMWebBrowser(EventProcessorType.UserInput | EventProcessorType.BrowserEvents | EventProcessorType.FileDownload | EventProcessorType.Authentication | EventProcessorType.Dialogs | EventProcessorType.WindowHandling | EventProcessorType.FileUpload);
            browser.Dock = DockStyle.Fill;
            browser.ClickAwareElements = RecorderConfiguration.Instance.ClickAwareElements;
            browser.PossibleClickAwareElements = RecorderConfiguration.Instance.PossibleClickAwareElements;
            browser.AllowMixedContent = PlayerConfiguration.Instance.AllowMixedContent;
            browser.ActionPerformed += browser_ActionPerformed;
            browser.NavigateError += browser_NavigateError;

            // BrowserRequestUpdated is wired here only when the requests window already exists; a
            // browser created earlier gets no subscription from this method.
            if (requestsWindow != null)
            {
                browser.BrowserRequestUpdated += this.browser_BrowserRequestUpdated;
            }

            browser.FileDownloadStart += browser_FileDownloadStart;
            browser.FileDownloadEnd += browser_FileDownloadEnd;
            browser.FileDownloadProgress += browser_FileDownloadProgress;
            browser.FileDownloadRequested += browser_FileDownloadRequested;
            browser.DialogDisplayed += browser_DialogDisplayed;
            browser.NewWindow += browser_NewWindow;
            browser.CloseWindow += browser_CloseWindow;
            browser.StatusTextChanged += browser_StatusTextChanged;
            browser.KeyDown += browser_KeyDown;
            browser.AuthenticationRequested += browser_AuthenticationRequested;
            browser.FileUploadSelectionStart += browser_FileUploadSelectionStart;
            browser.FileUploadBackupStart += browser_FileUploadBackupStart;
            browser.FileUploadBackupEnd += browser_FileUploadBackupEnd;
            browser.FileUploadBackupProgress += browser_FileUploadBackupProgress;

            // A non-empty stack means this browser is a popup: the previous top is taken off
            // mainPanel but stays on the stack. Example: stack [A], open B, so A leaves the panel,
            // the new-window notice appears, the stack becomes [A, B] and only B is shown.
            if (browserStack.Count > 0)
            {
                mainPanel.Controls.Remove(browserStack.Peek());
                ShowNewWindowPanel();
                mainPanel.BringToFront();
            }

            browserStack.Push(browser);
            mainPanel.Controls.Add(browser);
        }

        /// <summary>
        /// Shows the notice that a new window opened, keeps the close-window bar hidden, and
        /// enables its links according to the playback state.
        /// </summary>
        private void ShowNewWindowPanel()
        {
            newWindowNotificationPanel.Visible = true;
            closeNewWindowPanel.Visible = false;
            newWindowNotificationPanel.BringToFront();
            RefreshNewWindowPanelPermissions();
        }

        private void RefreshNewWindowPanelPermissions()
        {
            // The dismiss and close controls are disabled only while the recording is playing;
            // with no recording loaded they stay enabled.
            bool newPanelState = recording == null || recording.CurrentState != RecordingSequenceState.Playing;
            dismissNewWindowNotificationLinkLabel.Enabled = newPanelState;
            closeNewWindowLinkLabel.Enabled = newPanelState;
            closeNewWindowButton.Enabled = newPanelState;
        }

        /// <summary>
        /// Runs modally on the UI thread; credentials are passed back and Confirm set only when the
        /// user presses OK, and any other result refuses the authentication.
        /// </summary>
        private void browser_AuthenticationRequested(object sender, AuthenticateEventArgs e)
        {
            AuthenticationDialog dialog = new AuthenticationDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                e.Username = dialog.Username;
                e.Password = dialog.Password;
                e.Confirm = true;
            }
            else
            {
                e.Confirm = false;
            }
        }

        private void browser_StatusTextChanged(object sender, EventArgs<string> e)
        {
            // Both an empty status and the browser's "done" text map to the ready label, so the
            // status bar reads ready once a page finishes instead of showing the browser's own
            // wording.
            if (string.IsNullOrEmpty(e.Object) || e.Object == doneStatusLabel)
            {
                statusLabel.Text = readyStatusLabel;
            }
            else
            {
                statusLabel.Text = e.Object;
            }
        }

        /// <summary>
        /// Pops the top browser, moves its pending actions into the recording, detaches the
        /// handlers, queues it for disposal and shows the browser beneath it. On an empty stack it
        /// returns without change.
        /// </summary>
        private void CloseCurrentBrowser()
        {
            if (browserStack.Count == 0)
            {
                return;
            }

            var toRemove = browserStack.Pop();

            // Pending actions are collected before the handlers are removed and the browser is
            // unregistered, so input still buffered in the closing window is added to the
            // recording.
            foreach (var pendingAction in toRemove.GetPendingActions())
            {
                AddAction(pendingAction);
            }

            mainPanel.Controls.Remove(toRemove);
            toRemove.ActionPerformed -= this.browser_ActionPerformed;
            toRemove.BrowserRequestUpdated -= this.browser_BrowserRequestUpdated;
            toRemove.NavigateError -= this.browser_NavigateError;
            toRemove.FileDownloadStart -= browser_FileDownloadStart;
            toRemove.FileDownloadEnd -= browser_FileDownloadEnd;
            toRemove.FileDownloadProgress -= browser_FileDownloadProgress;
            toRemove.FileDownloadRequested -= browser_FileDownloadRequested;
            toRemove.DialogDisplayed -= browser_DialogDisplayed;
            toRemove.NewWindow -= browser_NewWindow;
            toRemove.CloseWindow -= browser_CloseWindow;
            toRemove.StatusTextChanged -= browser_StatusTextChanged;
            toRemove.KeyDown -= browser_KeyDown;
            browser.AuthenticationRequested -= browser_AuthenticationRequested;
            browser.FileUploadSelectionStart -= browser_FileUploadSelectionStart;
            browser.FileUploadBackupStart -= browser_FileUploadBackupStart;
            browser.FileUploadBackupEnd -= browser_FileUploadBackupEnd;
            browser.FileUploadBackupProgress -= browser_FileUploadBackupProgress;

            // The control is queued rather than disposed here; OpenRecording drains the queue
            // through DisposeUnusedBrowsers.
            toRemove.Unregister();
            browsersToDisposeQueue.Enqueue(browser);

            // The count is taken after the pop, so 1 means only the main browser is left. Example:
            // closing B in [A, B] leaves [A], and both new-window panels are hidden.
            if (browserStack.Count == 1)
            {
                newWindowNotificationPanel.Visible = false;
                closeNewWindowPanel.Visible = false;
            }

            // The browser beneath becomes current and visible, and the close-window bar and
            // address bar are refreshed for it. When the stack empties, browser is null and
            // FocusToBrowser does nothing.
            if (browserStack.Count != 0)
            {
                browser = browserStack.Peek();
                mainPanel.Controls.Add(browser);
                RefreshCloseNewWindowPanelInformations();
                UpdateAddressBar();
            }
            else
            {
                browser = null;
            }

            FocusToBrowser();
        }

        private void FocusToBrowser()
        {
            if (browser != null)
            {
                browser.Focus();
            }
        }

        /// <summary>
        /// Shows the browser beneath the top one without closing the top, which stays in the stack
        /// with its handlers attached. Example: [A, B] pops B, the count of 1 hides the panels, A
        /// becomes current and visible, and B is pushed back, leaving [A, B] with A on screen. With
        /// a single browser the popped browser is not pushed back, so the stack is left empty and
        /// browser is null.
        /// </summary>
        private void HideCurrentBrowser()
        {
            if (browserStack.Count == 0)
            {
                return;
            }

            // Hiding pops the top browser and then pushes it back above the one now shown. The
            // stack order is kept, but the visible control is no longer the stack top; it is the
            // current browser (address bar, title, toolbar).
            var current = browserStack.Pop();
            mainPanel.Controls.Remove(current);

            //Hide closing window bar when we have only one browser
            if (browserStack.Count == 1)
            {
                newWindowNotificationPanel.Visible = false;
                closeNewWindowPanel.Visible = false;
            }

            if (browserStack.Count != 0)
            {
                browser = browserStack.Peek();
                mainPanel.Controls.Add(browser);
                browserStack.Push(current);
                RefreshCloseNewWindowPanelInformations();
            }
            else
            {
                browser = null;
            }
        }

        /// <summary>
        /// Builds a WatiN player whose warning and critical thresholds come from the application
        /// settings, binds it to the current browser and this form, and subscribes the form to its
        /// run, step, action and window events.
        /// </summary>
        private void InitPlayer()
        {
            player = new WatiNPlayer
            {
                WarnMultiplier = Properties.Settings.Default.WarningThresholdMultiplifier,
                WarnMinimum = Properties.Settings.Default.WarningMinimum,
                CriticalMultiplier = Properties.Settings.Default.CriticalThresholdMultiplifier,
                CriticalMinimum = Properties.Settings.Default.CriticalMinimum
            };
            // Init takes the current browser field, so the player must be created after the
            // browser it is meant to drive.
            player.Init(this.browser, this);
            // Failed actions still raise ActionCompleted, and a page at an unexpected location
            // throws instead of being passed over.
            player.FireEventsForFailedActions = true;
            player.ThrowWrongLocationExceptions = true;
            player.RunCompleted += new EventHandler<EventArgs<RunResult>>(player_RunCompleted);
            player.ActionCompleted += new EventHandler<EventArgs<ActionResult>>(player_ActionCompleted);
            player.NewWindowClosed += new EventHandler<EventArgs<bool>>(player_NewWindowClosed);
            player.BeginPlayback += new EventHandler<System.EventArgs>(player_BeginPlayback);
            player.EndPlayback += new EventHandler<System.EventArgs>(player_EndPlayback);

            player.StepCompleted += new EventHandler<EventArgs<StepResult>>(player_StepCompleted);

            // Resets the progress display for the loaded recording. Example: 5 steps give Maximum
            // 5, Value 1 and the "step 1 of 5" text; 0 steps give Maximum 0, Value 0 and "0 of 0",
            // which keeps Value inside the bar's range.
            if (recording != null)
            {
                int numberOfSteps = recording.Steps.Count();
                int firstStepNumber = numberOfSteps > 0 ? 1 : 0;
                playingProgressBar.Maximum = numberOfSteps;
                playingProgressBar.Value = firstStepNumber;

                playingStepsLabel.Text = string.Format(playingStepXofY, firstStepNumber, numberOfSteps);
            }

            recordingSequenceView.Player = player;
        }

        /// <summary>
        /// Requires a non-null player. The handlers are removed with new delegate instances, which
        /// works because delegate removal matches by target and method rather than by instance.
        /// </summary>
        private void DestroyPlayer()
        {
            player.RunCompleted -= new EventHandler<EventArgs<RunResult>>(player_RunCompleted);
            player.ActionCompleted -= new EventHandler<EventArgs<ActionResult>>(player_ActionCompleted);
            player.NewWindowClosed -= new EventHandler<EventArgs<bool>>(player_NewWindowClosed);
            player.BeginPlayback -= new EventHandler<EventArgs>(player_BeginPlayback);
            player.EndPlayback -= new EventHandler<EventArgs>(player_EndPlayback);
            player.StepCompleted -= new EventHandler<EventArgs<StepResult>>(player_StepCompleted);

            // The view's reference is cleared before disposal so it does not keep using a disposed
            // player.
            recordingSequenceView.Player = null;
            player.Dispose();
            player = null;
        }

        /// <summary>
        /// AddStrip cuts the toolbar strip into images of the list's ImageSize, 16x16 by default,
        /// so the resource must be that height and a multiple of that width; the light gray color
        /// is treated as transparent.
        /// </summary>
        private void SetupToolbarImages()
        {
            ImageList imageList = new ImageList
            {
                TransparentColor = System.Drawing.Color.FromArgb(192, 192, 192)
            };
            imageList.Images.AddStrip(Properties.Resources.toolbar);
        }

        /// <summary>
        /// Starts an empty recording after the save-or-discard prompt, then clears the polling
        /// engine and the monitoring console so nothing from the previous recording remains.
        /// </summary>
        private void NewRecording()
        {
            if (recording != null && recording.NeedSave && !recording.IsEmpty)
            {
                // As Record does: saving first may play the recording, and New runs again after it.
                RegisterAfterPlaybackAction(() => { NewRecording(); return true; });
            }
            // Cancel (or a save that plays the recording first) leaves the window as it is.
            if (!NewRecording(true))
            {
                return;
            }
            if (pollingEngine != null)
            {
                pollingEngine.Reset();
            }
            ResetMonitoringConsole();
            // The getting-started panel is shown only when the start-up page is not on mainPanel,
            // and the split's second panel is collapsed until a recording is opened.
            gettingStartedPanel.Visible = !mainPanel.Controls.Contains(startUpPage);
            splitContainer.Panel2Collapsed = true;
        }

        /// <summary>
        /// Clears the polling times and stops the countdown so the console shows no active
        /// recording, and detaches the steps view from any sequence.
        /// </summary>
        private void ResetMonitoringConsole()
        {
            lbLastPolling.Text = string.Empty;
            countDownTimer.Stop();
            lblNextPolling.Text = string.Empty;
            lblRecordingTitle.Text = "You have no active recordings.";
            nameTooltip.SetToolTip(lblRecordingTitle, lblRecordingTitle.Text);
            lstViewStatus.Items.Clear();
            recordingSequenceViewSteps.RecordingSequence = null;
        }

        /// <summary>
        /// Returns false when the save-or-discard prompt is cancelled and leaves everything
        /// unchanged; otherwise it replaces the current sequence with a new, empty one and clears
        /// the file names.
        /// </summary>
        private bool NewRecording(bool initiateButtons)
        {
            if (!SaveOrFlushChangesConfirmation(saveUnsavedRecordingLabel))
            {
                return false;
            }

            if (recording != null)
            {
                // The handler is removed before disposal so the discarded recording can no longer
                // raise undo/redo changes into this form.
                recording.UndoRedoChanged -= new EventHandler(recording_UndoRedoChanged);
                DisposeRecording();
            }

            Reinitialize();

            newWindowNotificationPanel.Visible = false;
            closeNewWindowPanel.Visible = false;

            recording = new RecordingSequence();
            recordingSequenceView.RecordingSequence = recording;
            // A new recording is saved to a file chosen for it, not over the previous one.
            currentRecordingFile = previousRecordingFileName = string.Empty;
            recording.UndoRedoChanged += new EventHandler(recording_UndoRedoChanged);

            // With false, the toolbar state is left for the caller to set.
            if (initiateButtons)
            {
                SetupControlsState(ButtonConfiguration.Stopped);
            }

            return true;
        }

        /// <summary>
        /// Wraps an already loaded model in a new sequence and shows it. No question is asked here,
        /// so callers must have confirmed or saved the previous recording first.
        /// </summary>
        private void OpenRecording(Recording recording)
        {
            //Dispose unused browser only here. When doing import of recording, it's done after all open questions.
            DisposeUnusedBrowsers(true);
            DisposeRecording();
            this.recording = new RecordingSequence(recording);

            recordingSequenceView.RecordingSequence = this.recording;

            newWindowNotificationPanel.Visible = false;
            closeNewWindowPanel.Visible = false;
            // Unlike NewRecording, a loaded recording expands the split's second panel.
            splitContainer.Panel2Collapsed = false;
        }

        private void BeginRecording()
        {
            //sites watching caching are very suspicious; let's make the recorder look old and grumby :)
            browser.ClearCache();
            browser.ClearCookies();

            //Clear cache and cookies can navigate browser to AboutBlank page. It is necessary to get normal 
            //current URL address from address box or from other source.
            if (addressBox.Text == "about:blank")
            {
                browser.Navigate(addressBox.Text, false);
            }

            // The Stopped button state set by NewRecording is replaced right after by the
            // Recording state.
            if (recording == null)
            {
                NewRecording(true);
            }
            recording.BeginRecording();

            SetupControlsState(ButtonConfiguration.Recording);
        }

        /// <summary>
        /// Pending actions go into the recording before EndRecording closes it, and the state is
        /// then forced to Stopped whatever EndRecording left it as.
        /// </summary>
        private void EndRecording()
        {
            foreach (var action in browser.GetPendingActions())
            {
                AddAction(action);
            }

            if (recording != null)
            {
                recording.EndRecording();

                recording.CurrentState = RecordingSequenceState.Stopped;
            }

            SetupControlsState(ButtonConfiguration.Stopped);
        }

        /// <summary>
        /// Exports the recording to a xml file.
        /// </summary>
        /// <returns>Returns <b>true</b> if successed and <b>false</b> if fails.</returns>
        private bool ExportRecording()
        {
            // Export refuses a missing recording without a message, and a recording flagged empty
            // or having no steps with one.
            if (recording == null)
            {
                return false;
            }

            if (recording.IsEmpty)
            {
                UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(emptyRecordingsCantBeSave));
                return false;
            }

            if (recording.Steps.Count() == 0)
            {
                UIUtilities.ShowInfo("Current recording is empty");
                return false;
            }

            // Example: a changed, never-played recording with an undefined polling status
            // registers ExportRecording, starts playback and returns false, and the registered
            // call repeats the export after playback. A recording with a set polling status is
            // exported without playback.
            if (!recording.WasPlayed && recording.IsDirty && recording.Recording.PollingStatus == PollingStatus.Undefined)
            {
                RegisterAfterPlaybackAction(new Func<bool>(this.ExportRecording));
                this.InitiateAutomaticPlayback();
                return false;
            }

            bool encrypted = false;
            string password = null;
            PasswordDialog passwordDialog;

            // Password protection
            if (UIUtilities.ShowQuestion(string.Format(
                encryptionQuestion, recording.Name)) == DialogResult.Yes)
            {
                passwordDialog = new PasswordDialog();
                passwordDialog.DescriptionText = string.Format(encryptionDialogDescription, recording.Name);
                passwordDialog.ContainsConfirmField = true;

                if (passwordDialog.ShowDialog(this) == DialogResult.OK)
                {
                    encrypted = true;
                    password = passwordDialog.Password;
                }
                else
                {
                    UIUtilities.ShowAlert(noEncryptionWarning);
                }
            }

            bool result = false;
            // The file dialog appears only when the recording has no file yet. Cancel falls back
            // to previousRecordingFileName, which NewRecording and ImportRecording set empty, so
            // in that case nothing is written and the result is false.
            if (string.IsNullOrEmpty(currentRecordingFile))
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = string.Format(
                    "Recording (*{0})|*{0}|All Files (*.*)|*.*",
                    ".recording");
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    currentRecordingFile = saveFileDialog.FileName;
                }
                else
                {
                    //Dialog was closed by pressing Cancel button.
                    currentRecordingFile = previousRecordingFileName;
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(currentRecordingFile))
                {
                    // The clone with reset IDs is what gets written; the live recording keeps its
                    // IDs and is only marked saved.
                    Recording recordingClone = (Recording) recording.Recording.Clone();
                    recordingClone.ResetIDs();
                    Recording2XML.ToXML(recordingClone, encrypted, password).Save(currentRecordingFile);
                    recording.MarkSaved();
                    result = true;

                    recordingSequenceView.RecordingSequence = recording;
                }
            }
            catch (Exception ex)
            {
                this.log.Error("Unable to save recording", ex);
                UIUtilities.ShowError(string.Format("Unable to save recording. {0}", ex.Message));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Imports a recording from a xml file.
        /// </summary>
        private void ImportRecording()
        {
            #region Unsaved records

            // As in NewRecording, the import is registered to run again after any playback that
            // the save prompt starts.
            if (recording != null && !recording.IsEmpty && recording.NeedSave)
            {
                Func<bool> action = () => { this.ImportRecording(); return true; };
                this.RegisterAfterPlaybackAction(action);
            }

            if (!SaveOrFlushChangesConfirmation(saveUnsavedRecordingLabel))
            {
                return;
            }

            #endregion

            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = string.Format(
                "Recording (*{0})|*{0}|All Files (*.*)|*.*",
                ".recording");

            //Dispose unused browser when importing recording file is allowed.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    RecordingSequence openRecording = recording;
                    OpenRecordingFromFile(openFileDialog.FileName);
                    // OpenRecordingFromFile returns early on a failed load or decryption, and then
                    // the open recording, its file and its monitoring view stay as they were.
                    if (recording == openRecording)
                    {
                        return;
                    }

                    // Reached only when a new recording was loaded, so the previous recording's
                    // polling state and monitoring view are cleared before StartLoop begins with
                    // the new one.
                    if (pollingEngine != null)
                    {
                        pollingEngine.Reset();
                    }
                    ResetMonitoringConsole();
                    // A Save As of another recording left its file name, which a cancelled save
                    // must not use.
                    currentRecordingFile = openFileDialog.FileName;
                    previousRecordingFileName = string.Empty;
                    lblRecordingTitle.Text = recording.Name;
                    nameTooltip.SetToolTip(lblRecordingTitle, lblRecordingTitle.Text);
                    StartLoop();
                }
                catch (XmlException e)
                {
                    log.Error("Wrong recording XML structure", e);
                    UIUtilities.ShowError(recordingImportFormatError);
                }
                catch (Exception e)
                {
                    this.log.Error("Unable to open recording", e);
                    UIUtilities.ShowError(string.Format("Unable to open recording. {0}", e.Message));
                }
            }
        }

        /// <summary>
        /// Saves the recording
        /// </summary>
        private bool SaveRecording()
        {
            // An empty recording is refused before anything else, with a warning.
            if (!this.PrepareForSave())
            {
                return false;
            }

            try
            {
                // A recording that is already stored has its IDs reset here; any failure is shown
                // to the user and the save stops.
                if (!recording.IsNewRecording)
                {
                    bool exists = false;
                    //if record on Orion deleted or something like that...
                    if (!exists)
                    {
                        recording.Recording.ResetIDs();
                    }
                }
            }
            catch (Exception e)
            {
                this.log.Debug("Unable to check recording existency of recording.", e);
                UIUtilities.ShowError(e.Message);
                return false;
            }

            // A stored recording with no unsaved changes counts as saved.
            if (!recording.NeedSave && !recording.IsNewRecording)
            {
                return true;
            }

            if (recording.IsNewRecording)
            {
                return this.SaveRecordingAs();
            }
            else
            {
                Recording storedRecording = null;

                try
                {
                    storedRecording = new Recording();
                }
                catch (Exception e)
                {
                    this.log.Debug("Unable to load recording. Recording was probably deleted.", e);
                    if (UIUtilities.ShowAlertQuestion(saveDeletedRecordingAsNewQuestion) == DialogResult.Yes)
                    {
                        this.recording.Recording.RecordingId = 0;
                        return this.SaveRecordingAs();
                    }
                }

                // Example: a stored recording edited but not yet played registers SaveRecording,
                // starts playback and returns false, and the save repeats after playback.
                if (!recording.WasPlayed && recording.IsDirty)
                {
                    this.RegisterAfterPlaybackAction(this.SaveRecording);
                    this.InitiateAutomaticPlayback();
                    return false;
                }

                if (UIUtilities.ShowAlertQuestion(saveQuestion) == DialogResult.Yes)
                {
                    try
                    {
                        if (storedRecording != null)
                        {
                            // A stored recording with another Guid is a different recording, so
                            // the local one gets ID 0 and is saved as new rather than overwriting
                            // it.
                            if (storedRecording.Guid != recording.Recording.Guid)
                            {
                                this.recording.Recording.RecordingId = 0;
                                return this.SaveRecordingAs();
                            }

                            // When the stored copy is newer than the local one, the user must
                            // confirm the overwrite; any answer but Yes returns false.
                            if (storedRecording.LastUpdate > recording.Recording.LastUpdate
                                && UIUtilities.ShowAlertQuestion(newerRecordingMessage) != DialogResult.Yes)
                            {
                                return false;
                            }
                        }

                        recording.MarkSaved();
                        UIUtilities.ShowInfo(string.Format(savedMessageFormat, recording.Name));
                        return true;
                    }
                    catch (Exception e)
                    {
                        this.log.Error("Unable to save recording.", e);
                        UIUtilities.ShowError(e.Message);
                        return false;
                    }
                }

                // Declining the save confirmation returns false and leaves the recording unsaved.
                return false;
            }
        }

        /// <summary>
        /// Saves the recording with a new name
        /// </summary>
        private bool SaveRecordingAs()
        {
            if (!this.PrepareForSave())
            {
                return false;
            }

            // The same defer-and-play rule as SaveRecording, so the save repeats after playback.
            if (!recording.WasPlayed && recording.IsDirty)
            {
                this.RegisterAfterPlaybackAction(this.SaveRecordingAs);
                this.InitiateAutomaticPlayback();
                return false;
            }

            bool result = false;
            SaveOpenDialog saveOpenDialog;
            try
            {
                // The catch reports a failure to list existing recordings, which the dialog needs
                // when it is created.
                saveOpenDialog = new SaveOpenDialog { IsSave = true, Recording = recording.Recording };
            }
            catch (Exception e)
            {
                this.log.Error("Unable to get list of existing recordings.", e);
                UIUtilities.ShowError(e.Message);
                return false;
            }

            if (saveOpenDialog.ShowDialog() != DialogResult.OK)
            {
                return false;
            }

            // The name and description entered in the dialog are applied before the recording is
            // stored and marked saved.
            recording.Recording.Name = saveOpenDialog.RecordingName;
            recording.Recording.Description = saveOpenDialog.Description;
            try
            {
                this.DisposeRecording();
                recording.Recording = new Recording();
                recording.MarkSaved();
                UIUtilities.ShowInfo(string.Format(savedMessageFormat, recording.Name));
                result = true;
            }
            catch (Exception e)
            {
                this.log.Error("Unable to save recording.", e);
                UIUtilities.ShowError(e.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Requires a non-null recording, since it reads IsEmpty without a check.
        /// </summary>
        private bool PrepareForSave()
        {
            if (recording.IsEmpty)
            {
                UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultWarning(emptyRecordingsCantBeSave));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a recording through a dialog with the server.
        /// </summary>
        private void OpenRecording()
        {
            // Unlike ImportRecording, this registers the reopen whenever changes need saving, even
            // for an empty recording.
            if (recording != null && recording.NeedSave)
            {
                Func<bool> action = () => { this.OpenRecording(); return true; };
                this.RegisterAfterPlaybackAction(action);
            }

            if (!SaveOrFlushChangesConfirmation(saveUnsavedRecordingLabel))
            {
                return;
            }

            SaveOpenDialog saveOpenDialog = new SaveOpenDialog { IsSave = false };
            if (saveOpenDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    Recording recording = new Recording();
                    recording.UndoRedoChanged += new EventHandler(recording_UndoRedoChanged);
                    this.OpenRecording(recording);
                    recording.ClearJournal();
                    SetupControlsState(ButtonConfiguration.Stopped);
                }
                catch (OrionConnectionException exception)
                {
                    this.log.ErrorFormat(
                        "Unable to load recording (id = {0}) from DB. No specific error occured.",
                        saveOpenDialog.SelectedRecordingId);
                    UIUtilities.ShowError(exception.Message, "Open Failed");
                }
            }
        }

        /// <summary>
        /// Opens a recording through a dialog with the filesystem.
        /// </summary>
        /// <param name="path">The path of the file</param>
        private void OpenRecordingFromFile(string path)
        {
            //Set whether to skip download actions
            RecordingStep2XML.SkipFileDownloadActions = Properties.Settings.Default.SkipFileDownloadActions;
            // The first parse needs no password; for an encrypted file it yields the name and the
            // IsEncrypted flag used to ask for one.
            Recording recording = Recording2XML.FromXML(XElement.Load(path));
            if (recording == null)
            {
                this.log.ErrorFormat("Unable to load recording from {0}. No specific error occured.", path);
                UIUtilities.ShowError("Unable to open recording. Unknown error occured.");

                return;
            }

            if (recording.IsEncrypted)
            {
                PasswordDialog passwordDialog = new PasswordDialog();
                passwordDialog.DescriptionText = string.Format(decryptionDialogDescription, recording.Name);
                passwordDialog.HelpUrl = decryptionHelpUrl;
                passwordDialog.ContainsConfirmField = false;

                bool decrypted = false;
                // Each OK retries the whole parse with the given password. Example: wrong, wrong,
                // right shows two invalid-password errors, then sets decrypted and leaves the
                // loop; Cancel at any point leaves decrypted false.
                while (passwordDialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        recording = Recording2XML.FromXML(XElement.Load(path), true, passwordDialog.Password);
                        if (recording == null)
                        {
                            this.log.ErrorFormat(
                                "Unable to load recording from {0}. No specific error occured.", path);
                            UIUtilities.ShowError("Unable to open recording. Unknown error occured.");

                            return;
                        }
                        else
                        {
                            // decryption successful
                            decrypted = true;
                            break;
                        }
                    }
                    catch (SEUMCryptographicException e)
                    {
                        this.log.Warn("Unable to decrypt recording.", e);
                        UIUtilities.ShowError(invalidPasswordError);

                        // continue trying
                    }
                }

                // if passwordDialog is closed by Cancel, the recording stays encrypted => skip it
                if (!decrypted)
                {
                    UIUtilities.ShowError(noDecryptionWarning);

                    return;
                }
            }

            // The handler is attached and the journal cleared before OpenRecording, which disposes
            // the previous recording and unused browsers and shows this one.
            recording.UndoRedoChanged += new EventHandler(recording_UndoRedoChanged);
            recording.ClearJournal();
            OpenRecording(recording);
            SetupControlsState(ButtonConfiguration.Stopped);
        }

        /// <summary>
        /// Deletes the local result file only after an upload that finished without error or
        /// cancellation and only if the file still exists; Invoke runs this on the UI thread and
        /// blocks the completion callback until it is done.
        /// </summary>
        private void ResultsUploader_UploadComplete(object sender, System.Net.UploadFileCompletedEventArgs e)
        {
            ThreadStart threadStart = delegate()
            {
                if (e.Error == null && !e.Cancelled && !string.IsNullOrEmpty(this.currentResultFile) && File.Exists(this.currentResultFile))
                {
                    File.Delete(this.currentResultFile);
                }
            };

            this.Invoke(threadStart);
        }
        #endregion
    }
}
