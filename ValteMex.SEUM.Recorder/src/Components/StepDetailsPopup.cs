/*
 * A drop-down popup that hosts one control through a ToolStripControlHost, sizes itself to that
 * control and mirrors its region. The constructor pins the control's size, adds the host and
 * subscribes to the control's events. Region changes are re-cloned onto the popup, and disposing
 * the control also disposes the popup. Alt combinations other than Alt+F4 close it, and an
 * unhandled Tab cycles focus within the hosted control.
 */
namespace ValteMex.SEUM.Recorder.Components
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Security.Permissions;
    using System.Windows.Forms;

    public class StepDetailsPopup : ToolStripDropDown
    {
        public Control InnerControl { get; private set; }
        private ToolStripControlHost _toolStripHost;
        private IContainer components;

        public StepDetailsPopup(Control innerControl)
        {
            if (innerControl == null)
            {
                throw new ArgumentNullException("Inner Control");
            }

            this.InnerControl = innerControl;
            this.InitializeComponent();

            this.AutoSize = true;
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
            this._toolStripHost = new ToolStripControlHost(innerControl);
            // Padding and margins are zeroed on both popup and host so the popup's bounds match
            // the control exactly, with no border gap.
            this.Padding = this.Margin = this._toolStripHost.Padding = this._toolStripHost.Margin = Padding.Empty;

            // Minimum and maximum are pinned to the current size so AutoSize layout cannot stretch
            // or shrink the hosted control.
            this.InnerControl.MinimumSize = innerControl.Size;
            this.InnerControl.MaximumSize = innerControl.Size;
            this.Size = innerControl.Size;
            this.TabStop = innerControl.TabStop = true;

            this.InnerControl.Location = Point.Empty;
            this.Items.Add(this._toolStripHost);

            // Without its control the popup has nothing to show, so it drops the reference and
            // disposes itself.
            this.InnerControl.Disposed += innerControl_Disposed;
            this.InnerControl.RegionChanged += this.InnerControl_RegionChanged;
            this.UpdateRegion();
        }

        private void InnerControl_RegionChanged(object sender, EventArgs e)
        {
            UpdateRegion();
        }

        private void innerControl_Disposed(object sender, System.EventArgs e)
        {
            this.InnerControl = null;
            this.Dispose(true);
        }

        [UIPermission(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Alt+F4 returns false at once, bypassing base handling; any other Alt combination
            // closes the popup and still goes to the base handler.
            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                if ((keyData & Keys.KeyCode) == Keys.F4)
                {
                    return false;
                }

                this.Close();
            }

            bool keyHandled = base.ProcessDialogKey(keyData);

            if (!keyHandled)
            {
                if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift))
                {
                    // Shift+Tab yields false here, so focus moves backward and wraps past the
                    // first control.
                    bool bForward = (keyData & Keys.Shift) != Keys.Shift;

                    this.InnerControl.SelectNextControl(null, bForward, true, true, true);
                }
            }

            return keyHandled;
        }

        protected void UpdateRegion()
        {
            // The old region is disposed before replacement; a clone keeps the popup's region
            // independent of the control's, and a null control region leaves the popup
            // rectangular.
            if (Region != null)
            {
                Region.Dispose();
                Region = null;
            }

            if (this.InnerControl.Region != null)
            {
                Region = InnerControl.Region.Clone();
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            Size preferredSize = this.GetPreferredSize(Size.Empty);

            // The size is only assigned when it actually differs.
            if (this.AutoSize && preferredSize != this.Size)
            {
                this.Size = preferredSize;
            }
            this.SetDisplayedItems();
            this.OnLayoutCompleted(EventArgs.Empty);
            this.Invalidate();
        }

        protected override void OnOpening(CancelEventArgs e)
        {
            // A disposed or disposing control cannot be shown, so opening is cancelled.
            if (this.InnerControl.IsDisposed || this.InnerControl.Disposing)
            {
                e.Cancel = true;
                return;
            }
            UpdateRegion();
            base.OnOpening(e);
        }

        protected override void OnOpened(EventArgs e)
        {
            this.InnerControl.Focus();
            base.OnOpened(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
        }
    }
}
