using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Shows the progress of a file download or of the backup of a file for upload. Closing it
    /// before the operation has finished asks the cancel question first.
    /// </summary>
    public class ProgressDialog : Form
    {
        private IContainer components;
        private Label messageLabel;
        private ProgressBar progressBar;
        private Button cancelButton;
        private string cancelQuestion;
        private bool operationFinished;

        /// <summary>
        /// Invoked while the cancel question is shown.
        /// </summary>
        public Action PauseAction { get; set; }

        /// <summary>
        /// Invoked when the user does not confirm the cancel question.
        /// </summary>
        public Action ContinueAction { get; set; }

        /// <summary>
        /// Invoked when the user confirms the cancel question.
        /// </summary>
        public Action StopAction { get; set; }

        public ProgressDialog()
        {
            InitializeComponent();
        }

        public void SetTitle(string title)
        {
            Text = title;
        }

        public void SetMessage(string message)
        {
            messageLabel.Text = message;
        }

        public void SetCancelQuestion(string question)
        {
            cancelQuestion = question;
        }

        /// <summary>
        /// Progress in percent; may be called from a worker thread.
        /// </summary>
        public void SetProgress(int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => SetProgress(percent)));
                return;
            }
            progressBar.Value = Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// A finished operation closes without the cancel question.
        /// </summary>
        public void SetOperationFinished(bool finished)
        {
            operationFinished = finished;
        }

        private static void RunAction(Action action)
        {
            if (action != null)
            {
                action();
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (operationFinished)
            {
                return;
            }

            RunAction(PauseAction);
            if (UIUtilities.ShowQuestion(cancelQuestion) != DialogResult.Yes)
            {
                RunAction(ContinueAction);
                e.Cancel = true;
                return;
            }
            RunAction(StopAction);
        }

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
            components = new Container();
            messageLabel = new Label();
            progressBar = new ProgressBar();
            cancelButton = new Button();
            SuspendLayout();
            messageLabel.AutoEllipsis = true;
            messageLabel.Location = new Point(12, 9);
            messageLabel.Size = new Size(360, 30);
            progressBar.Location = new Point(12, 45);
            progressBar.Size = new Size(360, 20);
            progressBar.Maximum = 100;
            cancelButton.Location = new Point(297, 75);
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "Cancel";
            cancelButton.Click += cancelButton_Click;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(384, 108);
            Controls.Add(messageLabel);
            Controls.Add(progressBar);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ProgressDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
        }
    }
}
