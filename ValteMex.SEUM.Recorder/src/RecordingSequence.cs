using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows.Forms.VisualStyles;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Wraps a Recording and adds recording state, a queue of skipped actions and change
    /// notification. The recording's UndoRedoChanged is re-raised to this sequence's own listeners.
    /// </summary>
    public class RecordingSequence
    {
        private const String sequenceLabel = "New sequence";

        private EventHandler sequenceChanged;
        /// <summary>
        /// Gets called whenever this sequence is changed
        /// </summary>
        public event EventHandler SequenceChanged
        {
            // Synchronized accessors lock on this instance, so concurrent subscribe and
            // unsubscribe calls cannot lose a handler between the combine and the assignment.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                sequenceChanged = (EventHandler) Delegate.Combine(sequenceChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                sequenceChanged = (EventHandler) Delegate.Remove(sequenceChanged, value);
            }
        }

        private EventHandler undoRedoChanged;
        /// <summary>
        /// Gets called whenever undo/redo states are changed
        /// </summary>
        public event EventHandler UndoRedoChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                undoRedoChanged = (EventHandler) Delegate.Combine(undoRedoChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                undoRedoChanged = (EventHandler) Delegate.Remove(undoRedoChanged, value);
            }
        }

        private Recording recording;
        
        /// <summary>
        /// Gets whether this recording has default name
        /// </summary>
        public Boolean HasDefaultName
        {
            get
            {
                // Compares against the label the parameterless constructor assigns, so a recording
                // renamed to that same text also counts as default.
                return recording != null && recording.Name.Equals(sequenceLabel);
            }
        }

        private RecordingSequenceState state;
        /// <summary>
        /// Actions marked for skipping stay in the recording until RemoveSkippedActions deletes
        /// them or PreserveSkippedActions forgets them.
        /// </summary>
        private readonly List<ActionBase> skippedActions = new List<ActionBase>();

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="RecordingSequence"/> class.
        /// </summary>
        public RecordingSequence()
        {
            recording = new Recording { Name = sequenceLabel };
            recording.UndoRedoChanged += OnUndoRedoChanged;
        }

        /// <summary>
        /// Intializes a new instance of the <see cref="RecordingSequence"/> class, basing it on a previous recording
        /// </summary>
        /// <param name="recording">A previous recording</param>
        public RecordingSequence(Recording recording)
        {
            this.recording = recording;
            recording.UndoRedoChanged += OnUndoRedoChanged;

            // A recording passed in starts out not dirty, so NeedSave stays false until the first
            // change.
            this.recording.MarkDirty(false);
        }

        #endregion

        /// <summary>
        /// Any change invalidates an earlier playback, so WasPlayed is reset before listeners run.
        /// </summary>
        private void OnSequenceChanged()
        {
            WasPlayed = false;

            if (sequenceChanged != null)
            {
                sequenceChanged(this, new EventArgs());
            }
        }
        
        /// <summary>
        /// Adds a new step to the sequence
        /// </summary>
        /// <param name="step">The step to add</param>
        public void AddStep(RecordingStep step)
        {
            // Ignored unless the state is Recording, which BeginRecording or CurrentState sets.
            // Steps arriving while stopped are dropped without notice.
            if (state != RecordingSequenceState.Recording) return;
            recording.AddStep(step);
            OnSequenceChanged();
        }

        /// <summary>
        /// Adds new action to the latest step
        /// </summary>
        /// <param name="action">The action to add</param>
        public void AddAction(ActionBase action)
        {
            if (state != RecordingSequenceState.Recording) return;
            recording.AddAction(action);
            OnSequenceChanged();
        }

        /// <summary>
        /// Unlike the single-argument overload, these insertions skip the state check, so they also
        /// work while recording is stopped.
        /// </summary>
        public void AddAction(RecordingStep step, ActionBase action, ActionBase previousAction)
        {
            recording.AddAction(step, action, previousAction);
            OnSequenceChanged();
        }

        public void AddAction(RecordingStep step, ActionBase action, int position)
        {
            recording.AddAction(step, action, position);
            OnSequenceChanged();
        }

        /// <summary>
        /// Call this to determine if an action is allowed for a given place
        /// </summary>
        /// <param name="step">The point to determine</param>
        /// <param name="actionType">The action to determine</param>
        /// <param name="position">Object must be added after this position (starting at 0)</param>
        /// <param name="errorMessage">The error message if an action can't be added to the point</param>
        /// <returns>True if the action can be added to the point, false if it can't</returns>
        public Boolean CanAddAction(RecordingStep step, ActionType actionType, int position, out String errorMessage)
        {
            return recording.CanAddAction(step, actionType, position, out errorMessage);
        }

        /// <summary>
        /// Begins recording
        /// </summary>
        public void BeginRecording()
        {
            state = RecordingSequenceState.Recording;
        }

        /// <summary>
        /// Ends recording
        /// </summary>
        public void EndRecording()
        {
            state = RecordingSequenceState.Stopped;
        }

        /// <summary>
        /// For callers that changed steps or actions directly and still need listeners notified and
        /// WasPlayed cleared.
        /// </summary>
        public void NotifySequenceUpdate()
        {
            OnSequenceChanged();
        }

        /// <summary>
        /// SequenceChanged is not raised here. Listeners hear of undo or redo only through
        /// UndoRedoChanged, if the recording raises it.
        /// </summary>
        public void Undo()
        {
            recording.Undo();
        }

        public void Redo()
        {
            recording.Redo();
        }

        private void OnUndoRedoChanged(object sender, EventArgs e)
        {
            WasPlayed = false;

            if (undoRedoChanged != null)
            {
                // The Recording's own sender is forwarded, not this sequence.
                undoRedoChanged(sender, e);
            }
        }

        /// <summary>
        /// Only queues the action. The recording is unchanged and no event is raised. Adding the
        /// same action twice queues it twice.
        /// </summary>
        public void SkipAction(ActionBase action)
        {
            skippedActions.Add(action);
        }

        public void RemoveSkippedActions()
        {
            // With nothing queued, no SequenceChanged fires and WasPlayed is kept.
            if (!AnyActionsSkipped) return;

            foreach (var action in skippedActions)
            {
                recording.RemoveAction(action);
            }

            // One change notification covers the whole batch and is raised after the queue is
            // emptied.
            skippedActions.Clear();
            OnSequenceChanged();
        }

        /// <summary>
        /// The skipped actions stay in the recording. Only the queue is forgotten.
        /// </summary>
        public void PreserveSkippedActions()
        {
            skippedActions.Clear();
        }

        public void RemoveStep(RecordingStep step)
        {
            if (step == null)
                throw new ArgumentNullException("step");
            recording.RemoveStep(step);
            OnSequenceChanged();
        }

        public void RemoveAction(ActionBase action)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            recording.RemoveAction(action);
            OnSequenceChanged();
        }

        public void MarkSaved()
        {
            recording.MarkDirty(false);
        }

        /// <summary>
        /// Renames recording sequece and its actions
        ///</summary>
        public void Rename(String newName)
        {
            // Null or empty names are ignored, as in the Name setter.
            if (string.IsNullOrEmpty(newName)) return;
            recording.Rename(newName);
        }

        #region Properties

        /// <summary>
        /// Return true if no actions are recorded into it
        /// </summary>
        public Boolean IsEmpty
        {
            get
            {
                return !recording.Steps.Any();
            }
        }

        /// <summary>
        /// Gets or sets the name of the sequence
        /// </summary>
        public String Name
        {
            get { return recording.Name; }
            set {
                if (!string.IsNullOrEmpty(value))  recording.Name = value;
            }
        }
        
        public IEnumerable<RecordingStep> Steps
        {
            get { return recording.Steps; }
        } 

        public RecordingSequenceState CurrentState
        {
            get { return state; }
            set { state = value; }
        }

        internal Recording Recording
        {
            get { return recording; }
            // Unsubscribes from the old recording first so it stops resetting WasPlayed through
            // this sequence. The value must not be null.
            set
            {
                if (recording != null)
                    recording.UndoRedoChanged -= OnUndoRedoChanged;
                recording = value;
                recording.UndoRedoChanged += OnUndoRedoChanged;
                OnSequenceChanged();
            }
        }

        /// <summary>
        /// Gets the current step being recorded to
        /// </summary>
        public RecordingStep CurrentStep
        {
            get { return recording.ActiveStep; }
        }

        /// <summary>
        /// Gets the current action beging recorded to
        /// </summary>
        public ActionBase CurrentAction
        {
            // Null when there is no active step.
            get { return recording.ActiveStep == null ? null : recording.ActiveStep.ActiveAction; }
        }

        /// <summary>
        /// Returns true if any actions were skipped after remembering current state of sequence
        /// </summary>
        public Boolean AnyActionsSkipped
        {
            get { return skippedActions.Count > 0; }
        }

        /// <summary>
        /// Returns the number of actions skipped after remembering current state of sequence
        /// </summary>
        public Int32 ActionsSkippedCount
        {
            get { return skippedActions.Count; }
        }

        /// <summary>
        /// Gets or sets True if the recording has been played
        /// </summary>
        public Boolean WasPlayed { get; set; }

        /// <summary>
        /// Returns true if changes has been made after the last time this recording was saved
        /// </summary>
        public Boolean NeedSave
        {
            // NeedSave and IsDirty both read recording.IsDirty.
            get { return recording.IsDirty; }
        }

        ///Returns whether undo can be invoked
        public Boolean CanUndo
        {
            get { return recording.CanUndo; }
        }
        ///Returns whether redo can be invoked
        public Boolean CanRedo
        {
            get { return recording.CanRedo; }
        }
        ///Indicates whether this appears to be a completely new recording
        public Boolean IsNewRecording
        {
            get {  return recording.IsNewRecording; }
        }

        //Indicates whether the recording was modified since it has been last saved
        public Boolean IsDirty
        {
            get { return recording.IsDirty; }
        }

        #endregion
    }
}
