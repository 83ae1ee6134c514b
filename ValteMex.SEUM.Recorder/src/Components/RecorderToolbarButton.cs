/*
 * A picture box that acts as a toolbar button by swapping its background image between the
 * default, hover, pressed and disabled looks as the mouse, Enabled and Checked change. Checked
 * takes priority: every mouse handler and the enabled handler leave the image alone while the
 * button is checked. With CheckOnClick set, each click toggles Checked, and its event updates the
 * image through the handler wired in the constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder.Components
{
    public class RecorderToolbarButton : PictureBox
    {
        private bool _checked;

        [Description("Default BG image")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual Image DefaultBackgroundImage { get; set; }

        [Description("Hover BG image")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual Image HoverBackgroundImage { get; set; }

        [Description("Clicked BG image")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual Image ClickedBackgroundImage { get; set; }

        [Description("Disabled BG image")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual Image DisabledBackgroundImage { get; set; }

        [Description("Check on click")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual bool CheckOnClick { get; set; }

        [Description("Checked")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public bool Checked
        {
            get { return _checked; }
            // The event fires on every set, even when the value is unchanged, so setting Checked
            // always reapplies the checked or default image.
            set { _checked = value; OnCheckedChanged(); }
        }

        public RecorderToolbarButton()
        {
            BackColor = Color.Transparent;
            BorderStyle = BorderStyle.None;
            BackgroundImageLayout = ImageLayout.Center;
            Margin = new Padding(0);
            Text = string.Empty;

            MouseEnter += RecorderToolbarButton_MouseEnter;
            MouseLeave += RecorderToolbarButton_MouseLeave;
            MouseDown += RecorderToolbarButton_MouseDown;
            MouseUp += RecorderToolbarButton_MouseUp;
            CheckedChanged += RecorderToolbarButton_CheckedChanged;
        }

        /// <summary>
        /// A null image is ignored, so a state with no image assigned keeps whatever image is
        /// currently shown.
        /// </summary>
        private void SetBackgroundImage(Image backgroundImage)
        {
            if (backgroundImage != null)
                BackgroundImage = backgroundImage;
        }

        public event EventHandler<EventArgs> CheckedChanged;

        public virtual void OnCheckedChanged()
        {
            if (CheckedChanged != null)
                CheckedChanged.Invoke(this, new EventArgs());
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // While checked, the pressed image stays on whether the button is being enabled or
            // disabled.
            if (Checked)
            {
                return;
            }
            if (!Enabled)
                SetBackgroundImage(DisabledBackgroundImage);
            else
                SetBackgroundImage(DefaultBackgroundImage);
        }

        protected override void OnClick(EventArgs e)
        {
            // Checked is toggled before the base raises Click, so Click handlers already see the
            // new state.
            if (CheckOnClick)
                Checked = !Checked;
            base.OnClick(e);
        }

        private void RecorderToolbarButton_CheckedChanged(object sender, EventArgs e)
        {
            // A change to Checked while the button is disabled leaves the image as it is.
            if (!Enabled)
                return;
            if (Checked)
            {
                SetBackgroundImage(ClickedBackgroundImage);
                return;
            }
            SetBackgroundImage(DefaultBackgroundImage);
        }

        private void RecorderToolbarButton_MouseUp(object sender, MouseEventArgs e)
        {
            // After a press the pointer is still over the button, so the hover image replaces the
            // pressed one.
            if (Enabled && !Checked)
                SetBackgroundImage(HoverBackgroundImage);
        }

        /// <summary>
        /// Shows the pressed image only while an unchecked button is held down.
        /// </summary>
        private void RecorderToolbarButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (Enabled && !Checked)
                SetBackgroundImage(ClickedBackgroundImage);
        }

        private void RecorderToolbarButton_MouseLeave(object sender, EventArgs e)
        {
            if (Enabled && !Checked)
                SetBackgroundImage(DefaultBackgroundImage);
        }

        private void RecorderToolbarButton_MouseEnter(object sender, EventArgs e)
        {
            if (Enabled && !Checked)
                SetBackgroundImage(HoverBackgroundImage);
        }
    }
}
