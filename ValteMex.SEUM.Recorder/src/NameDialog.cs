/*
 * A fixed-size modal dialog that asks for one line of text. OK or Enter returns DialogResult.OK,
 * Cancel or Esc returns Cancel, and the caller then reads RecordName.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Asks a name for a recording that has just been recorded.
    /// </summary>
    public class NameDialog : Form
    {
        private IContainer components;
        private Label nameLabel;
        private TextBox nameTextBox;
        private Button okButton;
        private Button cancelButton;

        public NameDialog()
        {
            InitializeComponent();
        }

        public string RecordName
        {
            // Leading and trailing spaces are trimmed, so a name made only of spaces reads as
            // empty.
            get { return nameTextBox.Text.Trim(); }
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
            nameLabel = new Label();
            nameTextBox = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            nameLabel.AutoSize = true;
            nameLabel.Location = new Point(12, 9);
            nameLabel.Text = "Name of the recording:";
            nameTextBox.Location = new Point(12, 28);
            nameTextBox.Size = new Size(278, 20);
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(134, 60);
            okButton.Size = new Size(75, 23);
            okButton.Text = "OK";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(215, 60);
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "Cancel";
            AcceptButton = okButton;
            CancelButton = cancelButton;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(302, 95);
            Controls.AddRange(new Control[] { nameLabel, nameTextBox, okButton, cancelButton });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NameDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Name the recording";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
