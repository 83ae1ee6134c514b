/*
 * Modal dialog that collects a password and, optionally, a confirmation. OK closes it only when
 * the trimmed password is non-empty and, if confirmation is shown, both boxes match; otherwise an
 * error appears and the dialog stays open. Hiding confirmation moves the buttons up, using
 * positions captured after InitializeComponent.
 */
using System;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// A simple dialog for setting a password
    /// </summary>
    public partial class PasswordDialog : Form
    {
        private Boolean containsConfirmField;
        private String helpUrl;
        private readonly int buttonsTopOriginal;
        private readonly int dialogHeightOriginal;

        public PasswordDialog()
        {
            containsConfirmField = true;
            InitializeComponent();
            // Clears both boxes each time the dialog is shown, so a reused instance does not start
            // with an earlier entry.
            Shown += (s, e) =>
                     {
                         passwordBox.Clear();
                         confirmBox.Clear(); 
                     };
            buttonsTopOriginal = okButton.Top;
            dialogHeightOriginal = Height;
        }

        /// <summary>
        /// Gets or sets whether of not the confirmation field should be contained in the dialog
        /// </summary>
        public Boolean ContainsConfirmField
        {
            get { return containsConfirmField; }
            set
            {
                // Acting only on a change keeps repeated false assignments from shrinking the form
                // more than once.
                if (containsConfirmField != value)
                {
                    containsConfirmField = value;
                    if (containsConfirmField)
                    {
                        confirmLabel.Visible = true;
                        confirmBox.Visible = true;
                        okButton.Top = buttonsTopOriginal;
                        cancelButton.Top = buttonsTopOriginal;
                        Height = dialogHeightOriginal;
                    }
                    else
                    {
                        confirmLabel.Visible = false;
                        confirmBox.Visible = false;
                        okButton.Top = confirmBox.Top;
                        cancelButton.Top = confirmBox.Top;
                        // With the designer layout at default scaling, the buttons move from 113
                        // to 87 and the form loses 26 pixels. Setting true restores the captured
                        // height instead of adding the difference back.
                        Height -= (buttonsTopOriginal - confirmBox.Top);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the descriptive text at the top of the dialog
        /// </summary>
        public String DescriptionText
        {
            get { return descriptionLabel.Text; }
            set { descriptionLabel.Text = value; }
        }

        /// <summary>
        /// Gets the entered password
        /// </summary>
        public String Password
        {
            get { return passwordBox.Text.Trim(); }
        }

        public String HelpUrl
        {
            get { return helpUrl; }
            set
            {
                helpUrl = value;
                helpLink.Visible = !string.IsNullOrEmpty(helpUrl);
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Only the emptiness check trims; the match check compares raw text, so "abc " and
            // "abc" do not match, while Password returns the trimmed value.
            if (passwordBox.Text.Trim().Length == 0)
            {
                UIUtilities.ShowError("Password can't be empty.");
            }
            else if (ContainsConfirmField && passwordBox.Text != confirmBox.Text)
            {
                UIUtilities.ShowError("Passwords don't match.");
            }
            else
            {
                DialogResult = DialogResult.OK;
            }
        }

        private void helpLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The link opens a fixed help topic, and HelpUrl only decides whether the link is
                // visible. Launch failures are logged at debug level and swallowed.
                HtmlHelper.LaunchHelp("saveDesc");
            }
            catch (Exception exc) 
            { 
                LogHelper.Instance.Debug("Can't start help", exc);
            }
        }
    }
}
