using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Asks for the user name and password a page's HTTP authentication needs.
    /// </summary>
    public class AuthenticationDialog : Form
    {
        private IContainer components;
        private Label userNameLabel;
        private TextBox userNameTextBox;
        private Label passwordLabel;
        private TextBox passwordTextBox;
        private Button okButton;
        private Button cancelButton;

        public AuthenticationDialog()
        {
            InitializeComponent();
        }

        public string Username
        {
            get { return userNameTextBox.Text; }
        }

        public string Password
        {
            get { return passwordTextBox.Text; }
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
            userNameLabel = new Label();
            userNameTextBox = new TextBox();
            passwordLabel = new Label();
            passwordTextBox = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            userNameLabel.AutoSize = true;
            userNameLabel.Location = new Point(12, 15);
            userNameLabel.Text = "User name:";
            userNameTextBox.Location = new Point(90, 12);
            userNameTextBox.Size = new Size(200, 20);
            passwordLabel.AutoSize = true;
            passwordLabel.Location = new Point(12, 41);
            passwordLabel.Text = "Password:";
            passwordTextBox.Location = new Point(90, 38);
            passwordTextBox.Size = new Size(200, 20);
            passwordTextBox.UseSystemPasswordChar = true;
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(134, 70);
            okButton.Size = new Size(75, 23);
            okButton.Text = "OK";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(215, 70);
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "Cancel";
            AcceptButton = okButton;
            CancelButton = cancelButton;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(302, 105);
            Controls.AddRange(new Control[] { userNameLabel, userNameTextBox, passwordLabel, passwordTextBox, okButton, cancelButton });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AuthenticationDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Authentication required";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
