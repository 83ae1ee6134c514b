/*
 * A white user control showing the application name, a hint line and a link. Clicking the link
 * runs whatever OpenLinkAction the host has set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// The page shown over the browser area at start-up, until the first navigation.
    /// </summary>
    public class StartupPageView : UserControl
    {
        private Label titleLabel;
        private Label textLabel;
        private LinkLabel openLinkLabel;

        /// <summary>
        /// Invoked by the "open a recording" link.
        /// </summary>
        public Action OpenLinkAction { get; set; }

        public StartupPageView()
        {
            InitializeComponent();
        }

        private void openLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // A click with no action assigned does nothing, so the host may set OpenLinkAction at
            // any time after construction.
            if (OpenLinkAction != null)
            {
                OpenLinkAction();
            }
        }

        private void InitializeComponent()
        {
            titleLabel = new Label();
            textLabel = new Label();
            openLinkLabel = new LinkLabel();
            SuspendLayout();
            titleLabel.AutoSize = true;
            titleLabel.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
            titleLabel.Location = new Point(30, 30);
            titleLabel.Text = UIUtilities.ApplicationName;
            textLabel.AutoSize = true;
            textLabel.Location = new Point(32, 70);
            textLabel.Text = "Type the address of a web page above and click Record to record a transaction.";
            openLinkLabel.AutoSize = true;
            openLinkLabel.Location = new Point(32, 100);
            openLinkLabel.Text = "Open a saved recording";
            openLinkLabel.LinkClicked += openLinkLabel_LinkClicked;
            BackColor = Color.White;
            Controls.AddRange(new Control[] { titleLabel, textLabel, openLinkLabel });
            Name = "StartupPageView";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
