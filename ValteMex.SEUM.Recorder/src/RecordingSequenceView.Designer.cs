namespace ValteMex.SEUM.Recorder
{
    partial class RecordingSequenceView
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing && popup != null)
            {
                popup.Dispose(); // the details popup isn't a child control
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._tsSequence = new System.Windows.Forms.ToolStrip();
            this._tsAddNewStepButton = new System.Windows.Forms.ToolStripButton();
            this._tsRemoveStepButton = new System.Windows.Forms.ToolStripButton();
            this.timeLineContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.editTimeLineNodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteTimeLineNodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._tree = new ValteMex.SEUM.Recorder.Components.TreeViewExt();
            this._tsSequence.SuspendLayout();
            this.timeLineContextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tsSequence
            // 
            this._tsSequence.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._tsAddNewStepButton,
            this._tsRemoveStepButton});
            this._tsSequence.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this._tsSequence.Location = new System.Drawing.Point(0, 0);
            this._tsSequence.Name = "_tsSequence";
            this._tsSequence.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._tsSequence.Size = new System.Drawing.Size(261, 23);
            this._tsSequence.TabIndex = 7;
            this._tsSequence.Text = "toolStrip1";
            this._tsSequence.Visible = false;
            // 
            // _tsAddNewStepButton
            // 
            this._tsAddNewStepButton.Image = global::ValteMex.SEUM.Recorder.Properties.Resources.add_16x16;
            this._tsAddNewStepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._tsAddNewStepButton.Name = "_tsAddNewStepButton";
            this._tsAddNewStepButton.Size = new System.Drawing.Size(95, 20);
            this._tsAddNewStepButton.Text = "Add New Step";
            this._tsAddNewStepButton.Visible = false;
            this._tsAddNewStepButton.Click += new System.EventHandler(this.AddNewStepButton_Click);
            // 
            // _tsRemoveStepButton
            // 
            this._tsRemoveStepButton.Image = global::ValteMex.SEUM.Recorder.Properties.Resources.delete_16x16;
            this._tsRemoveStepButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._tsRemoveStepButton.Name = "_tsRemoveStepButton";
            this._tsRemoveStepButton.Size = new System.Drawing.Size(91, 20);
            this._tsRemoveStepButton.Text = "Remove Step";
            this._tsRemoveStepButton.Click += new System.EventHandler(this.RemoveStepButton_Click);
            // 
            // timeLineContextMenuStrip
            // 
            this.timeLineContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editTimeLineNodeToolStripMenuItem,
            this.deleteTimeLineNodeToolStripMenuItem});
            this.timeLineContextMenuStrip.Name = "timeLineContextMenuStrip";
            this.timeLineContextMenuStrip.Size = new System.Drawing.Size(117, 48);
            // 
            // editTimeLineNodeToolStripMenuItem
            // 
            this.editTimeLineNodeToolStripMenuItem.Enabled = false;
            this.editTimeLineNodeToolStripMenuItem.Image = global::ValteMex.SEUM.Recorder.Properties.Resources.edit_16x16;
            this.editTimeLineNodeToolStripMenuItem.Name = "editTimeLineNodeToolStripMenuItem";
            this.editTimeLineNodeToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.editTimeLineNodeToolStripMenuItem.Text = "&Edit";
            this.editTimeLineNodeToolStripMenuItem.Click += new System.EventHandler(this.editTimeLineNodeToolStripMenuItem_Click);
            // 
            // deleteTimeLineNodeToolStripMenuItem
            // 
            this.deleteTimeLineNodeToolStripMenuItem.Enabled = false;
            this.deleteTimeLineNodeToolStripMenuItem.Image = global::ValteMex.SEUM.Recorder.Properties.Resources.icon_delete_16x16;
            this.deleteTimeLineNodeToolStripMenuItem.Name = "deleteTimeLineNodeToolStripMenuItem";
            this.deleteTimeLineNodeToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.deleteTimeLineNodeToolStripMenuItem.Text = "&Delete";
            this.deleteTimeLineNodeToolStripMenuItem.Click += new System.EventHandler(this.deleteTimeLineNodeToolStripMenuItem_Click);
            // 
            // _tree
            // 
            this._tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tree.Indent = 19;
            this._tree.Location = new System.Drawing.Point(0, 0);
            this._tree.Name = "_tree";
            this._tree.Size = new System.Drawing.Size(261, 610);
            this._tree.TabIndex = 8;
            this._tree.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this._tree_NodeMouseDoubleClick);
            this._tree.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.Tree_AfterCollapse);
            this._tree.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.Tree_AfterLabelEdit);
            this._tree.BeforeCollapse += new System.Windows.Forms.TreeViewCancelEventHandler(this.Tree_BeforeCollapse);
            this._tree.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Tree_MouseUp);
            this._tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.Tree_AfterSelect);
            this._tree.MouseMove += new System.Windows.Forms.MouseEventHandler(this._tree_MouseMove);
            this._tree.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.Tree_BeforeLabelEdit);
            this._tree.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.Tree_BeforeSelect);
            this._tree.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Tree_KeyDown);
            this._tree.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.Tree_AfterExpand);
            // 
            // RecordingSequenceView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._tree);
            this.Controls.Add(this._tsSequence);
            this.Name = "RecordingSequenceView";
            this.Size = new System.Drawing.Size(261, 610);
            this._tsSequence.ResumeLayout(false);
            this._tsSequence.PerformLayout();
            this.timeLineContextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private ValteMex.SEUM.Recorder.Components.TreeViewExt _tree;
        private System.Windows.Forms.ToolStrip _tsSequence;
        private System.Windows.Forms.ToolStripButton _tsAddNewStepButton;
        private System.Windows.Forms.ToolStripButton _tsRemoveStepButton;
        private System.Windows.Forms.ContextMenuStrip timeLineContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem editTimeLineNodeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteTimeLineNodeToolStripMenuItem;
    }
}
