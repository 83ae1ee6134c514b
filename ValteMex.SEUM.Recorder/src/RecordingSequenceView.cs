/*
 * Shows a recording sequence as a three-level tree, with the recording at level 0, its steps at
 * level 1 and their actions at level 2, and lets the user rename, edit and delete entries. Change
 * events from the assigned RecordingSequence start a 100 ms timer, and the tree is rebuilt on its
 * tick, so a burst of changes within the interval leads to one rebuild. Player events highlight
 * the action being run and write durations into step and recording labels. When ShowThresholds is
 * set, step icons follow the polling status, listing stops after the first failed step, keyboard
 * and menu editing are switched off, and a left click on a step opens a details popup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ValteMex.SEUM.Recorder.Properties;
using ValteMex.SEUM.Recorder.Components;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Player;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Helpers;


namespace ValteMex.SEUM.Recorder
{
    public partial class RecordingSequenceView : UserControl
    {
        // Delegate for synchronization purpose.
        private delegate void SelectTreeViewNodeDelegate(string key);

        /// <summary>
        /// Passed to RecordingStepDetails only when the popup is first created, so it must be set
        /// before the first left click on a step in threshold mode; later changes don't reach an
        /// existing popup.
        /// </summary>
        public ImageList StatusImageList { get; set; }

        #region Private fields.

        private RecordingSequence recording;
        /// <summary>
        /// Started by each sequence change and stopped on its own tick, so several changes arriving
        /// within the interval are handled by a single LoadTree.
        /// </summary>
        private Timer refreshTreeTimer = new Timer { Interval = 100 };
        /// <summary>
        /// Keys used by the nodes; "arrow_down" and "arrow_right" hold the same image.
        /// </summary>
        private ImageList imageList;
        private IPlayer player;
        /// <summary>
        /// Read when the tree is built and by the event handlers; setting it does not rebuild the
        /// tree.
        /// </summary>
        private bool show_thresholds;
        /// <summary>
        /// Created on the first left click on a step in threshold mode, then reused for later steps
        /// with its details refreshed.
        /// </summary>
        private ValteMex.SEUM.Recorder.Components.StepDetailsPopup popup = null;
        /// <summary>
        /// The details control shown inside the popup; it is updated in place rather than replaced.
        /// </summary>
        private RecordingStepDetails recordStepDetails;

        #endregion

        #region Properties.
        /// <summary>
        /// Set this before assigning RecordingSequence, because LoadTree reads it to choose labels
        /// and icons and to decide where listing stops.
        /// </summary>
        public bool ShowThresholds { 
            get
            {
                return show_thresholds;
            }
            set
            {
                show_thresholds = value;
            }
        }
        /// <summary>
        /// Assigning the same sequence again first removes and then re-adds its handlers, so they
        /// are not attached twice.
        /// </summary>
        public RecordingSequence RecordingSequence
        {
            get { return recording; }
            set
            {
                // The sequence shown before is no longer followed.
                if (recording != null)
                {
                    recording.SequenceChanged -= Sequence_OnSequenceChanged;
                    recording.UndoRedoChanged -= Sequence_OnSequenceChanged;
                }
                if (value != null)
                {
                    recording = value;
                    // Handlers are added each time a non-null sequence is assigned, after those of
                    // the sequence before were removed.
                    recording.SequenceChanged += Sequence_OnSequenceChanged;
                    // Undo and redo go through the same delayed refresh as other changes.
                    recording.UndoRedoChanged += Sequence_OnSequenceChanged;
                    // The first build happens at once here rather than through the timer.
                    LoadTree();
                }
                else
                {
                    recording = value;
                    // A refresh still pending has no sequence to load.
                    refreshTreeTimer.Stop();
                    _tree.Nodes.Clear();
                }
            }
        }

        /// <summary>
        /// Handlers move from the old player to the new one, so only the current player updates the
        /// tree; null detaches without attaching.
        /// </summary>
        public IPlayer Player
        {
            get
            {
                return player;
            }
            set
            {
                if (player != null)
                {
                    player.ActionExecutionStarting -= player_ActionExecutionStarting;
                    player.StepCompleted -= player_StepCompleted;
                    player.RunCompleted -= player_RunCompleted;
                }

                player = value;

                if (player != null)
                {
                    player.ActionExecutionStarting += player_ActionExecutionStarting;
                    player.StepCompleted += player_StepCompleted;
                    player.RunCompleted += player_RunCompleted;
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised only after the user has confirmed and the sequence has been asked to remove the
        /// step.
        /// </summary>
        public event EventHandler<EventArgs<RecordingStep>> StepRemoved;
        /// <summary>
        /// Raised only after the user has confirmed and the sequence has been asked to remove the
        /// action.
        /// </summary>
        public event EventHandler<EventArgs<ActionBase>> ActionRemoved;

        #endregion

        #region Constructors.

        public RecordingSequenceView()
        {
            InitializeComponent();

            imageList = new ImageList();
            imageList.Images.Add("sequence_normal", Resources.icon_recording_16x16);
            imageList.Images.Add("arrow_down", Resources.icon_recording_step_16x16);
            imageList.Images.Add("arrow_right", Resources.icon_recording_step_16x16);
            imageList.Images.Add("bulleted_list", Resources.bulleted_list);
            imageList.Images.Add("step_critical", Resources.transaction_step_fail);
            imageList.Images.Add("step_warning", Resources.transaction_step_warn);
            imageList.Images.Add("step_OK", Resources.transaction_step_up);
            imageList.Images.Add("step_unknown", Resources.transaction_step_undefined);


            refreshTreeTimer.Tick += Timer_Tick;

            // Level 2, the action level, is added to the tree's SkipNodeLevelsFromEdit list;
            // actions are changed through the dialogs in EditTextWriteAction and
            // EditActionVerifyContent.
            _tree.SkipNodeLevelsFromEdit.Add(2);
            _tree.ValidateLabelEdit += Tree_ValidateLabelEdit;
            _tree.ImageList = imageList;
            // Without plus/minus glyphs, nodes are toggled with Space; collapsing the recording
            // node is cancelled in Tree_BeforeCollapse.
            _tree.ShowPlusMinus = false;
        }
        #endregion

        #region Tree events.
        /// <summary>
        /// The action's node is found by its Guid key, selected and painted yellow through
        /// SelectTreeNode.
        /// </summary>
        void player_ActionExecutionStarting(object sender, EventArgs<ActionBase> e)
        {
            SelectTreeNode(e.Object.Guid.ToString());
        }

        /// <summary>
        /// Needs exactly one node keyed by the step's Guid; with none, such as a step left out
        /// after a failure in threshold mode, the label stays as it is. Example: outside threshold
        /// mode, the second step taking 1.5 s becomes "2) 1.5 sec :  Login".
        /// </summary>
        void player_StepCompleted(object sender, EventArgs<StepResult> e)
        {
            TreeNode[] stepNode = _tree.Nodes.Find(e.Object.Step.Guid.ToString(), true);

            if (stepNode.Length != 1)
            {
                return;
            }
            string text = FormatStepName(stepNode[0], e.Object.Step, FormatDuration(e.Object.Duration) + " : ", this.ShowThresholds);
            stepNode[0].Text = text;
        }

        /// <summary>
        /// Only a finished run writes its total time before the recording name, for example "12.34
        /// sec : Login"; an unfinished run leaves the label unchanged.
        /// </summary>
        void player_RunCompleted(object sender, EventArgs<RunResult> e)
        {
            if (!e.Object.Finished)
            {
                return;
            }

            TreeNode[] recordingNode = _tree.Nodes.Find(e.Object.Recording.Guid.ToString(), true);

            if (recordingNode.Length != 1)
            {
                return;
            }
            string text = string.Format("{0} : {1}", FormatDuration(e.Object.Duration), e.Object.Recording.Name);
            recordingNode[0].Text = text;
        }

        /// <summary>
        /// Only step nodes change icon: in threshold mode the icon follows the step's polling
        /// status, otherwise an expanded step shows "arrow_down".
        /// </summary>
        private void Tree_AfterExpand(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Level == 1)
            {
                if (this.ShowThresholds)
                {
                    var step = e.Node.Tag as RecordingStep;
                    if (step != null)
                    {
                        e.Node.ImageKey = ImageHelper.GetStepImageKey(step.PollingStatus);
                        e.Node.SelectedImageKey = e.Node.ImageKey;
                    }
                }
                else
                {
                    e.Node.ImageKey = "arrow_down";
                    e.Node.SelectedImageKey = "arrow_down";
                }
            }
        }

        /// <summary>
        /// The recording node can't be collapsed, so its steps stay listed.
        /// </summary>
        private void Tree_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Level == 0)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Mirrors Tree_AfterExpand, using "arrow_right" for a collapsed step outside threshold
        /// mode.
        /// </summary>
        private void Tree_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Level == 1)
            {
                if (this.ShowThresholds)
                {
                    var step = e.Node.Tag as RecordingStep;
                    if (step != null)
                    {
                        e.Node.ImageKey = ImageHelper.GetStepImageKey(step.PollingStatus);
                        e.Node.SelectedImageKey = e.Node.ImageKey;
                    }
                }
                else
                {
                    e.Node.ImageKey = "arrow_right";
                    e.Node.SelectedImageKey = "arrow_right";
                }
            };
        }


        /// <summary>
        /// Clears the yellow highlight from the node being left, so after SelectTreeNode only the
        /// newest node stays marked.
        /// </summary>
        private void Tree_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            if (_tree.SelectedNode != null)
            {
                _tree.SelectedNode.BackColor = Color.Empty;
            }
        }

        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
        }
        /// <summary>
        /// Works on the selected node rather than e.Node. An empty label, or a null one from a
        /// cancelled edit, is ignored, and so are action nodes.
        /// </summary>
        private void Tree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            TreeNode selectedNode = _tree.SelectedNode;

            if (_tree.SelectedNode.Level > 1 || string.IsNullOrEmpty(e.Label))
            {
                return;
            }

            switch (selectedNode.Level)
            {
                case 0:
                    // The label is then reset from recording.Name, so the node shows the name the
                    // sequence actually kept.
                    recording.Rename(e.Label);
                    selectedNode.Text = recording.Name;
                    recording.Recording.MarkDirty(true);
                    break;
                case 1:
                    RecordingStep step = selectedNode.Tag as RecordingStep;
                    step.Rename(e.Label);
                    // The step number is put back. Example: renaming the third step to "Search"
                    // gives "3)  Search" outside threshold mode.
                    selectedNode.Text = FormatStepName(selectedNode, step, string.Empty, this.ShowThresholds);
                    recording.Recording.MarkDirty(true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Removes the display decoration so that the user edits only the name: a leading number
        /// prefix such as "2) " and then a short duration such as "1.5 sec : ".
        /// </summary>
        private void Tree_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            TreeNode selectedNode = _tree.SelectedNode;

            if (_tree.SelectedNode.Level > 1)
            {
                return;
            }

            selectedNode.Text = Regex.Replace(selectedNode.Text, @"^(\d+\) )?(\d\.?\d{0,2} sec : )?", string.Empty);
        }

        /// <summary>
        /// Return and F2 start a label edit only on the recording or step nodes outside threshold
        /// mode; Space toggles those nodes; Delete goes through DeleteSelectedNode, which checks
        /// the node type and the play state again.
        /// </summary>
        private void Tree_KeyDown(object sender, KeyEventArgs e)
        {
            if (_tree.SelectedNode != null)
            {
                switch (e.KeyCode)
                {
                    case Keys.Return:
                    case Keys.F2:
                        {
                            if (_tree.SelectedNode.Level <= 1 && !this.ShowThresholds)
                            {
                                _tree.BeginEdit();
                            }
                            break;
                        }
                    case Keys.Space:
                        {
                            if (_tree.SelectedNode.Level <= 1)
                            {
                                _tree.SelectedNode.Toggle();
                            }
                            break;
                        }
                    case Keys.Delete:
                        {
                            if (!this.ShowThresholds)
                            {
                                this.DeleteSelectedNode();
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// A label that is blank after trimming is refused with an error message, and the edit is
        /// cancelled.
        /// </summary>
        private void Tree_ValidateLabelEdit(object sender, ValidateLabelEditEventArgs e)
        {
            if (e.Label.Trim() == string.Empty)
            {
                UIUtilities.ShowError("The tree node label cannot be empty");
                e.Cancel = true;
            }
        }
        #endregion

        private void AddNewStepButton_Click(object sender, EventArgs e)
        {
            if (_tree.SelectedNode != null)
            {
                switch (_tree.SelectedNode.Level)
                {
                    case 0:
                        break;
                    case 1:
                        {
                            break;
                        }
                    default:
                        return;
                }
            }
        }


        private void RemoveStepButton_Click(object sender, EventArgs e)
        {
            if (_tree.SelectedNode == null)
            {
                return;
            }

            switch (_tree.SelectedNode.Level)
            {
                case 0:
                    break;
                case 1:
                    _tree.BeginUpdate();
                    _tree.SelectedNode.Parent.Nodes.RemoveAt(_tree.SelectedNode.Index);
                    _tree.EndUpdate();
                    break;
                default:
                    return;
            }
        }


        /// <summary>
        /// Both the SequenceChanged and the UndoRedoChanged events arrive here; the rebuild is left
        /// to the timer instead of running at once.
        /// </summary>
        private void Sequence_OnSequenceChanged(object sender, EventArgs e)
        {
            refreshTreeTimer.Start();
        }


        /// <summary>
        /// The timer is stopped before the rebuild so that it fires once for each batch of changes.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            refreshTreeTimer.Stop();
            LoadTree();
        }

        #region Nodes & Actions

        /// <summary>
        /// Selects the node under the pointer for any mouse button, so that the menu and the popup
        /// act on the clicked node; a click on empty space clears the selection and stops here.
        /// </summary>
        private void Tree_MouseUp(object sender, MouseEventArgs e)
        {
            _tree.SelectedNode = _tree.GetNodeAt(e.X, e.Y);

            if (_tree.SelectedNode == null)
            {
                return;
            }
            // The context menu is shown only while the sequence isn't playing and only outside
            // threshold mode.
            if (e.Button == MouseButtons.Right && this.RecordingSequence.CurrentState != RecordingSequenceState.Playing && !this.ShowThresholds)
            {
                timeLineContextMenuStrip.Show(_tree, e.Location);
                SetTimeLineContextMenuPermissions(_tree.SelectedNode);
            }
            if (e.Button == MouseButtons.Left && this.ShowThresholds && _tree.SelectedNode.Tag is RecordingStep)
            {
                if (popup == null)
                {
                    this.InitializePopup(_tree.SelectedNode.Tag);
                }
                else
                {
                    this.UpdatePopup(_tree.SelectedNode.Tag);
                }
                // Resets the hand cursor set by _tree_MouseMove before the popup opens.
                _tree.Cursor = Cursors.Default;
                popup.Show(_tree, e.Location);
            }

        }

        /// <summary>
        /// Refreshes the existing details control with the clicked step; a tag that isn't a
        /// RecordingStep is ignored.
        /// </summary>
        private void UpdatePopup(object recordStep)
        {
            RecordingStep step = recordStep as RecordingStep;
            if (step != null && recordStepDetails != null)
            {
                recordStepDetails.UpdateInfo(step);
            }
        }

        /// <summary>
        /// Builds the details control and the popup together; this is the only place
        /// StatusImageList is read.
        /// </summary>
        private void InitializePopup(object recordStep)
        {
            RecordingStep step = recordStep as RecordingStep;
            if (step != null)
            {
                recordStepDetails = new RecordingStepDetails(step, this.StatusImageList);
                popup = new StepDetailsPopup(recordStepDetails);
            }
        }

        /// <summary>
        /// Relies on MouseUp having selected the clicked node. Only text-write and verify-content
        /// action nodes open a dialog; a double click on a step or on the recording does nothing
        /// here.
        /// </summary>
        private void _tree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode selectedNode = _tree.SelectedNode;

            if (selectedNode != null)
            {
                if (selectedNode.Level > 1)
                {
                    if (_tree.SelectedNode.Tag is ActionTextWrite)
                    {
                        EditTextWriteAction((ActionTextWrite)_tree.SelectedNode.Tag, _tree.SelectedNode);
                    }

                    if (_tree.SelectedNode.Tag is ActionVerifyContent)
                    {
                        EditActionVerifyContent((ActionVerifyContent)_tree.SelectedNode.Tag, _tree.SelectedNode);
                    }
                }
            }
        }

        /// <summary>
        /// The recording and step nodes go into label editing; text-write and verify-content action
        /// nodes open their dialogs instead.
        /// </summary>
        private void editTimeLineNodeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_tree.SelectedNode == null)
            {
                return;
            }
            if (_tree.SelectedNode.Tag is RecordingStep
                || _tree.SelectedNode.Tag is Recording)
            {
                _tree.StartLabelEdit();
            }

            if (_tree.SelectedNode.Tag is ActionTextWrite)
            {
                EditTextWriteAction((ActionTextWrite)_tree.SelectedNode.Tag, _tree.SelectedNode);
            }

            if (_tree.SelectedNode.Tag is ActionVerifyContent)
            {
                EditActionVerifyContent((ActionVerifyContent)_tree.SelectedNode.Tag, _tree.SelectedNode);
            }
        }

        private void deleteTimeLineNodeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.DeleteSelectedNode();
        }

        /// <summary>
        /// Rebuilds the whole tree from the sequence, keying every node by its Guid so that
        /// Nodes.Find can locate it later. Durations written during playback, collapsed states and
        /// the previous selection are lost, and the recording node is selected again.
        /// </summary>
        private void LoadTree()
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            TreeNode recordingNode = _tree.Nodes.Add(recording.Recording.Guid.ToString(), recording.Name);
            recordingNode.NodeFont = new Font(_tree.Font.FontFamily, _tree.Font.Size, FontStyle.Bold);
            recordingNode.ImageKey = "sequence_normal";
            recordingNode.SelectedImageKey = "sequence_normal";
            recordingNode.Tag = recording.Recording;
            recordingNode.EnsureVisible();
            foreach (RecordingStep step in recording.Steps)
            {
                AddStep(recordingNode, step);

                // In threshold mode the steps after the first Failed step are not listed; that
                // step itself is still added.
                if (ShowThresholds && step.PollingStatus == PollingStatus.Failed)
                {
                    break;
                }
            }
            recordingNode.ExpandAll();
            _tree.EndUpdate();
            _tree.SelectedNode = recordingNode;
            // Label editing is allowed only outside threshold mode.
            _tree.AllowEdit = !ShowThresholds;

        }

        /// <summary>
        /// The node is added before its text is set, because FormatStepName numbers the step from
        /// the node's Index.
        /// </summary>
        private void AddStep(TreeNode parentNode, RecordingStep step)
        {
            TreeNode stepNode = parentNode.Nodes.Add(step.Guid.ToString(), step.Name);
            stepNode.Text = FormatStepName(stepNode, step, string.Empty, this.ShowThresholds);
            stepNode.NodeFont = new Font(_tree.Font.FontFamily, _tree.Font.Size, FontStyle.Bold);
            stepNode.Tag = step;

            foreach (ActionBase action in step.Actions)
            {
                AddAction(stepNode, action);
            }
            stepNode.Expand();
        }

        /// <summary>
        /// Numbers the step from its node position, starting at 1. If step.Name already begins with
        /// that same prefix, the prefix is removed and the shorter name is written back to the
        /// step. Example: the first step named "1) Open" is stored as "Open" and shown as "1)
        /// Open".
        /// </summary>
        private static string FormatStepName(TreeNode stepNode, RecordingStep step, string extraText, bool showThreshold)
        {
            string numberPrefix = string.Format("{0}) ", stepNode.Index + 1);
            if (step.Name.StartsWith(numberPrefix))
            {
                step.Name = step.Name.Remove(0, numberPrefix.Length);
            }
            // Only a step with a polling status above Undefined, in threshold mode, shows its own
            // stored duration; otherwise the caller's extra text is used, which is empty except
            // right after a step completes during playback.
            if (step.PollingStatus > PollingStatus.Undefined)
            {
                if (showThreshold)
                {
                    // A Failed step is shown without a duration, giving "2)  Name" with two
                    // spaces.
                    return string.Format("{0}) {1} {2}", stepNode.Index + 1, step.PollingStatus == PollingStatus.Failed ? string.Empty : FormatDuration(step.StepDuration), step.Name);
                }
            }
            return string.Format("{0}) {1} {2}", stepNode.Index + 1, extraText, step.Name);
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, in the current culture: 1.5 s gives "1.5
        /// sec" and 2 s gives "2 sec", while a culture using a comma gives "1,5 sec".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            return duration.TotalSeconds.ToString("0.##", CultureInfo.CurrentCulture) + " sec";
        }

        /// <summary>
        /// Action labels come from Description; the edit dialogs refresh the label from it after a
        /// change.
        /// </summary>
        private void AddAction(TreeNode parentNode, ActionBase action)
        {
            TreeNode actionNode = parentNode.Nodes.Add(action.Guid.ToString(), action.Description);
            actionNode.Tag = action;
            actionNode.ImageKey = "bulleted_list";
            actionNode.SelectedImageKey = "bulleted_list";
        }

        /// <summary>
        /// Searches all levels and uses the first match; with no match the selection stays as it
        /// was. Setting the selection fires Tree_BeforeSelect, which clears the old highlight
        /// before the new node is painted yellow.
        /// </summary>
        private void SelectTreeNode(string key)
        {
            TreeNode[] nodes = _tree.Nodes.Find(key, true);
            if (nodes.Length > 0)
            {
                _tree.SelectedNode = nodes[0];
                _tree.SelectedNode.BackColor = Color.Yellow;
            }
        }

        /// <summary>
        /// Steps and actions are removed through the sequence; this method doesn't remove the tree
        /// node itself.
        /// </summary>
        private void DeleteSelectedNode()
        {
            if (_tree.SelectedNode == null)
            {
                return;
            }

            if (!CanDeleteStepOrAction(this._tree.SelectedNode))
            {
                return;
            }

            if (_tree.SelectedNode.Tag is RecordingStep)
            {
                RemoveStep((RecordingStep)_tree.SelectedNode.Tag);
            }

            if (_tree.SelectedNode.Tag is ActionBase)
            {
                RemoveAction((ActionBase)_tree.SelectedNode.Tag);
            }
        }

        /// <summary>
        /// Anything but Yes leaves the sequence unchanged and raises no event.
        /// </summary>
        private void RemoveStep(RecordingStep step)
        {
            if (UIUtilities.ShowQuestion("Do you really want to remove selected step?") != DialogResult.Yes)
            {
                return;
            }
            recording.RemoveStep(step);
            this.OnStepRemoved(step);
        }

        private void RemoveAction(ActionBase action)
        {
            if (UIUtilities.ShowQuestion("Do you really want to remove selected action?") != DialogResult.Yes)
            {
                return;
            }
            recording.RemoveAction(action);
            this.OnActionRemoved(action);
        }

        /// <summary>
        /// IsPassword is set for password fields. On OK the text is changed through the Recording,
        /// the label is refreshed from Description and the recording is marked dirty; any other
        /// result changes nothing.
        /// </summary>
        void EditTextWriteAction(ActionTextWrite action, TreeNode selectedNode)
        {
            using (EditForm editForm = new EditForm())
            {
                editForm.EditValue = action.Text;
                editForm.IsPassword = action.ElementIdentification.ElementType == ElementType.PasswordField;
                DialogResult dialogResult = editForm.ShowDialog();

                if (dialogResult == DialogResult.OK)
                {
                    recording.Recording.ChangeText(action, editForm.EditValue);
                    selectedNode.Text = action.Description;
                    recording.Recording.MarkDirty(true);
                }
            }

        }
        /// <summary>
        /// On OK both the text and the contain/not-contain choice are changed through the
        /// Recording, then the label is refreshed and the recording is marked dirty.
        /// </summary>
        void EditActionVerifyContent(ActionVerifyContent action, TreeNode selectedNode)
        {
            using (VerifyContentDialog dialog = new VerifyContentDialog())
            {
                dialog.ShouldContain = action.ShouldContain;
                dialog.TextToVerify = action.TextToVerify;

                DialogResult dialogResult = dialog.ShowDialog();

                if (dialogResult == DialogResult.OK)
                {
                    recording.Recording.ChangeVerifyContent(action, dialog.TextToVerify, dialog.ShouldContain);
                    selectedNode.Text = action.Description;
                    recording.Recording.MarkDirty(true);
                }
            }
        }

        /// <summary>
        /// True only for step or action nodes while the sequence isn't playing; this is the same
        /// rule used for the Delete menu item's enabled state.
        /// </summary>
        private bool CanDeleteStepOrAction(TreeNode selectedNode)
        {
            bool isNotPlayingState = this.RecordingSequence.CurrentState != RecordingSequenceState.Playing;
            bool isAction = selectedNode.Tag is RecordingStep || selectedNode.Tag is ActionBase;
            return isAction && isNotPlayingState;
        }

        /// <summary>
        /// Edit is offered for the recording, for steps and for the two editable action kinds, and
        /// Delete for steps and actions; both are turned off while playing.
        /// </summary>
        private void SetTimeLineContextMenuPermissions(TreeNode selectedNode)
        {
            bool isNotPlayingState = this.RecordingSequence.CurrentState != RecordingSequenceState.Playing;

            bool isAction = selectedNode.Tag is RecordingStep
                || selectedNode.Tag is ActionBase;

            bool isEditAllowed = selectedNode.Tag is RecordingStep
                || selectedNode.Tag is ActionTextWrite
                || selectedNode.Tag is ActionVerifyContent
                || selectedNode.Tag is Recording ;

            editTimeLineNodeToolStripMenuItem.Enabled = isEditAllowed && isNotPlayingState;
            deleteTimeLineNodeToolStripMenuItem.Enabled = isAction && isNotPlayingState;
        }

        #region Event Raising.
        private void OnStepRemoved(RecordingStep step)
        {
            if (StepRemoved != null)
            {
                StepRemoved(this, new EventArgs<RecordingStep>(step));
            }
        }

        private void OnActionRemoved(ActionBase action)
        {
            if (ActionRemoved != null)
            {
                ActionRemoved(this, new EventArgs<ActionBase>(action));
            }
        }
        #endregion

        /// <summary>
        /// Returns null when nothing is selected or when the selected node is the recording or a
        /// step.
        /// </summary>
        public ActionBase GetSelectedAction()
        {
            if (_tree.SelectedNode != null)
            {
                return _tree.SelectedNode.Tag as ActionBase;
            }

            return null;
        }
        #endregion

        /// <summary>
        /// In threshold mode only, a hand cursor marks the step nodes that open the popup on a left
        /// click; outside threshold mode the cursor isn't touched here.
        /// </summary>
        private void _tree_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.ShowThresholds)
            {
                TreeNode node = this._tree.GetNodeAt(this._tree.PointToClient(Cursor.Position));
                if(node != null && node.Tag != null && node.Tag is RecordingStep)
                {
                    this._tree.Cursor = Cursors.Hand;
                }
                else
                {
                    this._tree.Cursor = Cursors.Default;
                }
            }
        }
    }
}
