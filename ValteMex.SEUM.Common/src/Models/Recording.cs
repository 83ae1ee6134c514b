/*
 * Holds a recorded browser sequence as an ordered list of steps, each linked to the next through
 * NextStep. Edits are recorded in a TransactionJournal so they can be undone and redone. Actions
 * captured while recording arrive through AddAction(ActionBase), which opens a new step on
 * navigation, merges redirects and filters some click patterns. Editor changes go through the
 * positional AddAction, RemoveAction, RemoveStep and the rename and text methods, and most of
 * these add a journal transaction and call MarkDirty. Journal change notifications are forwarded
 * through UndoRedoChanged. After deserialization, OnDeserialized recreates the journal and relinks
 * the steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.History;

namespace ValteMex.SEUM.Common.Models
{
    [Serializable]
    [DataContract(Name = "Recording", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class Recording : IDisposable, ICloneable
    {
        #region Inner classes and delegates
        #endregion
        #region Static members
        /// <summary>
        /// Messages that CanAddAction reports through its out parameter; the negative-position
        /// message is also thrown by AddAction.
        /// </summary>
        private const string stepIsEmptyError = "Step can't be empty.";
        private const string actionIsEmptyError = "Action can't be empty.";
        private const string positionIsNegativeError = "Position can't be a negative number.";
        private const string addActionNoStepsError = "There are no steps where an action could be added.";
        private const string addVerifyContentActionFirstPositionError = "Verify content action can't be added at first position.";
        private const string addVerifyContentActionLastActionError = "Verify content action can't be added at last position (except for the last step).";
        #endregion
        #region Constants
        /// <summary>
        /// Sentinel RecordingId meaning the recording has no stored id yet. IsNewRecording compares
        /// against it, and ResetIDs and PrepareForImport restore it.
        /// </summary>
        private const int _recordingIdNotSet = -1;
        #endregion
        #region Instance members
        private bool _disposed;

        /// <summary>
        /// Raised whenever the journal reports a change, forwarded by OnTransactionJournalChanged.
        /// </summary>
        public event EventHandler UndoRedoChanged
        {
            add { _undoRedoChangedEvent += value; }
            remove { _undoRedoChangedEvent -= value; }
        }
        #endregion
        #region Protected members
        /// <summary>
        /// The steps and the journal are disposed only on the Dispose() path, not from the
        /// finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    foreach (RecordingStep step in Steps)
                    {
                        step.Dispose();
                    }
                    _journal.Dispose();
                }
            }
            _disposed = true;
        }
        #endregion
        #region Private nonstatic members
        /// <summary>
        /// Excluded from serialization and recreated by EnsureJournal.
        /// </summary>
        [NonSerialized]
        private TransactionJournal _journal;
        [NonSerialized]
        private EventHandler _undoRedoChangedEvent;

        /// <summary>
        /// The only collection in the data contract. OnDeserialized relinks its NextStep chain.
        /// </summary>
        [DataMember(Name = "steps")]
        private List<RecordingStep> steps;
        /// <summary>
        /// The step that recording-time AddAction appends to. It is set to the newly appended step,
        /// and to the new last step when the active one is removed.
        /// </summary>
        private RecordingStep activeStep;
        /// <summary>
        /// An Authenticate action received before any step exists. It is held until the first
        /// navigation creates a step and is then added right after that navigation.
        /// </summary>
        private ActionBase delayedAuthentication;
        #endregion
        #region Constructors
        public Recording()
        {
            this.RecordingId = _recordingIdNotSet;
            this.steps = new List<RecordingStep>();
            this.Guid = System.Guid.NewGuid();
            this.Description = string.Empty;
            // The journal must exist before AddStep or any other mutator runs, because they all
            // write into it.
            this.EnsureJournal();
            // A new recording starts dirty, with LastUpdate stamped in UTC.
            this.MarkDirty(true);
        }
        /// <summary>
        /// Copy constructor used by Clone. It copies the name and description and deep-clones each
        /// step through AddStep, so links and back-references point at this instance. It then
        /// clears the journal so the copying cannot be undone. Ids are not copied: the copy keeps
        /// the fresh Guid and the unset RecordingId from this().
        /// </summary>
        internal Recording(Recording recording) : this()
        {
            if (recording == null) throw new ArgumentNullException("recording");
            this.Name = recording.Name;
            this.Description = recording.Description;
            foreach (var step in recording.Steps)
            {
                this.AddStep((RecordingStep)step.Clone());
            }
            this.ClearJournal();
        }
        #endregion
        #region Public properties
        [DataMember(Name = "RecordingId")]
        public int RecordingId { get; set; }

        [DataMember(Name = "Guid")]
        public Guid Guid { get; set; }

        #region Name
        [DataMember(Name = "Name")]
        public string Name { get; set; }
        #endregion

        #region Steps
        public IEnumerable<RecordingStep> Steps
        {
            get { return steps; }
            // Replaces the list contents in place. NextStep links, back-references, activeStep and
            // the journal are left as they are.
            set 
            {
                if (steps == null)
                    steps = new List<RecordingStep>();
                steps.Clear();
                steps.AddRange(value);
            }
        }
        #endregion

        #region ActiveStep
        public RecordingStep ActiveStep
        {
            get { return activeStep; }
        }
        #endregion

        #region Description
        [DataMember(Name = "Description")]
        public string Description { get; set; }
        #endregion

        #region CreationDate
        [DataMember(Name = "CreationDate")]
        public DateTime CreationDate { get; set; }
        #endregion

        #region LastUpdate
        [DataMember(Name = "LastUpdate")]
        public DateTime LastUpdate { get; set; }
        #endregion

        #region EncryptedText
        [DataMember(Name = "EncryptedData")]
        public string EncryptedData { get; set; }
        #endregion

        #region IsEncrypted
        /// <summary>
        /// True when EncryptedData holds any non-empty text.
        /// </summary>
        public bool IsEncrypted
        {
            get { return !string.IsNullOrEmpty(this.EncryptedData); }
        }
        #endregion

        #region IsNewRecording
        public bool IsNewRecording
        {
            get { return RecordingId == _recordingIdNotSet; }
        }
        #endregion

        #region IsDirty
        public bool IsDirty { get; private set; }
        #endregion

        #region IsEmpty
        public bool IsEmpty
        {
            // Looks only at the first step, so a recording whose first step has no actions counts
            // as empty even if later steps have some.
            get { return steps.Count == 0 || steps[0].Actions.Count() == 0; }
        }
        #endregion

        #region PollingStatus

        public PollingStatus PollingStatus
        {
            get
            {
                // The highest PollingStatus over all steps, by enum order. It needs at least one
                // step, because Max on an empty sequence throws InvalidOperationException.
                return Steps.Select(s => s.PollingStatus).Max();
            }
        }

        #endregion

        #region CanUndo
        public bool CanUndo
        {
            get { return _journal != null && _journal.CanUndo; }
        }
        #endregion

        #region CanRedo
        public bool CanRedo
        {
            get { return _journal != null && _journal.CanRedo; }
        }
        #endregion

        #region Journal
        internal TransactionJournal Journal
        {
            get { return _journal; }
        }
        #endregion
        #endregion
        #region Functions
        public override string ToString()
        {
            return string.Format("'{0}' ({1} - {2})", Name, RecordingId, Guid);
        }
        public void AddStep(RecordingStep step)
        {
            this.AddStep(step, true);
        }
        /// <summary>
        /// Appends the step, links the previous last step to it, makes it active and journals it
        /// with the new step count. Passing false leaves the caller's composite transaction open,
        /// so the action added next joins the same undo entry.
        /// </summary>
        private void AddStep(RecordingStep step, bool finishCompositeTransaction)
        {
            if (steps.Count > 0)
            {
                steps[steps.Count - 1].NextStep = step;
            }
            step.Recording = this;
            steps.Add(step);
            activeStep = step;
            _journal.AddTransaction(new AddStepTransaction(step, this, steps.Count));
            if (finishCompositeTransaction)
                _journal.FinishCompositeTransaction(false);
            this.MarkDirty(true);
        }
        /// <summary>
        /// Inserts at a position clamped to the list length and repairs the links on both sides,
        /// without adding a journal transaction. For example, with 3 steps and position 7 it
        /// appends at index 3 and becomes active. At position 1 it sits between steps 0 and 1.
        /// </summary>
        internal void AddStep(RecordingStep step, int position)
        {
            position = steps.Count < position ? steps.Count : position;
            if (position > 0)
            {
                RecordingStep previous = steps[position - 1];
                previous.NextStep = step;
            }
            if (steps.Count > position)
            {
                RecordingStep next = steps[position];
                step.NextStep = next;
            }
            if (steps.Count == position)
                activeStep = step;

            steps.Insert(position, step);
            this.MarkDirty(true);
        }

        /// <summary>
        /// Removes the last step, makes the new last step active with no NextStep, and journals the
        /// deletion at the old index. Does nothing when there are no steps.
        /// </summary>
        public void RemoveLastStep()
        {
            if (steps.Count > 0)
            {
                int index = steps.Count - 1;
                RecordingStep step = steps[index];
                steps.Remove(step);

                activeStep = steps.LastOrDefault();
                if (activeStep != null)
                    activeStep.NextStep = null;
                _journal.AddTransaction(new DeleteStepTransaction(step, this, index));
                this.MarkDirty(true);
            }
        }

        /// <summary>
        /// Removes a step wherever it is and relinks its neighbours: the previous step points to
        /// the step that moved into its index, or to nothing if the removed step was last. For
        /// example, removing B from A, B, C links A to C. Returns false without journaling when the
        /// step is not in the list.
        /// </summary>
        public bool RemoveStep(RecordingStep step)
        {
            if (step == null) throw new ArgumentNullException("step");

            int index = steps.IndexOf(step);
            if (index != -1)
            {
                steps.RemoveAt(index);
                if (index > 0)
                {
                    if (steps.Count > index)
                    {
                        steps[index - 1].NextStep = steps[index];
                    }
                    else
                    {
                        steps[index - 1].NextStep = null;
                    }
                }
                // activeStep moves to the new last step only when the removed step was the active
                // one.
                if (step == activeStep)
                {
                    activeStep = steps.LastOrDefault();
                    if (activeStep != null)
                        activeStep.NextStep = null;
                }
                _journal.AddTransaction(new DeleteStepTransaction(step, this, index));
                this.MarkDirty(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends an action captured during recording to the active step. Screenshot actions are
        /// ignored, and an Authenticate that arrives before any step exists is deferred. A Navigate
        /// either starts a new step or updates the active one. Any other action is dropped while
        /// there is no active step.
        /// </summary>
        public void AddAction(ActionBase action)
        {

            // recording should never care about screenshots
            if (action.ActionType == ActionType.Screenshot)
                return;

            if (action.ActionType == ActionType.Authenticate && steps.Count == 0)
            {
                // this is authentication for the first step and first navigation hasn't been performed yet
                // we need to hold authentication off until next navigation is performed
                // because this authentication will need storage of actual page
                this.delayedAuthentication = action;
                return;
            }

            if (action.ActionType == ActionType.Navigate)
            {
                ActionNavigate navigate = action as ActionNavigate;
                if (navigate != null)
                {
                    // start new step or modify current step
                    if (this.ActiveStep != null)
                    {
                        // Only a step whose first action is a navigation can be merged with the
                        // incoming navigation.
                        ActionNavigate storedAction = this.ActiveStep.Actions.FirstOrDefault() as ActionNavigate;
                        if (storedAction != null)
                        {
                            if (navigate.IsFromDocumentCompleteEvent && storedAction.Url == navigate.Url)
                            {
                                // this news come from document complete event and url we are now navigating to 
                                // is still same as the one stored inside recording
                                // most likely this is just redirect or we are on a page with content (frames) already loaded
                                if (!string.IsNullOrEmpty(navigate.PageTitle))
                                {
                                    // The rename is journaled so it can be undone, but this return
                                    // path does not call MarkDirty.
                                    _journal.AddTransaction(new RenameStepTransaction(this.ActiveStep)
                                                                {OldName = this.ActiveStep.Name, NewName = navigate.PageTitle});
                                    this.ActiveStep.Name = navigate.PageTitle;
                                }
                                return;
                            }
                            // A step that holds only its navigation is updated, not followed by a
                            // new step, when an implicit navigation arrives. The stored navigation
                            // is replaced only if it was implicit as well. The step name takes the
                            // new page title either way, without journaling.
                            if (this.ActiveStep.Actions.Count() == 1 && !navigate.IsExplicitNavigation)
                            {
                                // we can only change Url for implicit navigation, if this was explicit navigation it hooks on wrong url
                                // or if it was provider... come on that would be too much
                                if (!storedAction.IsExplicitNavigation)
                                {
                                    // do not allow to replace implicit navigation by explicit navigation
                                    this.ActiveStep.RemoveLastAction();
                                    this.ActiveStep.AddAction(navigate);
                                }
                                this.ActiveStep.Name = navigate.PageTitle;
                                return;
                            }
                        }
                    }
                    // Opens a composite transaction so a new step and its first action undo as one
                    // entry; the updates of the current step above return before it.
                    _journal.StartCompositeTransaction(false);
                    // The step is built from the page title and URL. The navigation itself is
                    // added as its first action further down, where the composite transaction is
                    // finished.
                    this.AddStep(new RecordingStep(navigate.PageTitle, navigate.Url), false);
                }
                
            }
            else if (this.ActiveStep == null)
                return;
                

            #region Hotfix1 - MouseDown remove
            // When a Click follows a MouseDown with the same element location and frame path, the
            // MouseDown is dropped so only the click remains. The casts require Click and
            // MouseDown actions to be ActionClick and ActionMouseDown instances.
            if (action.ActionType == ActionType.Click
                && this.ActiveStep.ActiveAction != null
                && this.ActiveStep.ActiveAction.ActionType == ActionType.MouseDown)
            {
                var click = action as ActionClick;
                var mouseDown = this.ActiveStep.ActiveAction as ActionMouseDown;
                if (click.ElementIdentification.Location == mouseDown.ElementIdentification.Location
                    && click.ElementIdentification.FramesLocation == mouseDown.ElementIdentification.FramesLocation)
                {
                    this.ActiveStep.RemoveLastAction();
                }
            }
            #endregion

            #region Hotfix2 - Click before FileUpload remove
            // A Click or DoubleClick on a file upload field is removed as soon as any action other
            // than FileUpload follows it. The two checks run one after the other, so a DoubleClick
            // exposed by removing a Click is also checked.
            if (this.ActiveStep.ActiveAction != null && action.ActionType != ActionType.FileUpload)
            {
                if (this.ActiveStep.ActiveAction.ActionType == ActionType.Click && ((ActionClick) this.ActiveStep.ActiveAction)
                    .ElementIdentification.ElementType == Element.ElementType.FileUploadField)
                {
                    this.ActiveStep.RemoveLastAction();
                }
                if (this.ActiveStep.ActiveAction.ActionType == ActionType.DoubleClick && ((ActionDoubleClick) this.ActiveStep.ActiveAction)
                    .ElementIdentification.ElementType == Element.ElementType.FileUploadField)
                {
                    this.ActiveStep.RemoveLastAction();
                }
            }
            #endregion

            this.ActiveStep.AddAction(action);
            // For the first navigation, the deferred authentication is placed right after it in
            // the new step, and the field is cleared so this happens once.
            if (action.ActionType == ActionType.Navigate && delayedAuthentication != null)
            {
                this.ActiveStep.AddAction(delayedAuthentication);
                delayedAuthentication = null;
            }

            // Journals the action at the step's action count after adding, then finishes the
            // transaction. When a new step was started above, this closes that composite, so one
            // undo removes the step and its navigation together.
            _journal.AddTransaction(new AddActionTransaction(action, this.ActiveStep, this.ActiveStep.Actions.Count()));
            _journal.FinishCompositeTransaction(false);
            this.MarkDirty(true);
        }

        /// <summary>
        /// Inserts action directly after previousAction in step. For example, after the action at
        /// position 2 it goes to position 3. The positional overload does the validation and
        /// journaling.
        /// </summary>
        public void AddAction(RecordingStep step, ActionBase action, ActionBase previousAction)
        {
            if (step == null) throw new ArgumentNullException("step");
            if (previousAction == null) throw new ArgumentNullException("action");
            if (!step.Actions.Contains(previousAction))
                throw new ArgumentException("Action is not between step actions.");
            int position;
            step.TryGetActionPosition(previousAction, out position);
            int nextPosition = position + 1;
            this.AddAction(step, action, nextPosition);
        }

        /// <summary>
        /// Null or negative arguments throw. A placement that CanAddAction rejects returns without
        /// any change, and the error message is discarded.
        /// </summary>
        public void AddAction(RecordingStep step, ActionBase action, int position)
        {
            if (step == null) throw new ArgumentNullException("step");
            if (action == null) throw new ArgumentNullException("action");
            if (position < 0) throw new ArgumentException(positionIsNegativeError);

            string errorMessage;
            if (!this.CanAddAction(step, action.ActionType, position, out errorMessage))
            {
                return;
            }

            step.AddAction(action, position);
            _journal.AddTransaction(new AddActionTransaction(action, step, position));
            this.MarkDirty(true);
        }

        /// <summary>
        /// Only VerifyContent has placement rules; any other type passes once step is non-null and
        /// position is non-negative. In a step that is not the last, with 4 actions for example,
        /// VerifyContent is allowed at positions 1 to 3: 0 would be before the first action, and 4
        /// would come after the step's final action.
        /// </summary>
        public bool CanAddAction(RecordingStep step, ActionType actionType, int position, out string errorMessage)
        {
            if (step == null)
            {
                errorMessage = stepIsEmptyError;
                return false;
            }
            if (position < 0)
            {
                errorMessage = positionIsNegativeError;
                return false;
            }

            errorMessage = null;
            switch (actionType)
            {
                case ActionType.VerifyContent:
                    if (steps.Count == 0)
                    {
                        errorMessage = addActionNoStepsError;
                        return false;
                    }
                    if (position == 0)
                    {
                        errorMessage = addVerifyContentActionFirstPositionError;
                        return false;
                    }
                    var actionCount = step.Actions.Count() - 1; // -1 because last action is NavigateAction (it's placed inside next step)
                    int stepIndex = steps.Count - 1;
                    // The last step has no upper limit, so there VerifyContent may go at any
                    // position after 0, including after its last action.
                    var lastStep = this.Steps.ElementAt(stepIndex);
                    if (step != lastStep && position > actionCount)
                    {
                        errorMessage = addVerifyContentActionLastActionError;
                        return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Removes an action from its step. If the step is left with no active action, the step is
        /// also removed inside the same composite transaction, so one undo restores both. Returns
        /// false when the action has no step or the step does not hold it.
        /// </summary>
        public bool RemoveAction(ActionBase action)
        {
            if (action.Step == null)
                return false;
            
            bool removed = false;
            int index;
            if (action.Step.TryRemoveAction(action, out index))
            {
                removed = true;
                if (action.Step.ActiveAction == null)
                {
                    _journal.StartCompositeTransaction(false);
                    this.RemoveStep(action.Step);
                }
                // Recorded after any step deletion but inside the same composite, with the index
                // the action had in its step.
                _journal.AddTransaction(new DeleteActionTransaction(action, action.Step, index));
                _journal.FinishCompositeTransaction(false);
                this.MarkDirty(true);
            }
            
            return removed;
        }

        /// <summary>
        /// Old and new text are journaled before the assignment so that undo can restore the
        /// previous value.
        /// </summary>
        public void ChangeText(ActionTextWrite action, string newText)
        {
            _journal.AddTransaction(new EditTextTransaction(action) {OldText = action.Text, NewText = newText});
            action.Text = newText;
            this.MarkDirty(true);
        }

        /// <summary>
        /// Both fields go into a single transaction, so one undo restores the text and the flag
        /// together.
        /// </summary>
        public void ChangeVerifyContent(ActionVerifyContent action, string newTextToVerify, bool newShouldContain)
        {
            _journal.AddTransaction(new VerifyContentTransaction(action)
                                        {
                                            OldTextToVerify = action.TextToVerify, 
                                            OldShouldContain = action.ShouldContain, 
                                            NewTextToVerify = newTextToVerify,
                                            NewShouldContain = newShouldContain
                                        });
            action.TextToVerify = newTextToVerify;
            action.ShouldContain = newShouldContain;
            this.MarkDirty(true);
        }

        /// <summary>
        /// Gives the recording and each of its steps fresh identities; IsNewRecording becomes true
        /// afterwards.
        /// </summary>
        public void ResetIDs()
        {
            this.RecordingId = _recordingIdNotSet;
            this.Guid = Guid.NewGuid();
            foreach (var item in this.Steps)
            {
                item.ResetIDs();
            }
        }
        /// <summary>
        /// Called by service when sequence is imported
        /// </summary>
        public void PrepareForImport()
        {
            this.RecordingId = _recordingIdNotSet;
            this.Guid = Guid.NewGuid();
            foreach (var item in this.Steps)
            {
                item.PrepareForImport();
            }
        }

        /// <summary>
        /// Passing false on a dirty recording tells the journal that the current state is saved.
        /// Passing true stamps LastUpdate with the current UTC time. Passing false on a clean
        /// recording leaves the journal untouched.
        /// </summary>
        public void MarkDirty(bool dirty)
        {
            if (IsDirty && !dirty)
            {
                _journal.NotifySave();
            }
            this.IsDirty = dirty;
            if (this.IsDirty)
                this.LastUpdate = DateTime.UtcNow;
        }

        /// <summary>
        /// Undo and Redo mark the recording dirty whenever they run, whatever state they return to.
        /// </summary>
        public void Undo()
        {
            if (_journal.CanUndo)
            {
                _journal.Undo();
                this.MarkDirty(true);
            }
        }

        public void Redo()
        {
            if (_journal.CanRedo)
            {
                _journal.Redo();
                this.MarkDirty(true);
            }
        }

        /// <summary>
        /// Journaled for undo but does not call MarkDirty, so a rename alone leaves IsDirty as it
        /// was.
        /// </summary>
        public void Rename(string newName)
        {
            _journal.AddTransaction(new RenameRecordingTransaction(this) {OldName = Name, NewName = newName});
            Name = newName;
        }

        public void ClearJournal()
        {
            _journal.Clear();
        }

        /// <summary>
        /// Creates the journal once and subscribes to its change event. It runs from the
        /// constructor and again after deserialization, because DataContract deserialization does
        /// not run constructors.
        /// </summary>
        private void EnsureJournal()
        {
            if (_journal == null)
            {
                _journal = new TransactionJournal();
                _journal.TransactionJournalChanged += OnTransactionJournalChanged;
            }
        }

        /// <summary>
        /// Re-raises journal changes to UndoRedoChanged subscribers, passing the journal as sender.
        /// </summary>
        void OnTransactionJournalChanged(object sender, EventArgs e)
        {
            if (_undoRedoChangedEvent != null)
                _undoRedoChangedEvent(sender, e);
        }

        /// <summary>
        /// Rebuilds the NextStep chain so each step points to the next one; for example, three
        /// steps give A to B and B to C. The last step's link is not set here.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context) 
        {
            EnsureJournal();
            for (int i = 0; i < steps.Count - 1; ++i)
            {
                steps[i].NextStep = steps[i + 1];
            }
        }
        #region IDisposable implementation
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so steps and the journal are not touched on that path.
        /// </summary>
        ~Recording()
        {
            this.Dispose(false);
        }
        #endregion
        #endregion
        #region ICloneable implementation
        /// <summary>
        /// Returns a deep copy built by the copy constructor, with a new Guid and an unset
        /// RecordingId.
        /// </summary>
        public object Clone()
        {
            return new Recording(this);
        }
        #endregion
        #region Inner classes
        #endregion
    }
}
