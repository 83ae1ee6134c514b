/*
 * Shows one recorded step as a small panel: a status icon and name, the typical, warning and
 * critical thresholds in seconds, and the step duration. It can also show a link taken from the
 * "threshold" action of WebBug's manifest. The two-argument constructor stores the status image
 * list and fills the labels. UpdateInfo refreshes them later. Both skip the update when the step
 * or the image list is null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Recorder
{
    public class RecordingStepDetails : UserControl
    {
        private const string _unknownThreshold = "unknown";
        private ImageList _statusImages;

        private IContainer components;
        private PictureBox imgStatus;
        private Label lblStatus;
        private LinkLabel lblDownload;
        private Label lblTypical;
        private Label lblTypicalValue;
        private Label lblWarning;
        private Label lblWarningValue;
        private Label lblCritical;
        private Label lblCriticalValue;
        private Label lblDuration;

        public RecordingStepDetails()
        {
            InitializeComponent();

            // When the screen is not at 96 DPI, the 16x16 status picture stretches its image
            // instead of centring it.
            Graphics g = CreateGraphics();
            if (g.DpiX != 96.0f)
            {
                imgStatus.BackgroundImageLayout = ImageLayout.Stretch;
            }
            g.Dispose();

            // The link stays visible only for a valid "threshold" action; every other path falls
            // through and hides it.
            if (WebBug.HasManifest && WebBug.ActionItems.ContainsKey("threshold"))
            {
                WebBug.WebAction downloadWebAction = WebBug.ActionItems["threshold"];
                if (downloadWebAction != null && downloadWebAction.IsValid)
                {
                    lblDownload.Text = downloadWebAction.Title;
                    // The link spans the whole text and carries the URL as link data, which
                    // lblDownload_LinkClicked later launches.
                    lblDownload.Links.Add(0, lblDownload.Text.Length, downloadWebAction.Url);
                    lblDownload.BorderStyle = BorderStyle.None;
                    // The panel grows by the link's height plus 5 pixels. Its width becomes the
                    // link width plus 30 on OS major version 6 or later, or plus 5 otherwise.
                    Height += lblDownload.Height + 5;
                    Width = lblDownload.Width + (Environment.OSVersion.Version.Major >= 6 ? 30 : 5);
                    // Returning here skips the line below that hides the link.
                    return;
                }
            }
            lblDownload.Visible = false;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the DPI and link layout are applied before
        /// any step data is shown.
        /// </summary>
        public RecordingStepDetails(RecordingStep step, ImageList statusImages)
            : this()
        {
            _statusImages = statusImages;
            if (step != null && _statusImages != null)
            {
                UpdateUI(step);
            }
        }

        private void UpdateUI(RecordingStep step)
        {
            try
            {
                imgStatus.BackgroundImage = _statusImages.Images[ImageHelper.GetStatusImageIndex(step.PollingStatus)];
                // The status enum name is shown with underscores replaced by spaces.
                lblStatus.Text = Enum.GetName(typeof(Common.Helpers.PollingStatus), step.PollingStatus).Replace("_", " ");
                // Example: a warning threshold of 5.25 seconds halves to 2.625, which rounds away
                // from zero to "2.63 sec".
                lblTypicalValue.Text = step.PollingStatus == PollingStatus.Undefined ? _unknownThreshold : string.Format("{0} sec", Math.Round(step.WarningThreshold.TotalSeconds / 2, 2, MidpointRounding.AwayFromZero)); // let's use 50% of warning threshold value as typical
                lblWarningValue.Text = step.PollingStatus == PollingStatus.Undefined ? _unknownThreshold : string.Format("{0} sec", Math.Round(step.WarningThreshold.TotalSeconds, 2, MidpointRounding.AwayFromZero));
                lblCriticalValue.Text = step.PollingStatus == PollingStatus.Undefined ? _unknownThreshold : string.Format("{0} sec", Math.Round(step.CriticalThreshold.TotalSeconds, 2, MidpointRounding.AwayFromZero));
                // Undefined steps show "unknown" for every threshold and leave the duration
                // blank.
                lblDuration.Text = step.PollingStatus == PollingStatus.Undefined ? string.Empty : string.Format("{0} sec", Math.Round(step.StepDuration.TotalSeconds, 2, MidpointRounding.AwayFromZero));
            }
            catch (Exception ex)
            {
                // Any failure, such as an image index outside the list, is only logged. Labels set
                // before it keep their new text.
                LogHelper.Instance.Warn("Can't update control", ex);
            }
        }

        /// <summary>
        /// Public refresh path. A null step or a missing image list leaves the labels unchanged.
        /// </summary>
        public void UpdateInfo(RecordingStep step)
        {
            if (step != null && _statusImages != null)
            {
                UpdateUI(step);
            }
        }

        private void lblDownload_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            HtmlHelper.PerformLaunch(e.Link.LinkData.ToString());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer size is 256x84, while lblDownload sits at y 83. This is why the constructor
        /// enlarges the panel when the link is kept.
        /// </summary>
        private void InitializeComponent()
        {
            imgStatus = new PictureBox();
            lblStatus = new Label();
            lblDownload = new LinkLabel();
            lblTypical = new Label();
            lblTypicalValue = new Label();
            lblWarning = new Label();
            lblWarningValue = new Label();
            lblCritical = new Label();
            lblCriticalValue = new Label();
            lblDuration = new Label();
            ((ISupportInitialize)imgStatus).BeginInit();
            SuspendLayout();
            // 
            // imgStatus
            // 
            imgStatus.BackgroundImageLayout = ImageLayout.Center;
            imgStatus.Location = new Point(3, 3);
            imgStatus.Name = "imgStatus";
            imgStatus.Size = new Size(16, 16);
            imgStatus.TabIndex = 0;
            imgStatus.TabStop = false;
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblStatus.Location = new Point(27, 5);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(43, 13);
            lblStatus.TabIndex = 1;
            lblStatus.Text = "Status";
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblDownload
            // 
            lblDownload.AutoSize = true;
            lblDownload.Location = new Point(3, 83);
            lblDownload.Name = "lblDownload";
            lblDownload.Size = new Size(243, 13);
            lblDownload.TabIndex = 2;
            lblDownload.TabStop = true;
            lblDownload.Text = "Try the SEUM evaluation to modify the thresholds.";
            lblDownload.LinkClicked += new LinkLabelLinkClickedEventHandler(lblDownload_LinkClicked);
            // 
            // lblTypical
            // 
            lblTypical.AutoSize = true;
            lblTypical.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblTypical.Location = new Point(3, 29);
            lblTypical.Name = "lblTypical";
            lblTypical.Size = new Size(83, 13);
            lblTypical.TabIndex = 3;
            lblTypical.Text = "Typical value";
            lblTypical.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblTypicalValue
            // 
            lblTypicalValue.AutoSize = true;
            lblTypicalValue.Location = new Point(91, 29);
            lblTypicalValue.Name = "lblTypicalValue";
            lblTypicalValue.Size = new Size(37, 13);
            lblTypicalValue.TabIndex = 4;
            lblTypicalValue.Text = "typical";
            lblTypicalValue.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblWarning
            // 
            lblWarning.AutoSize = true;
            lblWarning.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblWarning.Location = new Point(3, 48);
            lblWarning.Name = "lblWarning";
            lblWarning.Size = new Size(54, 13);
            lblWarning.TabIndex = 5;
            lblWarning.Text = "Warning";
            lblWarning.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblWarningValue
            // 
            lblWarningValue.AutoSize = true;
            lblWarningValue.Location = new Point(91, 48);
            lblWarningValue.Name = "lblWarningValue";
            lblWarningValue.Size = new Size(44, 13);
            lblWarningValue.TabIndex = 6;
            lblWarningValue.Text = "warning";
            lblWarningValue.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblCritical
            // 
            lblCritical.AutoSize = true;
            lblCritical.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblCritical.Location = new Point(3, 64);
            lblCritical.Name = "lblCritical";
            lblCritical.Size = new Size(46, 13);
            lblCritical.TabIndex = 7;
            lblCritical.Text = "Critical";
            lblCritical.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblCriticalValue
            // 
            lblCriticalValue.AutoSize = true;
            lblCriticalValue.Location = new Point(91, 64);
            lblCriticalValue.Name = "lblCriticalValue";
            lblCriticalValue.Size = new Size(37, 13);
            lblCriticalValue.TabIndex = 8;
            lblCriticalValue.Text = "critical";
            lblCriticalValue.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblDuration
            // 
            lblDuration.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblDuration.Location = new Point(164, 5);
            lblDuration.Name = "lblDuration";
            lblDuration.Size = new Size(84, 13);
            lblDuration.TabIndex = 9;
            lblDuration.Text = "time";
            lblDuration.TextAlign = ContentAlignment.MiddleRight;
            // 
            // RecordingStepDetails
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Info;
            Controls.Add(lblDuration);
            Controls.Add(lblCriticalValue);
            Controls.Add(lblCritical);
            Controls.Add(lblWarningValue);
            Controls.Add(lblWarning);
            Controls.Add(lblTypicalValue);
            Controls.Add(lblTypical);
            Controls.Add(lblDownload);
            Controls.Add(lblStatus);
            Controls.Add(imgStatus);
            Margin = new Padding(0);
            Name = "RecordingStepDetails";
            Size = new Size(256, 84);
            ((ISupportInitialize)imgStatus).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
