/*
 * Hosts a WinForms CheckBox as an item that can be placed on a ToolStrip or StatusStrip, including
 * from the designer. Checked and CheckChanged pass straight through to the hosted CheckBox, so
 * handlers are attached to its CheckedChanged event.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ValteMex.SEUM.Recorder.Components
{
    [ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.ToolStrip | ToolStripItemDesignerAvailability.StatusStrip)]
    public class ToolstripCheckBoxControl : ToolStripControlHost
    {
        public ToolstripCheckBoxControl() : base(new CheckBox())
        {}

        /// <summary>
        /// The cast always succeeds because the hosted Control is the CheckBox created in the
        /// constructor.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public CheckBox CheckBox => (CheckBox)Control;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Checked
        {
            get { return CheckBox.Checked; }
            set { CheckBox.Checked = value; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public event System.EventHandler CheckChanged
        {
            add { CheckBox.CheckedChanged += value; }
            remove { CheckBox.CheckedChanged -= value; }
        }
    }
}
