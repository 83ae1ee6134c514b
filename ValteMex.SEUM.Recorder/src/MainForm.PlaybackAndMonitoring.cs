/*
 * Handles the end of a playback run and the polling and monitoring controls around it on the main
 * form. player_RunCompleted is the central path: it reads the RunResult and decides whether to
 * replay, continue past a skipped action or stop. For a finished run it then updates the playback
 * counters, shows the outcome, saves and uploads a results file and reports to the polling engine
 * through NotifyStopPlaying. Status entries from the polling engine go into a bounded list view,
 * and selecting one loads that state into the steps view. A console box logs timestamped messages
 * and keeps a command history whose Up/Down state lives in consoleCommands, commandIndex and
 * replayingCommands.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Common.XMLPersistence;
using ValteMex.SEUM.Recorder.Components;
using ValteMex.SEUM.Recorder.Configuration;
using ValteMex.Logging;
using System.Text;

namespace ValteMex.SEUM.Recorder
{
	public partial class MainForm : Form
	{
        /// <summary>
        /// The order of branches matters here. A stopped run returns early, and an unfinished
        /// failed run may be resumed or restarted after asking the user. Only a run whose Finished
        /// flag is set reaches the counters, the results file and the upload.
        /// </summary>
        private void player_RunCompleted(object sender, EventArgs<RunResult> e)
        {
            this.Cursor = Cursors.Default;
            string postContent = String.Empty;

            ConsoleWrite(String.Format("Run completed. Result: {0}", e.Object));
            ConsoleWrite("\n");

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Run result completed with result:\n{0}", Result2XML.ToXML(e.Object, true, true, true));
            }

            RunResult runResult = e.Object;

            // Stopped runs include the stop that the wrong-URL branch below issues to request a
            // replay; the flags set there make this branch start the recording again in the same
            // debug mode instead of leaving it stopped.
            if (runResult.Stopped)
            {
                if (playAgainOnStopEvent)
                {
                    playAgainOnStopEvent = false;
                    player.Run(recording.Recording, playAgainWithDebug);
                }
                else
                {
                    recording.CurrentState = RecordingSequenceState.Stopped;
                    SetupControlsState(ButtonConfiguration.Stopped);
                }

                // Passing false sends the polling engine a null response and leaves the status
                // list unchanged.
                NotifyStopPlaying(false);
                return;
            }

            if (!runResult.Finished && !runResult.Successful)
            {
                bool stopPlayback = true;

                if (runResult.FailException != null)
                {
                    ActionFailedException afe = runResult.FailException as ActionFailedException;
                    if (afe != null)
                    {
                        // SelectListItemNotFoundException is excluded, so a missing list item gets
                        // no skip question and falls through to stopping the run.
                        if (afe.InnerException is ElementNotFoundException &&
                            !(afe.InnerException is SelectListItemNotFoundException))
                        {
                            if (UIUtilities.ShowErrorQuestion(
                                    elementForLastActionNotFoundQuestion,
                                    elementNotFoundCaption) == DialogResult.Yes)
                            {
                                // Marking the current step successful before Continue lets the
                                // player go on with the next action; clearing stopPlayback keeps
                                // the block below from stopping the run.
                                recording.SkipAction(afe.Action);
                                runResult.CurrentStepResult.Successful = true;
                                player.Continue(runResult.IsDebugMode);
                                stopPlayback = false;
                            }
                        }
                        else if (afe.InnerException is WrongLocationUrlException)
                        {
                            WrongLocationUrlException ex =
                                (WrongLocationUrlException)afe.InnerException;
                            if (UIUtilities.ShowErrorQuestion(
                                    lastNavigationActionLeadsToDifferentPageQuestion,
                                    navigationErrorCaption) == DialogResult.Yes)
                            {
                                // The navigation action is marked explicit and WasPlayed cleared
                                // before stopping, so the Stopped branch of the next run-completed
                                // call replays the whole recording; returning keeps this run from
                                // being treated as finished.
                                ex.Action.IsExplicitNavigation = true;

                                recording.WasPlayed = false;
                                playAgainOnStopEvent = true;
                                playAgainWithDebug = runResult.IsDebugMode;
                                player.Stop();

                                ProcessSkippedActions(false);

                                return;
                            }
                            else
                            {
                                // Declining leaves stopPlayback true, so the block below also
                                // stops the player and marks the run finished.
                                recording.CurrentState = RecordingSequenceState.Stopped;
                                SetupControlsState(ButtonConfiguration.Stopped);
                            }
                        }
                    }
                }

                if (stopPlayback)
                {
                    // Setting Finished makes this same call fall into the finished block below, so
                    // a failed run is counted, reported and saved.
                    runResult.Finished = true;
                    player.Stop();
                    recording.CurrentState = RecordingSequenceState.Stopped;
                    SetupControlsState(ButtonConfiguration.Stopped);
                }
            }

            if (runResult.Finished)
            {
                recording.WasPlayed = true;

                if (runResult.Successful)
                {
                    HidePlayingRecordingDialog();
                    Activate();
                    automaticPlaybackInProgress = false;
                    // The counters live in user settings, are saved after both outcomes and are
                    // written into the results file.
                    Properties.Settings.Default.SuccessfulPlaybacks++;
                    UIUtilities.ShowInfo(String.Format(runCompletedInfo, runResult.Duration.TotalSeconds));
                    player.Stop();
                    recording.CurrentState = RecordingSequenceState.Stopped;
                    SetupControlsState(ButtonConfiguration.Stopped);
                    // Run once the player's run-completed call has returned: an action such as
                    // Record or New replaces the player, which waits for its own thread.
                    BeginInvoke(new Action(ExecuteAfterPlaybackActions));
                }
                else
                {
                    Properties.Settings.Default.FailedPlaybacks++;

                    log.Error(runFailedError, runResult.FailException);

                    if (runResult.FailException != null)
                    {
                        // The message starts from the fail exception's text, and a reason is then
                        // chosen by the type of its inner exception; for a NavigationException the
                        // reason also carries the URL and status code.
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat(runFailedText, runResult.FailException.Message);

                        if (runResult.FailException.InnerException != null)
                        {
                            sb.AppendLine();

                            Exception exception = runResult.FailException.InnerException;

                            if (exception is ElementNotFoundException)
                            {
                                sb.AppendFormat(reasonText, exception.Message);
                            }
                            else if (exception is WrongLocationUrlException)
                            {
                                // A wrong-URL failure adds a reason only when its own inner
                                // exception has a non-empty message.
                                if (exception.InnerException != null &&
                                    !String.IsNullOrEmpty(exception.InnerException.Message))
                                {
                                    sb.AppendFormat(reasonText, exception.InnerException.Message);
                                }
                            }
                            else if (exception is NavigationException)
                            {
                                sb.AppendFormat(reasonWithNavigationText, ((NavigationException)exception).Url,
                                                ((NavigationException)exception).StatusCode, exception.Message);
                            }
                            else
                            {
                                // Any other inner exception repeats the outer message as the
                                // reason, followed on a new line by the inner exception's own
                                // inner message when one exists.
                                sb.AppendFormat(reasonText, runResult.FailException.Message);
                                if (exception.InnerException != null &&
                                    !String.IsNullOrEmpty(exception.InnerException.Message))
                                {
                                    sb.AppendLine();
                                    sb.Append(exception.InnerException.Message);
                                }
                            }
                        }

                        UIUtilities.ShowError(sb.ToString());
                    }
                    else
                    {
                        UIUtilities.ShowError(runFailedError);
                    }

                    player.Stop();
                    recording.CurrentState = RecordingSequenceState.Stopped;
                    SetupControlsState(ButtonConfiguration.Stopped);

                    // Only when the user agrees is the current page source included in the saved
                    // results; otherwise postContent stays empty.
                    if (UIUtilities.ShowQuestion(
                        includeFailedPlaybackContentToResultsQuestion, submitCaption) == DialogResult.Yes)
                    {
                        postContent = browser.DocumentSource;
                    }
                }

                // Passing true hands the polling engine a snapshot of the recording and adds an
                // entry to the status list.
                NotifyStopPlaying(true);

                Properties.Settings.Default.Save();

                ProcessSkippedActions(true);

                // The file version of the running assembly is stored with the results.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                currentResultFile = ResultsHelper.SaveResults(Properties.Settings.Default.ClientID, e, postContent,
                                                              Properties.Settings.Default.SuccessfulPlaybacks,
                                                              Properties.Settings.Default.FailedPlaybacks,
                                                              Properties.Settings.Default.Email,
                                                              version.FileVersion);

                try
                {
                    // The upload is started asynchronously and its outcome is not awaited here.
                    resultsUploader.UploadFileAsync(currentResultFile);
                }
                catch (Exception ex)
                {
                    log.Error("Error transfering results.", ex);
                    // A failed upload start is logged, and an upload still running is cancelled;
                    // the uploader stays for the next run's results. The saved file stays on disk.
                    resultsUploader.Cancel();
                }
            }

            // For an automatic run that is not paused, the dialog is hidden and the flag cleared
            // here. The successful branch above already cleared the flag, so after-playback
            // actions are not queued twice.
            if (automaticPlaybackInProgress && !isPlaybackPaused)
            {
                HidePlayingRecordingDialog();
                automaticPlaybackInProgress = false;
                if (runResult.Finished && runResult.Successful)
                {
                    BeginInvoke(new Action(ExecuteAfterPlaybackActions)); // as above
                }
            }

            // Debug controls are re-enabled on every path that gets this far; stopped runs and the
            // replay request return earlier.
            debugRecorderToolbarButton.Checked = false;
            debugRecorderToolbarButton.Enabled = true;
            debugToolStripMenuItem.Enabled = true;
        }

		/// <summary>
		/// Message suppression is turned off and browser registry settings restored before the
		/// polling engine is told that playing has ended.
		/// </summary>
		private void NotifyStopPlaying(bool updateStatus)
		{
			UIUtilities.SupressMessage = false;
			BrowserRegistryHelper.RestoreRegistry();

            if (pollingEngine != null)
            {
                if (updateStatus)
                {
                    // A clone is passed so that later edits to the recording do not change what
                    // the engine received; UnregisterEvent goes along as the second argument.
                    this.pollingEngine.PlayingResponse((Recording)this.recording.Recording.Clone(), UnregisterEvent);
                    UpdateStatusUI();
                }
                else
                {
                    this.pollingEngine.PlayingResponse(null, null);
                }
			}
		}

        /// <summary>
        /// The list never grows past MaxStatusCount entries: the oldest one is dropped before the
        /// new one is added.
        /// </summary>
        private void UpdateStatusUI()
        {
            if (this.lstViewStatus.Items.Count >= FreeToolConstants.MaxStatusCount)
            {
                this.lstViewStatus.Items.RemoveAt(0);
            }

            KeyValuePair<string, PollingStatus> item = this.pollingEngine.GetLastItemDisplayView();
            // The key is split on newlines, and its first two parts fill the two columns.
            string[] columnTexts = item.Key.Split('\n');
            var listViewItem = new ListViewItem(new [] { columnTexts[0], columnTexts[1] });
            listViewItem.ImageIndex = ImageHelper.GetStatusImageIndex(item.Value);
            // The tooltip is the enum member's name with underscores turned into spaces, so a
            // member named A_B shows as "A B".
            listViewItem.ToolTipText = Enum.GetName(typeof(PollingStatus), item.Value).Replace("_", " ");
            this.lstViewStatus.Items.Add(listViewItem);

            // The new entry is selected only when nothing is selected yet, which raises the
            // selection handler and loads that state.
            if (this.lstViewStatus.SelectedIndices.Count == 0)
            {
                this.lstViewStatus.Focus();
                listViewItem.Selected = true;
            }

            // Column 0 is set to the bold width of the new entry's first text plus 100 pixels,
            // replacing the previous width.
            if (this.lstViewStatus.Columns.Count > 0)
            {
                Graphics g = this.CreateGraphics();
                float maxWidth = 0f;
                foreach (var el in lstViewStatus.Items)
                {
                    var font = new Font(listViewItem.Font, FontStyle.Bold);
                    maxWidth = Math.Max(maxWidth, g.MeasureString(columnTexts[0], font).Width);
                }

                g.Dispose();
                this.lstViewStatus.Columns[0].Width = (int)maxWidth + 100;

            }
        }

		/// <summary>
		/// True means a file-download window, so the browser is only hidden; otherwise playback
		/// ends and the browser is closed.
		/// </summary>
		private void player_NewWindowClosed(object sender, EventArgs<bool> e)
		{
            log.DebugFormat("Player NewWindowClosed handler called with isFileDownloadWindow = {0}.", e.Object);

            if (e.Object)
            {
                HideCurrentBrowser();
            }
            else
            {
                browser.EndPlayback();
                CloseCurrentBrowser();
            }
		}

        private void player_EndPlayback(object sender, EventArgs e)
        {
            browser.EndPlayback();
        }

        private void player_BeginPlayback(object sender, EventArgs e)
        {
            // Cache and cookies are cleared before each playback, so a run starts without state
            // left from earlier browsing.
            browser.ClearCache();
            browser.ClearCookies();
            browser.BeginPlayback();
        }

        private void player_StepCompleted(object sender, EventArgs<StepResult> e)
        {
            PerformStep();
        }

        /// <summary>
        /// Every text except a bare newline is prefixed with the stopwatch's elapsed milliseconds,
        /// so at 1500 ms "Run completed" becomes "[1500ms] Run completed". Invoke marshals both
        /// updates to the UI thread, and moving the caret to the end keeps the newest output in
        /// view.
        /// </summary>
        private void ConsoleWrite(string text)
        {
            if (text != "\n")
            {
                text = String.Format("[{0}ms] {1}", stopwatch.ElapsedMilliseconds, text);
            }

            this.consoleBox.Invoke(new Action(() => this.consoleBox.AppendText(text)));
            this.consoleBox.Invoke(new Action(() => this.consoleBox.SelectionStart = this.consoleBox.Text.Length));
        }

        /// <summary>
        /// Return runs the console's last line as a command, and Up and Down step through earlier
        /// commands by rewriting that last line.
        /// </summary>
        private void consoleBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;

                // The whole last line is lowercased, so the path given to source is lowercased
                // too; every entered line is stored in the history, including unknown ones.
                string lastLine = consoleBox.Text.Split('\n').Last().ToLowerInvariant();

                consoleCommands.Add(lastLine);

                // Entering a command ends any history browsing and resets the index to -1, meaning
                // not browsing.
                replayingCommands = false;
                commandIndex = -1;

                ConsoleWrite("\n");

                if (lastLine.StartsWith("source "))
                {
                    // Substring(7) drops the seven-character "source " prefix, so "source
                    // c:\page.html" writes the page source to "c:\page.html".
                    string path = lastLine.Substring(7);
                    try
                    {
                        File.WriteAllText(path, browser.DocumentSource);
                    }
                    catch (Exception ex)
                    {
                        // A path that can't be written is told in the console.
                        ConsoleWrite(ex.Message);
                    }
                    return;
                }
                
                ConsoleWrite("Unknown command!");
            }

            if (e.KeyCode == Keys.Up)
            {
                e.Handled = true;

                if (consoleCommands.Count == 0)
                {
                    return;
                }

                // An index of 0 means the oldest command is already shown, so Up does nothing
                // more.
                if (commandIndex == 0)
                {
                    return;
                }

				// While browsing, the last line holds the command recalled before; it is removed
				// and a fresh line started before the older command is written.
				if (replayingCommands)
				{
					//replace current command with previous one

					var lines = consoleBox.Text.Split('\n');

					consoleBox.Text = String.Join("\n", lines.Take(lines.Count() - 1).ToArray());

					ConsoleWrite("\n");
				}

				// Starting from Count makes the pre-decrement show the newest command first: with
				// three commands the index becomes 3, then 2, which is the third command.
				if (commandIndex == -1)
				{
					commandIndex = consoleCommands.Count;
				}

                ConsoleWrite(consoleCommands[--commandIndex]);

                replayingCommands = true;
            }

            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;

				// Down only works after Up has started browsing.
				if (!replayingCommands)
				{
					return;
				}

                // Down stops at the newest command: with three commands, index 2 is the last, so
                // nothing happens, while index 1 moves on to 2.
                if (commandIndex > consoleCommands.Count - 2)
                {
                    return;
                }

                //replace current command with next one

				var lines = consoleBox.Text.Split('\n');

				consoleBox.Text = String.Join("\n", lines.Take(lines.Count() - 1).ToArray());

                ConsoleWrite("\n");

                ConsoleWrite(consoleCommands[++commandIndex]);
            }
        }

        private void recordingSequenceView_StepRemoved(object sender, EventArgs<RecordingStep> e)
        {
            RefreshPlayControlsState();
        }

        private void recordingSequenceView_ActionRemoved(object sender, EventArgs<ActionBase> e)
        {
            RefreshPlayControlsState();
        }

        /// <summary>
        /// Each key is the number of seconds in one unit of the paired label.
        /// </summary>
        private Dictionary<int, string> GetTimeTypes()
        {
            return new Dictionary<int, string>{
                    {60, "minutes"},
                    {3600, "hours"},
                    {86400, "days"}
                };
        }

        #region cb & tb

        /// <summary>
        /// The button toggles playback: when idle it asks the polling engine to play, and while
        /// running it stops.
        /// </summary>
        private void playBtn_Click(object sender, EventArgs e)
        {
            if (player != null && recording != null)
            {
                if (!player.IsRunning)
                {
                    SetupControlsState(ButtonConfiguration.Playing);
                    this.pollingEngine.Play(false);
                }
                else
                {
                    SetupControlsState(ButtonConfiguration.Stopped);
                    Stop();
                }
            }
        }

        private void cbTimeType_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateInterval();
        }

        /// <summary>
        /// A valid entry sets the engine interval and is kept as the last good value and unit. An
        /// invalid one shows the message and restores them; that can raise the change handlers,
        /// which run this method again with the restored values.
        /// </summary>
        private void UpdateInterval()
        {
            double timeValue;
            string msg;
            var isCorrectTime = this.ValidateTime(out timeValue, out msg);

            if (isCorrectTime)
            {
                if (this.pollingEngine != null)
                {
                    // The interval is the value times the seconds per unit, cast to ulong, so 2
                    // hours gives 7200 and 1.5 minutes gives 90.
                    this.pollingEngine.Interval = (ulong)(timeValue * (int)this.cbTimeType.SelectedValue);
                }

                _currentTimeValue = timeValue;
                _currentTimeType = (int)this.cbTimeType.SelectedValue;
            }
            else
            {
                MessageBox.Show(msg, "Invalid time", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbTime.Text = this._currentTimeValue.ToString();
                this.cbTimeType.SelectedValue = this._currentTimeType;
            }
        }

        private bool ValidateTime(out double timeValue, out string message)
        {
            message = string.Empty;
            // The text is parsed with the current culture, so the decimal and group separators
            // follow the user's locale.
            if (Double.TryParse(this.tbTime.Text, System.Globalization.NumberStyles.Number,
                                System.Globalization.CultureInfo.CurrentCulture, out timeValue))
            {
                double currentTime = timeValue*(int)this.cbTimeType.SelectedValue;

                // FreeToolConstants.Interval is compared in seconds, and the message shows it
                // divided by 60 as minutes.
                if (currentTime < FreeToolConstants.Interval)
                {
                    message = string.Format("Polling interval should be greater or equal than {0} minutes.",
                                            FreeToolConstants.Interval/60);
                }

                if (currentTime > TimeSpan.MaxValue.TotalSeconds)
                {
                    message = "Polling interval is too high. Please, enter valid polling interval.";
                }

                // Either range check leaves a message, so an empty message means the value is
                // accepted; text that does not parse is rejected below.
                return string.IsNullOrEmpty(message);
            }

            message = "Please enter valid number.";
            return false;
        }

        private void tbTime_TextChanged(object sender, EventArgs e)
        {
            UpdateInterval();
        }

        #endregion

        private void chbLoop_CheckedChanged(object sender, EventArgs e)
        {
            StartLoop();
        }

        /// <summary>
        /// Nothing happens without a polling engine or with an empty recording. The checkbox sets
        /// the engine's polling flag and starts or stops the countdown timer, and the next-polling
        /// label is cleared only when the timer is stopped while the recording is stopped.
        /// </summary>
        private void StartLoop()
        {
            if (pollingEngine != null && recording != null && !recording.IsEmpty)
            {
                pollingEngine.IsPollingEnabled = chbLoop.Checked;
                if (chbLoop.Checked)
                {
                    if (countDownTimer != null && !countDownTimer.Enabled && recording != null)
                    {
                        countDownTimer.Start();
                    }
                }
                else
                {
                    if (countDownTimer != null && countDownTimer.Enabled)
                    {
                        countDownTimer.Stop();
                        if (recording.CurrentState == RecordingSequenceState.Stopped)
                        {
                            lblNextPolling.Text = string.Empty; 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The selected entry is shown in bold and all others in regular; column 0 is only ever
        /// widened here, never narrowed.
        /// </summary>
        private void lstViewStatus_SelectedIndexChanged(object sender, EventArgs e)
        {
            ListViewItem item = lstViewStatus.SelectedItems != null && lstViewStatus.SelectedItems.Count > 0 ? lstViewStatus.SelectedItems[0] : null;
            if (this.pollingEngine != null && item != null)
            {
                foreach (ListViewItem listItem in this.lstViewStatus.Items)
                {
                    if (listItem != item)
                    {
                        listItem.Font = new Font(listItem.Font, FontStyle.Regular);
                    }
                }

                item.Font = new Font(item.Font, FontStyle.Bold);

                if (lstViewStatus.Columns.Count > 0)
                {
                    Graphics g = this.CreateGraphics();
                    this.lstViewStatus.Columns[0].Width = Math.Max(this.lstViewStatus.Columns[0].Width,
                                                                   (int)g.MeasureString(item.Text, item.Font).Width + 100);
                    g.Dispose();

                }
               
                // The item's position in the list view is passed to the engine as the index of the
                // state to show in the steps view.
                this.recordingSequenceViewSteps.RecordingSequence = new RecordingSequence(this.pollingEngine.GetActiveState(this.lstViewStatus.Items.IndexOf(item)));
            }
        }

        private void mainTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.recording != null && recording.Recording != null)
            {
                // The title label and its tooltip are refreshed from the current recording's name
                // whenever the tab changes.
                this.lblRecordingTitle.Text = recording.Recording.Name;
                this.nameTooltip.SetToolTip(this.lblRecordingTitle, lblRecordingTitle.Text);
            }
        }

        private void marketingPanel_MouseClick(object sender, MouseEventArgs e)
        {
            // The panel's Tag holds the link; a missing or empty tag makes the click do nothing.
            var link = marketingPanel.Tag as string;
            if (!string.IsNullOrEmpty(link))
            {
                HtmlHelper.PerformLaunch(link);
            }
        }

		/// <summary>
		/// Only when called with disposing true is the components container released, before the
		/// base form's own cleanup.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
    }
}
