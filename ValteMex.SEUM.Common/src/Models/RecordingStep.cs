/*
 * Models one step of a recording: a name, URL, thresholds and status plus an ordered list of
 * actions. Actions are chained through NextAction within the step and across neighbouring steps,
 * and AddAction, the removal methods and the NextStep setter patch that chain. PlaybackCommands
 * turns the action list into versioned XML and back for data contract serialization.
 * RemoveLastAction and Rename record undo entries in the owning recording's journal when Recording
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.XMLPersistence;

namespace ValteMex.SEUM.Common.Models
{
    [Serializable]
    [DataContract(Name = "RecordingStep", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class RecordingStep : IDisposable, ICloneable
    {
        private bool _disposed;

        /// <summary>
        /// Ordered actions of the step; ActiveAction is normally the last one added or the last
        /// remaining after a removal.
        /// </summary>
        private List<Actions.ActionBase> actions;
        private Actions.ActionBase activeAction;
        /// <summary>
        /// StepId value meaning the step has not been stored; IsNewStep treats it, like any value
        /// up to zero, as new.
        /// </summary>
        private const int _stepIdNotSet = -1;
        private const string untitledLabel = "Untitled";
        private string _name;
        RecordingStep nextStep;
        RecordingStep previousStep;

        public RecordingStep()
        {
            // Assigning through the properties applies their rules: the empty name becomes
            // Untitled, and setting PlaybackCommands to empty clears the action list.
            this.actions = new List<Actions.ActionBase>();
            this.Guid = System.Guid.NewGuid();
            this.Name = string.Empty;
            this.Url = string.Empty;
            this.Description = string.Empty;
            this.PlaybackCommands = string.Empty;
            this.StepId = _stepIdNotSet;
        }

        public RecordingStep(string name, string url)
            : this()
        {
            Name = name;
            Url = url;
        }

        /// <summary>
        /// Copies the data and deep-clones each action through AddAction, but keeps the fresh Guid
        /// and unset StepId from the default constructor and leaves Recording and the step links
        /// empty, so the copy counts as a new step.
        /// </summary>
        internal RecordingStep(RecordingStep step)
            : this()
        {
            if (step == null)
            {
                throw new ArgumentNullException("step");
            }

            this.Name = step.Name;
            this.Url = step.Url;
            this.Description = step.Description;
            this.Order = step.Order;
            this.WarningThreshold = step.WarningThreshold;
            this.CriticalThreshold = step.CriticalThreshold;
            this.PollingStatus = step.PollingStatus;
            this.StepDuration = step.StepDuration;
            foreach (var action in step.Actions)
            {
                // Clones go through AddAction so they are chained to each other and get this step
                // as their Step.
                this.AddAction((Actions.ActionBase)action.Clone());
            }
        }

        /// <summary>
        /// Links the new action after the last one, or after the previous step's last action when
        /// this step is empty, and on to the next step's first action; makes it active.
        /// </summary>
        public void AddAction(Actions.ActionBase action)
        {
            if (this.actions.Count > 0)
                this.actions[this.actions.Count - 1].NextAction = action;
            else
                if (this.PreviousStep != null && this.PreviousStep.Actions.Count() > 0)
                    this.PreviousStep.Actions.Last().NextAction = action;
            if (this.NextStep != null && this.NextStep.Actions.Count() > 0)
                action.NextAction = this.NextStep.Actions.First();
            action.Step = this;
            this.actions.Add(action);
            this.activeAction = action;
        }

        /// <summary>
        /// Inserts at a clamped position, linking the neighbours within this step; e.g. with 3
        /// actions a position of 7 becomes 3, which appends the action and makes it active.
        /// </summary>
        internal void AddAction(Actions.ActionBase action, int position)
        {
            position = this.actions.Count < position ? this.actions.Count : position;
            if (position > 0)
            {
                var prevAction = this.actions[position - 1];
                prevAction.NextAction = action;
            }

            if (this.actions.Count > position)
            {
                var nextAction = this.actions[position];
                action.NextAction = nextAction;
            }

            // Only an insert at the end moves ActiveAction; inserts in the middle keep it.
            if (this.actions.Count == position) this.activeAction = action;

            this.actions.Insert(position, action);
        }

        public bool RemoveLastAction()
        {
            if (this.actions.Count > 0)
            {
                int removedActionPosition = this.actions.Count - 1;
                Actions.ActionBase removedAction = this.actions[removedActionPosition];
                this.actions.Remove(removedAction);
                // The new last action becomes active and its NextAction is cleared, which also
                // cuts any link into the next step's first action.
                this.activeAction = this.actions.LastOrDefault();
                if (this.activeAction != null)
                {
                    this.activeAction.NextAction = null;
                }

                if (this.Recording != null)
                {
                    // The recorded position is the index the action had, here always the last
                    // index, so undo can put it back in place.
                    Recording.Journal.AddTransaction(new History.DeleteActionTransaction(removedAction, this, removedActionPosition));
                }

                return true;
            }
            return false;
        }

        public bool RemoveAction(Actions.ActionBase action)
        {
            int position;
            return TryRemoveAction(action, out position);
        }

        /// <summary>
        /// Returns the removed index, or -1 when the action is not in this step. For [A, B, C],
        /// removing B links A to C, removing C clears B's NextAction, and removing A changes no
        /// links; no journal entry is written.
        /// </summary>
        internal bool TryRemoveAction(Actions.ActionBase action, out int index)
        {
            index = this.actions.IndexOf(action);
            if (index != -1)
            {
                this.actions.RemoveAt(index);
                if (index > 0)
                {
                    if (this.actions.Count > index)
                        this.actions[index - 1].NextAction = this.actions[index];
                    else
                        this.actions[index - 1].NextAction = null;
                }
                // When the active action is removed, the last remaining action becomes active and
                // is unlinked from anything after it.
                if (action == this.activeAction)
                {
                    this.activeAction = this.actions.LastOrDefault();
                    if (this.activeAction != null)
                    {
                        this.activeAction.NextAction = null;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The list can be null when the serializer fills PlaybackCommands, since data contract
        /// deserialization skips constructors, so it is created here; actions are dropped without
        /// disposal or a journal entry.
        /// </summary>
        public void RemoveAllActions()
        {
            if (this.actions == null)
            {
                this.actions = new List<Actions.ActionBase>();
            }
            
            this.actions.Clear();
            this.activeAction = null;
        }

        /// <summary>
        /// Gives the step and each of its actions new Guids and marks the step unsaved;
        /// PrepareForImport and MarkNew do the same.
        /// </summary>
        public void ResetIDs()
        {
            this.StepId = _stepIdNotSet;
            this.Guid = System.Guid.NewGuid();
            foreach (var action in this.Actions)
                action.Guid = System.Guid.NewGuid();
        }

        public void PrepareForImport()
        {
            this.StepId = _stepIdNotSet;
            this.Guid = System.Guid.NewGuid();
            foreach (var action in this.Actions)
                action.Guid = System.Guid.NewGuid();
        }

        /// <summary>
        /// Compares by reference; on a miss position is Int16.MinValue, that is -32768.
        /// </summary>
        public bool TryGetActionPosition(Actions.ActionBase action, out int position)
        {
            for (int i = 0; i < this.actions.Count; i++)
            {
                if (this.actions[i] == action)
                {
                    position = i;
                    return true;
                }
            }
            position = Int16.MinValue;
            return false;
        }

        public void MarkNew()
        {
            PrepareForImport();
        }

        #region DataProperties
        /// <summary>
        /// Gets or sets the step duration.
        /// </summary>
        /// <value>The step duration.</value>
        public TimeSpan StepDuration { get; set; }

        /// <summary>
        /// Gets or sets the step status.
        /// </summary>
        /// <value>The step status.</value>
        [DataMember(Name = "PolingStatus")]
        public PollingStatus PollingStatus { get; set; }

        /// <summary>
        /// Gets or sets the recording id.
        /// </summary>
        /// <value>The recording id.</value>
        [DataMember(Name = "RecordingId")]
        public int RecordingId { get; set; }

        /// <summary>
        /// Gets or sets the step id.
        /// </summary>
        /// <value>The step id.</value>
        [DataMember(Name = "StepId")]
        public int StepId { get; set; }

        /// <summary>
        /// Gets or sets the guid.
        /// </summary>
        /// <value>The guid.</value>
        [DataMember(Name = "Guid")]
        public Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember(Name = "Name")]
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                // Null or empty names are stored as Untitled, so after any assignment Name is not
                // empty.
                if (string.IsNullOrEmpty(value))
                {
                    this._name = RecordingStep.untitledLabel;
                }
                else
                {
                    this._name = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        [DataMember(Name = "Url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [DataMember(Name = "Description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>The order.</value>
        [DataMember(Name = "Order")]
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets the warning threshold.
        /// </summary>
        /// <value>The warning threshold.</value>
        [DataMember(Name = "WarningThreshold")]
        public TimeSpan WarningThreshold { get; set; }

        /// <summary>
        /// Gets or sets the critical threshold.
        /// </summary>
        /// <value>The critical thresehold.</value>
        [DataMember(Name = "CriticalThreshold")]
        public TimeSpan CriticalThreshold { get; set; }

        /// <summary>
        /// Gets or sets the playback commands.
        /// </summary>
        /// <value>The playback commands.</value>
        [DataMember(Name = "PlaybackCommands", Order = 0)]
        public string PlaybackCommands
        {
            get
            {
                var version = Assembly.GetExecutingAssembly()
                                 .GetName()
                                 .Version
                                 .ToString(3);

                var xml = new XElement("root",
                    new XAttribute("version", version),
                    this.Actions.Select(action => Action2XML.ToXML(action)));

                return xml.ToString();
            }
            set
            {
                // The current actions are cleared first, so even an empty value leaves the step
                // without actions, and malformed XML throws from Parse after clearing.
                RemoveAllActions();
                if (string.IsNullOrEmpty(value))
                    return;
                var doc = XElement.Parse(value);
                // Without a version attribute the XML is read as if written by the running
                // assembly's version; each element is converted by Action2XML, and null results
                // are skipped.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (doc.Attribute("version") != null)
                {
                    version = new Version((string)doc.Attribute("version"));
                }
                foreach (XElement e in doc.Elements())
                {
                    Actions.ActionBase action = Action2XML.FromXML(e, version);
                    if (action != null)
                        AddAction(action);
                }
            }
        }
        #endregion


        public RecordingStep NextStep
        {
            get
            {
                return this.nextStep;
            }
            set
            {
                this.nextStep = value;
                // Setting a step also sets its PreviousStep back to this one and links this step's
                // last action to its first; assigning null unlinks nothing already linked.
                if (this.nextStep != null)
                {
                    this.nextStep.PreviousStep = this;

                    // set actions conjunction
                    Actions.ActionBase nextFirst = this.nextStep.Actions.FirstOrDefault();
                    Actions.ActionBase thisLast = this.actions.LastOrDefault();
                    if (nextFirst != null && thisLast != null)
                        thisLast.NextAction = nextFirst;
                }
            }
        }

        public RecordingStep PreviousStep
        {
            get
            {
                return this.previousStep;
            }
            set
            {
                this.previousStep = value;
            }
        }

        public IEnumerable<Actions.ActionBase> Actions
        {
            get
            {
                return actions;
            }
        }

        /// <summary>
        /// Owning recording; when null, RemoveLastAction and Rename record no journal entries.
        /// </summary>
        public Recording Recording { get; set; }

        public Actions.ActionBase ActiveAction
        {
            get { return this.activeAction; }
        }

        public bool IsNewStep
        {
            get
            {
                // Both the unset marker -1 and zero count as new.
                return this.StepId <= 0;
            }
        }

        public override string ToString()
        {
            return string.Format("'{0}' ({1} - {2})", this.Name, this.StepId, this.Guid);
        }

        public void Rename(string newName)
        {
            string prevName = this.Name;
            this.Name = newName;
            if (this.Recording == null) return;

            // The journal gets the name as stored, so renaming to an empty string records Untitled
            // as the new name; nothing is recorded without a Recording.
            Recording.Journal.AddTransaction(new History.RenameStepTransaction(this) { OldName = prevName, NewName = this.Name });
        }

        public void Dispose()
        {
           Dispose(true);
           GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Explicit disposal disposes every action; the finalizer only marks the instance disposed.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // dispose managed resources    
                    foreach (var action in Actions)
                    {
                        action.Dispose();
                    }
                }
            }

            _disposed = true;
        }

        ~RecordingStep()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns a deep copy with cloned actions, built by the copy constructor.
        /// </summary>
        public object Clone()
        {
            return new RecordingStep(this);
        }
    }
}
