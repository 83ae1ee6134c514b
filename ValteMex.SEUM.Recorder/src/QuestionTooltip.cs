using System.Windows.Forms;
using ValteMex.SEUM.Recorder.Properties;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// A small help icon placed next to a field.
    /// </summary>
    public class QuestionTooltip : PictureBox
    {
        public QuestionTooltip()
        {
            Image = Resources.icon_help_16x16;
            SizeMode = PictureBoxSizeMode.CenterImage;
        }
    }
}
