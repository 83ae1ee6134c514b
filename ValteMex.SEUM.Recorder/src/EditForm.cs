/*
 * A fixed-size modal dialog with one text box, read and written through EditValue. OK and Cancel
 * set the dialog result, and Enter and Esc trigger them.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Edits the text a recorded action types; a password field's text is masked.
    /// </summary>
    public class EditForm : Form
    {
        private IContainer components;
        private TextBox valueTextBox;
        private Button okButton;
        private Button cancelButton;

        public EditForm()
        {
            InitializeComponent();
        }

        public string EditValue
        {
            get { return valueTextBox.Text; }
            set { valueTextBox.Text = value; }
        }

        public bool IsPassword
        {
            // UseSystemPasswordChar shows the box's contents as the system mask character, while
            // EditValue still returns the real text.
            get { return valueTextBox.UseSystemPasswordChar; }
            set { valueTextBox.UseSystemPasswordChar = value; }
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
            valueTextBox = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            valueTextBox.Location = new Point(12, 12);
            valueTextBox.Size = new Size(278, 20);
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(134, 44);
            okButton.Size = new Size(75, 23);
            okButton.Text = "OK";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(215, 44);
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "Cancel";
            AcceptButton = okButton;
            CancelButton = cancelButton;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(302, 79);
            Controls.AddRange(new Control[] { valueTextBox, okButton, cancelButton });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EditForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Edit text";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
