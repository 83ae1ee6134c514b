/*
 * A panel that paints its own solid border, in one color and width, on all four sides instead of
 * using the built-in border.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder.Components
{
    public class ExtendedPanel : Panel
    {
        [Description("Border Color")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual Color BorderColor { get; set; }

        [Description("Border Size")]
        [DefaultValue("")]
        [Category("SEUM Appearance")]
        [Localizable(true)]
        public virtual int BorderSize { get; set; }

        public ExtendedPanel()
        {
            // The native border is switched off so only the painted one shows. The defaults are
            // black and one pixel.
            BorderStyle = BorderStyle.None;
            BorderColor = Color.FromArgb(0, 0, 0);
            BorderSize = 1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawn after the base paint so the border lies over the background, inside the client
            // area.
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle,
                BorderColor, BorderSize, ButtonBorderStyle.Solid,
                BorderColor, BorderSize, ButtonBorderStyle.Solid,
                BorderColor, BorderSize, ButtonBorderStyle.Solid,
                BorderColor, BorderSize, ButtonBorderStyle.Solid);
        }
    }
}
