/*
 * A top-most window shown while a named recording plays back, letting the user stop playback after
 * confirming. Stopping pauses playback through the caller-supplied actions, asks a yes/no
 * question, and then either resumes or runs the stop action. Closing the window by any other route
 * goes through the same confirmation unless `_forceClose` is already set. The internal `Close`
 * sets that flag, so it closes without asking.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ValteMex.SEUM.Recorder.Configuration;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Dialog for informing that recording is playing.
    /// </summary>
    public class PlayingRecordingDialog : Form
    {
        /// <summary>
        /// The {0} placeholder is filled with the recording name to form the window title.
        /// </summary>
        private const string InformationTitle = "Playing '{0}'";
        private const string StopPlaybackQuestion = "Are you sure you want to stop playback of '{0}'?" +
                                                    "\r\n\r\n" +
                                                    "Default thresholds will not be included in the saved recording if the playback does not complete.";

        private IContainer components;
        private Button stopPlaybackButton;
        private Label informationLabel;

        /// <summary>
        /// Set once stopping is confirmed or the internal Close is called; OnFormClosing then lets
        /// the close proceed without prompting.
        /// </summary>
        private bool _forceClose;

        /// <summary>
        /// Recording name.
        /// </summary>
        public string RecordingName { get; private set; }

        /// <summary>
        /// Action executed when playback is stopped.
        /// </summary>
        public Action StopPlaybackAction { get; set; }

        /// <summary>
        /// Action executed when playback passes.
        /// </summary>
        public Action SuccessfulPlaybackAction { get; set; }

        /// <summary>
        /// An action invoked after playback is paused.
        /// </summary>
        public Action PausePlaybackAction { get; set; }

        /// <summary>
        /// An action invoked before playback is resumed.
        /// </summary>
        public Action ResumePlaybackAction { get; set; }


        /// <summary>
        /// Initialize instance of <see cref="PlayingRecordingDialog"/> class.
        /// </summary>
        /// <param name="recordingName"></param>
        public PlayingRecordingDialog(string recordingName)
        {
            InitializeComponent();
            RecordingName = recordingName;
            Text = string.Format(InformationTitle, RecordingName);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PlayingRecordingDialog));
            stopPlaybackButton = new Button();
            informationLabel = new Label();
            SuspendLayout();
            // 
            // stopPlaybackButton
            // 
            stopPlaybackButton.Location = new Point(270, 31);
            stopPlaybackButton.Name = "stopPlaybackButton";
            stopPlaybackButton.Size = new Size(101, 23);
            stopPlaybackButton.TabIndex = 0;
            stopPlaybackButton.Text = "Stop playback";
            stopPlaybackButton.UseVisualStyleBackColor = true;
            stopPlaybackButton.Click += new EventHandler(stopPlaybackButton_Click);
            // 
            // informationLabel
            // 
            informationLabel.AutoSize = true;
            informationLabel.Location = new Point(12, 9);
            informationLabel.Name = "informationLabel";
            informationLabel.Size = new Size(246, 13);
            informationLabel.TabIndex = 1;
            informationLabel.Text = "Please wait while we calculate thresholds...";
            // 
            // PlayingRecordingDialog
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(383, 63);
            Controls.Add(informationLabel);
            Controls.Add(stopPlaybackButton);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PlayingRecordingDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "PlayingRecordingDialog";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }


        /// <summary>
        /// Any of the action properties may be left null, in which case that step is skipped.
        /// </summary>
        private void RunAction(Action action)
        {
            if (action != null)
            {
                action();
            }
        }

        private bool StopPlayback()
        {
            // Playback is paused before the question, and any answer other than Yes resumes it.
            RunAction(PausePlaybackAction);
            if (UIUtilities.ShowMessage(MessageBoxConfiguration.GetDefaultAlertQuestion(StopPlaybackQuestion, RecordingName)) != DialogResult.Yes)
            {
                RunAction(ResumePlaybackAction);
                return false;
            }

            // The flag is set before the stop action runs, so a close triggered from inside that
            // action is not prompted again.
            _forceClose = true;
            RunAction(StopPlaybackAction);
            return true;
        }

        /// <summary>
        /// Close this dialog forcefully without any checks.
        /// </summary>
        internal new void Close()
        {
            // Because this hides Form.Close with `new`, a call through a Form-typed reference
            // reaches the base method and still prompts.
            _forceClose = true;
            base.Close();
        }


        private void stopPlaybackButton_Click(object sender, EventArgs e)
        {
            // The result is ignored, and this handler does not close the form itself.
            StopPlayback();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (_forceClose)
            {
                return;
            }

            // An unforced close, such as the title-bar button, asks first, and declining cancels
            // the close.
            if (!StopPlayback())
            {
                e.Cancel = true;
            }
        }
    }
}
