using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ValteMex.SEUM.Recorder.Components
{
    /// <summary>
    /// TreeView whose label editing can be switched off as a whole or for some node levels, and
    /// whose edited labels are validated before they are accepted.
    /// </summary>
    public class TreeViewExt : TreeView
    {
        private bool allowEdit = true;

        public TreeViewExt()
        {
            LabelEdit = true;
            SkipNodeLevelsFromEdit = new List<int>();
        }

        /// <summary>
        /// Node levels whose labels can't be edited.
        /// </summary>
        public List<int> SkipNodeLevelsFromEdit { get; private set; }

        public bool AllowEdit
        {
            get { return allowEdit; }
            set
            {
                allowEdit = value;
                LabelEdit = value;
            }
        }

        /// <summary>
        /// Raised with the new label; setting Cancel rejects it.
        /// </summary>
        public event EventHandler<ValidateLabelEditEventArgs> ValidateLabelEdit;

        /// <summary>
        /// Starts editing the selected node's label.
        /// </summary>
        public void StartLabelEdit()
        {
            if (SelectedNode != null && CanEdit(SelectedNode))
            {
                SelectedNode.BeginEdit();
            }
        }

        public void BeginEdit()
        {
            StartLabelEdit();
        }

        private bool CanEdit(TreeNode node)
        {
            return allowEdit && !SkipNodeLevelsFromEdit.Contains(node.Level);
        }

        protected override void OnBeforeLabelEdit(NodeLabelEditEventArgs e)
        {
            if (!CanEdit(e.Node))
            {
                e.CancelEdit = true;
                return;
            }
            base.OnBeforeLabelEdit(e);
        }

        protected override void OnAfterLabelEdit(NodeLabelEditEventArgs e)
        {
            if (e.Label != null && ValidateLabelEdit != null)
            {
                var args = new ValidateLabelEditEventArgs(e.Label);
                ValidateLabelEdit(this, args);
                if (args.Cancel)
                {
                    e.CancelEdit = true;
                    return;
                }
            }
            base.OnAfterLabelEdit(e);
        }
    }
}
