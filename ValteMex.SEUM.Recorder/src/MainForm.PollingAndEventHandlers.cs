/*
 * Partial class code for the recorder's main window that drives timed and manual playback, keeps
 * settings in step with the monitoring controls, and reacts to events from the embedded browser,
 * the menus, toolbars and the player. Playback requests go through the polling engine, which calls
 * back into PollingCallback; that callback marshals onto the UI thread, checks that the recording
 * is stopped and starts Play. A one-second countdown timer shows when the next timed run is due.
 * Settings are read in OnShown, before the interval handlers are attached, and written back while
 * the form closes. File download and upload backup events share one progressDialog field, which is
 * replaced and detached with the same steps each time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ValteMex.InformationService.Contract2;
using ValteMex.Logging;
using ValteMex.SEUM.Browser;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Player.WatiN;
using ValteMex.SEUM.Recorder.Configuration;
using ValteMex.SEUM.Recorder.Properties;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Represents the main application form.
    /// </summary> 
    public partial class MainForm : Form
    {
        /// <summary>
        /// Without a loaded recording nothing happens. Otherwise it marks the run as automatic,
        /// starts playback through the polling engine, and shows a modeless dialog whose stop,
        /// pause and resume buttons call the matching methods below.
        /// </summary>
        void InitiateAutomaticPlayback()
        {
            if (recording == null)
                return;

            automaticPlaybackInProgress = true;
            isPlaybackPaused = false;
            playRecorderToolbarButton.Checked = true;
            pollingEngine.Play(false);

            playingRecordingDialog = new PlayingRecordingDialog(recording.Name);
            playingRecordingDialog.StopPlaybackAction = StopPlayback;
            playingRecordingDialog.PausePlaybackAction = PausePlayback;
            playingRecordingDialog.ResumePlaybackAction = ResumePlayback;
            playingRecordingDialog.Show(this);
        }

        /// <summary>
        /// Does nothing when no playing dialog has been created; otherwise it closes the dialog
        /// without clearing the field.
        /// </summary>
        void HidePlayingRecordingDialog()
        {
            if (playingRecordingDialog == null)
                return;

            playingRecordingDialog.Close();
        }

        /// <summary>
        /// Pausing is ignored unless the player is running. The flag is set first so that
        /// ResumePlayback will accept the next resume.
        /// </summary>
        void PausePlayback()
        {
            if (!player.IsRunning)
                return;

            isPlaybackPaused = true;
            player.Pause();
        }

        /// <summary>
        /// Resumes only after a pause made through PausePlayback, so a stray resume while playing
        /// is ignored.
        /// </summary>
        void ResumePlayback()
        {
            if (!isPlaybackPaused)
                return;

            isPlaybackPaused = false;
            player.Continue();
        }

        /// <summary>
        /// Closes the dialog and ends the automatic run before Stop, then marks the recording as
        /// played and runs the after-playback actions last.
        /// </summary>
        void StopPlayback()
        {
            HidePlayingRecordingDialog();
            automaticPlaybackInProgress = false;
            // mark as played
            recording.WasPlayed = true;
                Stop();
            ExecuteAfterPlaybackActions();
        }
        /// <summary>
        /// Changes nothing while the recording is recording or playing. Once it has stopped, play
        /// and debug are enabled only for a recording that holds actions, and both toolbar buttons
        /// are unchecked.
        /// </summary>
        void RefreshPlayControlsState()
        {
            if (recording.CurrentState != RecordingSequenceState.Stopped)
                return;

            bool canPlay = !recording.IsEmpty;
            playToolStripMenuItem.Enabled = canPlay;
            debugToolStripMenuItem.Enabled = canPlay;

            playRecorderToolbarButton.Enabled = canPlay;
            playRecorderToolbarButton.Checked = false;
            debugRecorderToolbarButton.Enabled = canPlay;
            debugRecorderToolbarButton.Checked = false;
        }
        /// <summary>
        /// Processed the addition command line arguments.
        /// </summary>
        /// <param name="cmdLineArguments">The parsed command line arguments.</param>
        public  void ProcessArguments(IDictionary<string, string> cmdLineArguments)
        {
            // A missing "initialPath" key leaves initialRecordingPath unchanged; a value naming a
            // file that does not exist is turned into null, so only an existing file is kept.
            if (cmdLineArguments == null)
                throw new ArgumentNullException("cmdLineArguments");

            if (cmdLineArguments.ContainsKey("initialPath"))
            {
                initialRecordingPath = cmdLineArguments["initialPath"];

                if (initialRecordingPath != null && !File.Exists(initialRecordingPath))
                    initialRecordingPath = null;
            } 
        }

        /// <summary>
        /// Handler for a one-shot timer: it stops and disposes the timer that raised it, then drops
        /// the window's TopMost state.
        /// </summary>
        void TopMostTimerTick(Object sender, EventArgs args)
        {
            Timer timer = (Timer)sender;
            timer.Stop();
            timer.Dispose();

            TopMost = false;
        }
      
        /// <summary>
        /// Disposes the inner Recording only when both the wrapper and the Recording are present.
        /// </summary>
        void DisposeRecording()
        {
            if (recording != null && recording.Recording != null)
                recording.Recording.Dispose();
        }

        /// <summary>
        /// Detaches the undo/redo handler from the given recording; a null recording is ignored.
        /// </summary>
        void UnregisterEvent(Recording rec)
        {
            if (rec != null)
                rec.UndoRedoChanged -= recording_UndoRedoChanged;
        }

        /// <summary>
        /// Returns true only when a recording exists, is stopped, and Play returns without
        /// throwing. A missing recording or one that is still recording or playing gives false, and
        /// an exception from Play is logged and also gives false.
        /// </summary>
        private bool PollingCallback(bool supressMessages)
        {
            bool success = false;
            // Marshals onto the UI thread because the polling engine calls in from elsewhere.
            // Invoke blocks the caller until the lambda has run (on the UI thread itself, as for
            // Play Now, it runs at once), so success is read only after it has been set.
            this.Invoke(new Action(() =>{
                // The return inside try leaves the lambda with success already true, so the false
                // assignment after the catch runs only on the refused or failed paths.
                try
                {
                    // The toolbar button is checked before Play, and the main tab is selected only
                    // when messages are not suppressed, so unattended runs leave the chosen tab
                    // alone.
                    if (recording != null && recording.CurrentState == RecordingSequenceState.Stopped)
                    {
                        playRecorderToolbarButton.Checked = true;                        
                        if (! supressMessages)
                             mainTabControl.SelectedIndex = 0;
                        // LastPlayed equal to DateTime.MinValue means nothing has run yet, so the
                        // label is cleared instead of showing that value.
                        lbLastPolling.Text = pollingEngine.LastPlayed == DateTime.MinValue ? String.Empty : String.Format("Last played at {0}", pollingEngine.LastPlayed.ToString(CultureInfo.CurrentCulture));
                       if (!countDownTimer.Enabled && pollingEngine.IsPollingEnabled)
                            countDownTimer.Start();
                        // The suppress flag is passed to UIUtilities and the browser registry
                        // helper before Play, so it is in force during the run.
                        UIUtilities.SupressMessage = supressMessages;                        
                        if (supressMessages)
                            BrowserRegistryHelper.SupressMessages();
                        Play();
                        success = true;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Polling play exception", ex);
                }
                success = false;
            }));
            return success;
        }

        /// <summary>
        /// LoadSettings writes into tbTime and cbTimeType before their change handlers are
        /// attached, so the loaded values do not fire those handlers.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            LoadSettings();
            tbTime.TextChanged += tbTime_TextChanged;
            cbTimeType.SelectedIndexChanged += cbTimeType_SelectedIndexChanged;
            base.OnShown(e);
        }

        /// <summary>
        /// DisplayMember and ValueMember are set before DataSource, so the combo box binds using
        /// the pair's Value as text and its Key as the selected value.
        /// </summary>
        private void InitMonitoring()
        {
            cbTimeType.DisplayMember = "Value";
            cbTimeType.ValueMember = "Key";
            cbTimeType.DataSource = new BindingSource(GetTimeTypes(), null);

            // The engine comes from GetInstance and is only requested when the field is still
            // null, with PollingCallback as the method it is given.
            if (pollingEngine == null)
                pollingEngine = PollingEngine.GetInstance(PollingCallback);

            // The countdown ticks once per second but is not started here; PollingCallback starts
            // it when polling is enabled.
            countDownTimer.Tick += new EventHandler(countDownTimer_Tick);
            countDownTimer.Interval = 1000;

            
            recordingSequenceView.ShowThresholds = false;
            recordingSequenceViewSteps.ShowThresholds = true;

            recordingSequenceViewSteps.StatusImageList = statusImageList;
        }

        private void countDownTimer_Tick(object sender, EventArgs e)
        {

            // While a run is in progress the countdown is replaced by a fixed message.
            if (recording != null && recording.CurrentState != RecordingSequenceState.Stopped)
            {
                lblNextPolling.Text = "Playing in progress";
                return;
            }

            // With no run yet, the current time is used as the starting point, so the first
            // countdown covers one full interval.
            if (pollingEngine != null && pollingEngine.LastPlayed == DateTime.MinValue)
                pollingEngine.LastPlayed = DateTime.Now;

            // Both times are turned into seconds since DateTime.MinValue, so this equals Interval
            // minus the seconds since LastPlayed. With Interval 300 and the last run 120 seconds
            // ago, secondsLeft is 180 and the label reads 00:03:00.
            double secondsLeft = pollingEngine.LastPlayed.Subtract(DateTime.MinValue).TotalSeconds + pollingEngine.Interval - DateTime.Now.Subtract(DateTime.MinValue).TotalSeconds;
            // time left before start playing;
            TimeSpan time = TimeSpan.FromSeconds(secondsLeft);
            
            // At zero or less the label keeps its last text until the next run starts. Above one
            // day, the day count is shown before the hours.
            if (time.TotalMilliseconds > 0)
            {
                if (time.TotalDays > 1)
                    lblNextPolling.Text = String.Format("Playback # {0} starts in: {1} day(s) {2:D2}:{3:D2}:{4:D2}", pollingEngine.PlaybackCount+1, time.Days, time.Hours, time.Minutes, time.Seconds);
                else
                    lblNextPolling.Text = String.Format("Playback # {0} starts in: {1:D2}:{2:D2}:{3:D2}", pollingEngine.PlaybackCount + 1, time.Hours, time.Minutes, time.Seconds);
            }
           }

        /// <summary>
        /// Closing is refused while recording, or when the save-changes confirmation returns false.
        /// Otherwise settings are saved before the player is destroyed, every browser on the stack
        /// is closed, and the recording is disposed last.
        /// </summary>
        void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (recording != null && recording.CurrentState == RecordingSequenceState.Recording)
            {
                UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultAlert(recordingInProgressWarning));
                e.Cancel = true;
                return;
            }

            if (!SaveOrFlushChangesConfirmation(saveChangesBeforeExitQuestion))
            {
                e.Cancel = true;
                return;
            }
            Cursor = Cursors.WaitCursor;
            SaveSettings();
            DestroyPlayer();

            while (browserStack.Count > 0)
                CloseCurrentBrowser();

            DisposeUnusedBrowsers(false);

            DisposeRecording();
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Reload drops any unsaved in-memory values, so what follows reads the stored settings.
        /// </summary>
        void LoadSettings()
        {
            Settings.Default.Reload();
            // The stored interval and unit are copied into the fields and controls before
            // validation, so SaveSettings can fall back to them later.
            _currentTimeValue = Settings.Default.LoopInterval;
            _currentTimeType = Settings.Default.LoopIntervalValue;
            tbTime.Text = Settings.Default.LoopInterval.ToString();
            cbTimeType.SelectedValue = Settings.Default.LoopIntervalValue;

            double loopInterval;
            string errorMessage;

            // The reset to the default runs only when the stored interval fails validation and a
            // polling engine exists. It selects the first unit and keeps the new value in
            // loopInterval for the engine further down.
            if (!ValidateTime(out loopInterval, out errorMessage) && pollingEngine != null)
            {
                MessageBox.Show(errorMessage, "Invalid time", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The default interval in minutes, which the polling engine also gets below.
                tbTime.Text = (loopInterval = FreeToolConstants.Interval/60.0).ToString();
                cbTimeType.SelectedIndex = 0;
                _currentTimeValue = loopInterval;
                _currentTimeType = (int) cbTimeType.SelectedValue;
            }
            // A recording opened from the command line keeps its own file.
            if (recording == null)
                currentRecordingFile = Settings.Default.LastFile;

            // The last file is offered only when no recording is loaded yet, the path is not
            // empty, the file exists and the user agrees.
            if (recording == null && !String.IsNullOrEmpty(currentRecordingFile) && File.Exists(currentRecordingFile) && UIUtilities.ShowQuestion("Load the most recent recording file?")
                == DialogResult.Yes)
            {
                OpenRecordingFromFile(currentRecordingFile);
            }
            // Monitoring is turned back on only if it was saved as on, a recording is loaded and
            // the user confirms. Every other path leaves polling disabled and the loop box
            // cleared.
            if (Settings.Default.LoopPlaying && recording != null)
            {
                
                if (UIUtilities.ShowQuestion("The monitoring was enabled. Do you want to start monitoring for existing recording?", "Start Monitoring") ==
                    DialogResult.Yes)
                {
                    pollingEngine.IsPollingEnabled = chbLoop.Checked;
                    // The selected unit value is the multiplier to seconds, which is how the
                    // countdown reads Interval; for example, 5 with a multiplier of 60 gives 300.
                    pollingEngine.Interval = (ulong) (loopInterval*(int) cbTimeType.SelectedValue);
                    chbLoop.Checked = true;
                }
                else
                {
                    pollingEngine.IsPollingEnabled = false;
                    chbLoop.Checked = false;
                }
            }
            else
            {
                pollingEngine.IsPollingEnabled = false;
                chbLoop.Checked = false;
            }
        }

        /// <summary>
        /// Saves the loop state, the current file, the interval and its unit value, then persists
        /// them with Save.
        /// </summary>
        void SaveSettings()
        {
            Settings.Default.LoopPlaying = chbLoop.Checked;
            Settings.Default.LastFile = currentRecordingFile;
            // Text typed just before closing has not been checked yet (the check waits for typing
            // to pause): an invalid interval saves the last valid one.
            double loopInterval;
            string errorMessage;
            Settings.Default.LoopInterval = ValidateTime(out loopInterval, out errorMessage) ? loopInterval : _currentTimeValue;
            Settings.Default.LoopIntervalValue = (int) cbTimeType.SelectedValue;
            Settings.Default.Save();
        }


        #region Recording

        /// <summary>
        /// Each undo and redo menu item and button is enabled or disabled to match CanUndo and
        /// CanRedo after every change to the history.
        /// </summary>
        private void recording_UndoRedoChanged(object sender, EventArgs e)
        {
            undoToolStripButton.Enabled = CanUndo();
            undoToolStripMenuItem.Enabled = CanUndo();
            redoToolStripButton.Enabled = CanRedo();
            redoToolStripMenuItem.Enabled = CanRedo();
        }

        #endregion

        #region OnFormClosing
        /// <summary>
        /// ExceptionObject is cast to Exception so the logger gets the exception itself; the
        /// handler only logs.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error("Unhandled non-UI thread exception occurs.", (Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Only logs the exception.
        /// </summary>
        void ApplicationThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            log.Error("Unhandled Application thread exception occurs.", e.Exception);
        }

        #endregion

        #region Event handlers

        #region Browser event handlers

        private void closeNewWindowButton_Click(Object sender, EventArgs e)
        {
            CloseNewWindow();
        }

        private void closeNewWindowLinkLabel_LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            CloseNewWindow();
        }

        private void dismissNewWindowNotificationLinkLabel_LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            DismissNewWindowNotification();
        }

        /// <summary>
        /// Each action reported by the browser is added to the recording; the history buttons are
        /// refreshed only when refreshBrowserHistoryControlsState is set.
        /// </summary>
        private void browser_ActionPerformed(Object sender, EventArgs<ActionBase> e)
        {
            AddAction(e.Object);

            if (refreshBrowserHistoryControlsState)
                RefreshBrowserHistoryControlsState();
        }

        private void browser_BrowserRequestUpdated(Object sender, EventArgs<BrowserRequest> e)
        {
            if (requestsWindow != null)
                requestsWindow.Add(e.Object);
        }

        /// <summary>
        /// Only this one error code shows the navigation alert; any other code is ignored.
        /// </summary>
        private void browser_NavigateError(Object sender, EventArgs<int> e)
        {
            // 0x800C0008 (-2146697208)
            if (e.Object == -2146697208)
                UIUtilities.ShowAlert(browserNavigateErrorMessage);
        }

        /// <summary>
        /// Progress updates arriving when no dialog is open are dropped.
        /// </summary>
        private void browser_FileDownloadProgress(Object sender, EventArgs<int> e)
        {
            if (progressDialog != null)
                progressDialog.SetProgress(e.Object);
        }

        /// <summary>
        /// The Closed handler is detached before Close, so finishing a download does not run Stop
        /// or cancel it. A download that took over a new window then closes that window as well.
        /// </summary>
        private void browser_FileDownloadEnd(Object sender, EventArgs<FileDownloadDescription> e)
        {
            if (progressDialog != null && progressDialog.Visible)
            {
                progressDialog.SetOperationFinished(true);
                progressDialog.Closed -= progressDialog_Closed;
                progressDialog.Close();
                progressDialog = null;
            }

            if (isFileDownloadInNewWindow)
            {
                log.Debug("File download in new window ended. Closing this new window.");

                isFileDownloadInNewWindow = false;
                CloseCurrentBrowser();
            }
        }

        /// <summary>
        /// From here the new dialog's Closed handler stops the recording and cancels the download
        /// if the user closes it.
        /// </summary>
        private void browser_FileDownloadStart(Object sender, EventArgs<FileDownloadDescription> e)
        {
            // A dialog still open from an earlier transfer is replaced. Its Closed handler is
            // detached first, so closing it does not run Stop and cancel the new download.
            if (progressDialog != null && progressDialog.Visible)
            {
                progressDialog.SetOperationFinished(true);
                progressDialog.Closed -= progressDialog_Closed;
                progressDialog.Close();
                progressDialog = null;
            }

            progressDialog = new ProgressDialog();
            progressDialog.SetTitle(downloadingFileTitle);
            progressDialog.SetMessage(string.Format(downloadingFileMessage, e.Object.Url));
            progressDialog.SetCancelQuestion(downloadingCancelQuestion);
            progressDialog.Closed += progressDialog_Closed;
            progressDialog.Show(this);
        }

        /// <summary>
        /// A download from the page the browser is already showing is treated as one in a new
        /// window: the browser is hidden, and a navigate action to that URL, if it is the current
        /// action, is removed because it only produced the download.
        /// </summary>
        private void browser_FileDownloadRequested(Object sender, ValteMex.SEUM.Browser.Events.FileDownloadEventArgs e)
        {
            if (browser.CurrentUrl.Equals(e.Url, StringComparison.OrdinalIgnoreCase))
            {
                isFileDownloadInNewWindow = true;
                HideCurrentBrowser();

                if (recording.CurrentAction is ValteMex.SEUM.Common.Actions.ActionNavigate
                    && ((ValteMex.SEUM.Common.Actions.ActionNavigate) recording.CurrentAction).Url == e.Url)
                    recording.RemoveAction(recording.CurrentAction);
            }

            FileDownloadDialog fileDownloadDialog = new FileDownloadDialog();
            fileDownloadDialog.FileName = e.FileName;
            fileDownloadDialog.FileSizeInBytes = e.FileSize;

            // The dialog's choices are copied into the event arguments only on OK; any other
            // result leaves them unconfirmed.
            if (fileDownloadDialog.ShowDialog() == DialogResult.OK)
            {
                e.UseFileName = fileDownloadDialog.UseFilename;
                e.FileName = fileDownloadDialog.FileName;
                e.FileNameRelation = fileDownloadDialog.FileNameRelation;
                e.UseFileSize = fileDownloadDialog.UseFileSize;
                e.FileSize = fileDownloadDialog.FileSizeInBytes;
                e.FileSizeRelation = fileDownloadDialog.FileSizeRelation;
                e.DownloadFile = fileDownloadDialog.DownloadFile;
                e.UseMaxDownloadSize = fileDownloadDialog.UseMaxDownloadSize;
                e.MaxDownloadSize = fileDownloadDialog.MaxDownloadSizeInBytes;
                e.Confirmed = true;
            }
            else
            {
                e.Confirmed = false;
            }
        }

        /// <summary>
        /// During playback the dialog is not shown here, so e.Result is left unset; otherwise the
        /// user's answer is passed back.
        /// </summary>
        private void browser_DialogDisplayed(Object sender, ValteMex.SEUM.Browser.Events.DialogEventArgs e)
        {
            if (recording != null && recording.CurrentState == RecordingSequenceState.Playing)
                return;

            e.Result = ShowGeneralDialog(e.Caption, e.Text, e.Type);
        }

        /// <summary>
        /// Runs when the user closes a progress dialog. Code that closes one on its own detaches
        /// this handler first.
        /// </summary>
        private void progressDialog_Closed(Object sender, EventArgs e)
        {
            Stop();
            browser.CancelFileDownload();
        }

        /// <summary>
        /// OpenNewBrowser makes the new browser current, so the code after it works on the new
        /// window. When playing, that browser enters playback and is handed to the player. HTML
        /// dialogs are navigated to their URL here, and the new browser is returned through e.
        /// </summary>
        private void browser_NewWindow(Object sender, ValteMex.SEUM.Browser.Events.NewWindowEventArgs e)
        {
            OpenNewBrowser();

            if (player.IsRunning)
            {
                browser.BeginPlayback();
                player.SetNewWindowBrowser(browser);
            }

            if (e.IsHtmlDialog)
                Navigate(e.Url, true);

            UpdateAddressBar();
            e.NewWindowBrowser = browser;
        }

        /// <summary>
        /// During playback the player closes its new-window browser itself. While recording,
        /// closing it records a navigate action using the title and URL that browser holds after
        /// the close.
        /// </summary>
        private void browser_CloseWindow(Object sender, EventArgs<string> e)
        {
            if (player.IsRunning)
            {
                player.CloseNewWindowBrowser(false);
                return;
            }

            CloseCurrentBrowser();
            AddAction(new ActionNavigate(browser.DocumentTitle, browser.CurrentUrl,false));
        }


        /// <summary>
        /// Ctrl+N starts a new recording only if the menu item allows it, but the key is marked
        /// handled either way.
        /// </summary>
        private void browser_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.N && e.Modifiers == Keys.Control)
            {
                if (newRecordingToolStripMenuItem.Enabled)
                    NewRecording();

                e.Handled = true;
            }
        }

        /// <summary>
        /// Choosing a file passes its path to the browser. Cancelling removes the recording's
        /// current action, then tells the browser that the choice was cancelled.
        /// </summary>
        private void browser_FileUploadSelectionStart(Object sender, EventArgs e)
        {
            OpenFileDialog filePathDialog = new OpenFileDialog();
            filePathDialog.Title = chooseFileForUploadTitle;
            filePathDialog.Multiselect = false;
            filePathDialog.CheckFileExists = true;
            filePathDialog.CheckPathExists = true;

            if (filePathDialog.ShowDialog(this) == DialogResult.OK)
                browser.OnFileUploadSelectionEnd(filePathDialog.FileName);
            else
            {
                if (recording != null)
                    recording.RemoveAction(recording.CurrentAction);

                browser.OnCancelFileUploadSelection();
            }
        }

        /// <summary>
        /// The dialog's pause, continue and stop buttons drive the browser's backup directly.
        /// </summary>
        private void browser_FileUploadBackupStart(Object sender, EventArgs<FileUploadDescription> e)
        {
            // A dialog still open is replaced; its Closed handler is detached first, so closing it
            // does not stop the recording.
            if (progressDialog != null && progressDialog.Visible)
            {
                progressDialog.SetOperationFinished(true);
                progressDialog.Closed -= progressDialog_Closed;
                progressDialog.Close();
                progressDialog = null;
            }

            progressDialog = new ProgressDialog();
            progressDialog.PauseAction = browser.PauseFileUploadBackup;
            progressDialog.ContinueAction = browser.ContinueFileUploadBackup;
            progressDialog.StopAction = browser.StopFileUploadBackup;
            progressDialog.SetTitle(backupOfFileForUploadTitle);
            progressDialog.SetMessage(string.Format(backupOfFileForUploadMessage, e.Object.FileName));
            progressDialog.SetCancelQuestion(backupOfFileForUploadCancelQuestion);
            progressDialog.Closed += progressDialog_Closed;
            progressDialog.Show(this);
        }

        /// <summary>
        /// An error in the backup shows a message and stops the recording. The dialog is then
        /// closed with its Closed handler detached, so Stop is not run a second time.
        /// </summary>
        private void browser_FileUploadBackupEnd(Object sender, EventArgs<FileUploadDescription> e)
        {
            FileUploadDescription uploadInfo = e.Object;

            if (uploadInfo != null && uploadInfo.Error != null)
            {
                UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultError(errorOccurredDuringBackupMessage));
                Stop();
            }

            if (progressDialog != null && progressDialog.Visible)
            {
                progressDialog.SetOperationFinished(true);
                progressDialog.Closed -= progressDialog_Closed;
                progressDialog.Close();
                progressDialog = null;
            }
        }

        private void browser_FileUploadBackupProgress(Object sender, EventArgs<int> e)
        {
            if (progressDialog != null)
                progressDialog.SetProgress(e.Object);
        }

        #endregion

        #region File menu event handlers

        private void newRecordingButton_Click(Object sender, EventArgs e)
        {
            NewRecording();
        }

        private void saveRecordingButton_Click(Object sender, EventArgs e)
        {
            ExportRecording();
        }

        /// <summary>
        /// Clearing the current file name while remembering the old one in
        /// previousRecordingFileName sends the export down its no-file path.
        /// </summary>
        private void saveAsRecordingButton_Click(Object sender, EventArgs e)
        {
            previousRecordingFileName = currentRecordingFile;
            currentRecordingFile = string.Empty;

            ExportRecording();
        }

        private void openRecordingButton_Click(Object sender, EventArgs e)
        {
            ImportRecording();
        }

        private void exportRecordingButton_Click(Object sender, EventArgs e)
        {
            ExportRecording();
        }

        private void importRecordingButton_Click(Object sender, EventArgs e)
        {
            ImportRecording();
        }

        private void fileExit_Click(Object sender, EventArgs e)
        {
            Close();
        }

        private void sendLog_Click(Object sender, EventArgs e)
        {
            PackResults();
        }

        #endregion

        #region Edit menu event handlers

        private void undoToolStripButton_Click(Object sender, EventArgs e)
        {
            Undo();
        }

        private void redoToolStripButton_Click(Object sender, EventArgs e)
        {
            Redo();
        }

        #endregion

        #region Browser toolbar event handlers

        private void backRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            browser.Back();
        }

        private void forwardRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            browser.Forward();
        }

        private void refreshRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            browser.InternalBrowser.Refresh();
        }

        /// <summary>
        /// Only Return starts navigation; other keys are left to the text box.
        /// </summary>
        private void addressBox_KeyDown(Object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                Navigate(addressBox.Text, false);
        }

        /// <summary>
        /// Resets the flag, so the next click into the box selects its text again.
        /// </summary>
        private void addressBox_Leave(Object sender, EventArgs e)
        {
            alreadyFocused = false;
        }

        /// <summary>
        /// Focus taken by keyboard selects all at once; focus taken by a mouse click waits for
        /// MouseUp instead.
        /// </summary>
        private void addressBox_GotFocus(Object sender, EventArgs e)
        {
            if (Control.MouseButtons == MouseButtons.None)
            {
                addressBox.ShowAlternativeText = false;
                addressBox.SelectAll();
                alreadyFocused = true;
            }
        }

        /// <summary>
        /// A click selects all only on the first click after focus and only if the user has not
        /// dragged out a selection, so later clicks can place the caret.
        /// </summary>
        private void addressBox_MouseUp(Object sender, MouseEventArgs e)
        {
            if (!alreadyFocused && addressBox.SelectionLength == 0)
            {
                addressBox.ShowAlternativeText = false;
                addressBox.SelectAll();
                alreadyFocused = true;
            }
        }

        private void goRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            Navigate(addressBox.Text, false);
        }

        private void recordRecorderToolbarButton_Click(object sender, EventArgs e)
        {
            Record();

        }

        private void stopRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            Stop();
        }

        private void matchContentRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            AddVerifyTextAction();
        }

        /// <summary>
        /// Playback starts through the polling engine, as InitiateAutomaticPlayback does, and is
        /// not run by calling Play here.
        /// </summary>
        private void playRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            pollingEngine.Play(false);
        }


        private void debugRecorderToolbarButton_Click(Object sender, EventArgs e)
        {
            Debug();
        }



        #endregion

        #region Edit manu defs

        /// <summary>
        /// The first tab is selected before Undo, so the change appears in the view on that tab;
        /// Redo below does the same.
        /// </summary>
        private void undoToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            mainTabControl.SelectedIndex = 0;
            Undo();
        }

        private void redoToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            mainTabControl.SelectedIndex = 0;
            Redo();
        }

        #endregion

        #region Recording menu event handlers

        /// <summary>
        /// The menu path checks the record button itself, since the user did not click it.
        /// </summary>
        private void recordToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            mainTabControl.SelectedIndex = 0;
            recordRecorderToolbarButton.Checked = true;
            Record();
        }

        private void stopToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            Stop();
        }

        private void matchContentToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            mainTabControl.SelectedIndex = 0;
            AddVerifyTextAction();
        }

        #endregion

        #region Playback menu event handlers

        private void playToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            pollingEngine.Play(false);
        }


        private void debugToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            mainTabControl.SelectedIndex = 0;
            debugRecorderToolbarButton.Checked = true;
            Debug();
        }

        #endregion

        #region Help menu event handlers

        /// <summary>
        /// The help file is looked for next to the running assembly. Any failure to start it is
        /// only logged at debug level.
        /// </summary>
        private void helpToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            try
            {
                string startingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                startingPath = Path.Combine(startingPath, "WTWHelp.HTM");

                HtmlHelper.PerformLaunch(startingPath);
            }
            catch (Exception ex)
            {
                log.Debug("Can't start help", ex);
            }
        }


        private void thwackUserForumToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            HtmlHelper.PerformLaunch("http://forum.example/forums/web-transaction-watcher/");
        }

        private void aboutRecorderToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            ShowAbout();
        }

        /// <summary>
        /// A window is created only if none exists or the old one was disposed. The handler is
        /// removed before it is added, so the current browser is never subscribed twice.
        /// </summary>
        private void networkRequestsToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            // Browsers opened later report to the window themselves (OpenNewBrowser).
            if (requestsWindow == null || requestsWindow.IsDisposed)
            {
                requestsWindow = new NetworkRequestsWindow();
                browser.BrowserRequestUpdated -= browser_BrowserRequestUpdated;
                browser.BrowserRequestUpdated += browser_BrowserRequestUpdated;
            }
            requestsWindow.Show(this);
        }

        private void debugConsoleToolStripMenuItem_Click(Object sender, EventArgs e)
        {
            consolePanel.Visible = true;
        }

        private static void ShowAbout()
        {
            AboutDialog aboutDialog = new AboutDialog();
            aboutDialog.ShowDialog();
        }

        #endregion

        #region Player event handlers

        /// <summary>
        /// After each played action the address bar is updated to follow the browser.
        /// </summary>
        private void player_ActionCompleted(Object sender, EventArgs<ActionResult> e)
        {
            UpdateAddressBar();
        }
        #endregion

        #endregion
    }
}
