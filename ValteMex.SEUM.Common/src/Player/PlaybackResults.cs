/*
 * Holds playback results as a three-level tree: a RunResult owns StepResults, and each of those
 * owns ActionResults. Each parent keeps its children in a list, which fixes their order for
 * aggregation, and in a dictionary keyed by GUID for lookup. Only the Add methods fill both.
 * Constructors given a Recording or RecordingStep pre-create one child per step or action.
 * Duration and FailException roll up from the children, Dispose cascades down to release
 * screenshots, and Clone deep-copies screenshots and children and re-points the Current*
 * references into the copy.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace ValteMex.SEUM.Common.Player
{
    /// <summary>
    /// Result of one step. Its Duration and fallback FailException are derived from the held
    /// ActionResults, while Successful and Executed are set directly and not computed from the
    /// actions.
    /// </summary>
    [Serializable]
    [DataContract(Name = "StepResult", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    /// <summary>
    /// Контейнер для хранения результата выполнения шага.
    /// Сериализуется и отправляется с агента на полер.
    /// </summary>
    public class StepResult: IDisposable, ICloneable
    {
        /// <summary>
        /// Признак успешного выполнения
        /// </summary>
        [DataMember(Name = "Successful")]
        public bool Successful { get; set; }

        /// <summary>
        /// Exception recorded for the step itself; HasOwnFailException checks only this field and
        /// ignores failures inside actions.
        /// </summary>
        [DataMember(Name = "failException")]
        private Exception failException;

        public bool HasOwnFailException
        {
            get { return failException != null; }
        }

        /// <summary>
        /// Returns the step's own exception if set, otherwise the last non-null exception in action
        /// order; for example, actions holding null, E1 and E2 give E2. Setting null therefore
        /// still yields an action's exception if one failed.
        /// </summary>
        public Exception FailException
        {
            get
            {
                if (failException != null)
                    return failException;

                return this.actionsResults
                    .Select(result => result.FailException)
                    .LastOrDefault(ex => ex != null);
            }
            set
            {
                failException = value;
            }
        }

        /// <summary>
        /// Признак выполнения. Устанавливается в true при попытке выполнения.
        /// Default: false
        /// </summary>
        [DataMember(Name = "Executed")]
        public bool Executed { get; set; }

        /// <summary>
        /// Three-state view of two flags: Unknown whenever Executed is false, even if Successful is
        /// true. The setter clears both flags for any value other than Successful or Failed, such
        /// as Unknown.
        /// </summary>
        public RunStatus Status
        {
            get
            {
                if (!Executed) return RunStatus.Unknown;
                return Successful ? RunStatus.Successful : RunStatus.Failed;
            }
            set
            {
                switch (value)
                {
                    case RunStatus.Successful:
                        Executed = true;
                        Successful = true;
                        break;
                    case RunStatus.Failed:
                        Executed = true;
                        Successful = false;
                        break;
                    default:
                        Executed = false;
                        Successful = false;
                        break;
                }
            }
        }
        /// <summary>
        /// Возвращает сумму всех результатов действий.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                // Sums the ticks of every action's Duration. An empty list gives TimeSpan.Zero,
                // and Enumerable.Sum over long throws OverflowException if the total exceeds the
                // Int64 range.
                return new TimeSpan(actionsResults.Sum(res => res.Duration.Ticks));
            }
        }

        /// <summary>
        /// GUID шага
        /// </summary>
        [DataMember(Name = "StepId")]
        public Guid StepId { get; set; }

        /// <summary>
        /// Полный скриншот экрана браузера до выполнения шага.
        /// </summary>
        [DataMember(Name = "ScreenshotBefore")]
        public PageScreenshot ScreenshotBefore { get; set; }

        /// <summary>
        /// Полный скриншот экрана браузера после выполнения шага.
        /// </summary>
        [DataMember(Name = "ScreenshotAfter")]
        public PageScreenshot ScreenshotAfter { get; set; }

        [DataMember(Name = "ScreenshotFailure")]
        public PageScreenshot ScreenshotFailure { get; set; }

        /// <summary>
        /// HTML строка страницы.
        /// </summary>
        [DataMember(Name = "PageHTML")]
        public String PageHTML { get; set; }

        /// <summary>
        /// Action result currently in progress; Clone re-targets it to the clone's own copy with
        /// the same ActionId.
        /// </summary>
        [DataMember(Name = "CurrentActionResult")]
        public ActionResult CurrentActionResult { get; set; }

        /// <summary>
        /// Ordered list of action results; FailException, Duration, Dispose and Clone all read this
        /// list, not the dictionary.
        /// </summary>
        [DataMember(Name = "actionsResults")]
        private List<ActionResult> actionsResults = new List<ActionResult>();

        /// <summary>
        /// This dictionary mirrors actionsResults by ActionId. AddActionResult is the only
        /// method that keeps the two in step.
        /// </summary>
        [DataMember(Name = "actionsResultsDictionary")]
        private Dictionary<Guid, ActionResult> actionsResultsDictionary = new Dictionary<Guid, ActionResult>();

        /// <summary>
        /// Not a DataMember, so the recording step is not serialized and is null after
        /// deserialization.
        /// </summary>
        public Models.RecordingStep Step { get; set; }

        public StepResult() { }

        /// <summary>
        /// Pre-creates one ActionResult per action in step.Actions order and registers each through
        /// AddActionResult; step must not be null.
        /// </summary>
        public StepResult(Models.RecordingStep step): this()
        {
            StepId = step.Guid;

            Step = step;

            foreach (var action in step.Actions)
            {
                var actionResult = new ActionResult(action);

                AddActionResult(actionResult);
            }
        }

        /// <summary>
        /// Uses the message of FailException's direct InnerException when there is one, otherwise
        /// its own message. Deeper inner exceptions are not followed, and with no exception the
        /// result is an empty string.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (FailException == null)
                    return string.Empty;

                if (FailException.InnerException != null)
                    return FailException.InnerException.Message;
                else
                    return FailException.Message;
            }
        }

        public IEnumerable<ActionResult> ActionsResults => actionsResults;

        /// <summary>
        /// Appends to the list and writes the dictionary entry. A repeated ActionId leaves both
        /// results in the list, while lookup returns only the later one.
        /// </summary>
        public void AddActionResult(ActionResult result)
        {
            actionsResults.Add(result);
            actionsResultsDictionary[result.ActionId] = result;
        }

        /// <summary>
        /// Returns null for an ActionId that was never added instead of throwing.
        /// </summary>
        public ActionResult this[Guid actionId]
        {
            get
            {
                ActionResult result = null;
                actionsResultsDictionary.TryGetValue(actionId, out result);
                return result;
            }
        }

        public override string ToString()
        {
            return $"StepResult - Successful: {Successful}, Executed: {Executed}, Duration: {Duration}";
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// From the finalizer, disposing is false and only the flag is set. The explicit path
        /// disposes and nulls the three screenshots, then disposes each action result in the list.
        /// The flag makes later calls no-ops.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (ScreenshotAfter != null)
                    {
                        ScreenshotAfter.Dispose();
                        ScreenshotAfter = null;
                    }

                    if (ScreenshotBefore != null)
                    {
                        ScreenshotBefore.Dispose();
                        ScreenshotBefore = null;
                    }

                    if (ScreenshotFailure != null)
                    {
                        ScreenshotFailure.Dispose();
                        ScreenshotFailure = null;
                    }

                    foreach (ActionResult actionResult in ActionsResults)
                    {
                        actionResult.Dispose();
                    }
                }

                disposed = true;
            }
        }
        ~StepResult()
        {
            Dispose(false);
        }

        private bool disposed = false;

        /// <summary>
        /// Screenshots and the action results (list, lookup and current one) get their own copies,
        /// so disposing the original does not dispose the clone's screenshots or action results.
        /// </summary>
        public StepResult Clone()
        {
            // MemberwiseClone copies every field, including the disposed flag, failException, Step
            // and the collection references, so the parts that must not be shared are replaced
            // below.
            var clone = (StepResult) MemberwiseClone();

            if (ScreenshotBefore != null)
                clone.ScreenshotBefore = ScreenshotBefore.Clone();

            if (ScreenshotAfter != null)
                clone.ScreenshotAfter = ScreenshotAfter.Clone();

            if (ScreenshotFailure != null)
                clone.ScreenshotFailure = ScreenshotFailure.Clone();

            // The new collections must be assigned before AddActionResult runs on the clone.
            // Otherwise the copies would be appended to the original's list and dictionary, which
            // MemberwiseClone shares.
            clone.actionsResults = new List<ActionResult>();
            clone.actionsResultsDictionary = new Dictionary<Guid, ActionResult>();
            actionsResults.ForEach(a => clone.AddActionResult(a.Clone()));
            // Looked up by ActionId in the clone's dictionary; if that id was never added, the
            // clone's CurrentActionResult becomes null.
            if (CurrentActionResult != null)
                clone.CurrentActionResult = clone[CurrentActionResult.ActionId];

            return clone;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }

    /// <summary>
    /// Result of a whole run. Unlike StepResult it has no Executed flag, and the constructor sets
    /// Successful to true, so a run counts as successful until something sets it false.
    /// </summary>
    [Serializable]
    [DataContract(Name = "RunResult", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    public class RunResult: IDisposable, ICloneable
    {
        [DataMember(Name = "Id")]
        public Guid Id { get; set; }

        [DataMember(Name = "Successful")]
        public bool Successful { get; set; }

        /// <summary>
        /// Two-state view: the getter never yields Unknown, and the setter treats every value other
        /// than Successful, Unknown included, as failure.
        /// </summary>
        public RunStatus Status
        {
            get { return Successful ? RunStatus.Successful : RunStatus.Failed; }
            set { Successful = value == RunStatus.Successful; }
        }

        [DataMember(Name = "failException")]
        private Exception failException;

        public bool HasOwnFailException
        {
            get { return failException != null; }
        }

        /// <summary>
        /// Returns the run's own exception first, otherwise the last non-null effective
        /// FailException of the steps in list order; each step in turn falls back to its actions.
        /// </summary>
        public Exception FailException
        {
            get
            {
                if (failException != null)
                    return failException;

                return this.stepsResults
                    .Select(result => result.FailException)
                    .LastOrDefault(ex => ex != null);
            }
            set
            {
                failException = value;
            }
        }

        [DataMember(Name = "Finished")]
        public bool Finished { get; set; }

        [DataMember(Name = "Stopped")]
        public bool Stopped { get; set; }

        /// <summary>
        /// Stored separately and not derived from the steps; Duration below is the computed sum.
        /// </summary>
        [DataMember(Name = "PlaybackDuration")]
        public TimeSpan PlaybackDuration { get; set; }

        public TimeSpan Duration
        {
            get
            {
                // Sums step durations, each of which sums its actions, so only recorded action
                // durations count; a run with no steps gives TimeSpan.Zero.
                return new TimeSpan(stepsResults.Sum(res => res.Duration.Ticks));
            }
        }

        [DataMember(Name = "CurrentStepResult")]
        public StepResult CurrentStepResult { get; set; }

        [DataMember(Name = "stepsResults")]
        private List<StepResult> stepsResults = new List<StepResult>();

        [DataMember(Name = "stepsResultsDictionary")]
        private Dictionary<Guid, StepResult> stepsResultsDictionary = new Dictionary<Guid, StepResult>();

        public IEnumerable<StepResult> StepsResults => stepsResults;

        /// <summary>
        /// Received stays DateTime.MinValue until it is set, and each instance gets a fresh random
        /// Id.
        /// </summary>
        public RunResult()
        {
            Successful = true;
            Received = DateTime.MinValue;
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Pre-creates a StepResult, with its action results, for each recording step in order;
        /// recording must not be null.
        /// </summary>
        public RunResult(Models.Recording recording): this()
        {
            Recording = recording;
            RecordingId = recording.Guid;
            foreach (var step in recording.Steps)
            {
                var stepResult = new StepResult(step);

                AddStepResult(stepResult);
            }
        }

        /// <summary>
        /// Same double bookkeeping as StepResult.AddActionResult: a repeated StepId keeps both
        /// entries in the list but only the later one in the lookup.
        /// </summary>
        public void AddStepResult(StepResult result)
        {
            stepsResults.Add(result);
            stepsResultsDictionary[result.StepId] = result;
        }

        /// <summary>
        /// GUID транзакции на сервере
        /// </summary>
        [DataMember(Name = "RecordingId")]
        public Guid RecordingId { get; set; }

        /// <summary>
        /// Дата и время поступления результатов в агент. Выставляется агентом.
        /// </summary>
        [DataMember(Name = "Received")]
        public DateTime Received { get; set; }

        public string ErrorMessage
        {
            get
            {
                if (FailException == null)
                    return string.Empty;

                if (FailException.InnerException != null)
                    return FailException.InnerException.Message;
                else
                    return FailException.Message;
            }
        }

        [DataMember(Name = "IsDebugMode")]
        public bool IsDebugMode { get; set; }

        public Models.Recording Recording { get; set; }

        /// <summary>
        /// Returns null when no step result with that StepId was added.
        /// </summary>
        public StepResult this[Guid stepId]
        {
            get
            {
                StepResult result = null;
                stepsResultsDictionary.TryGetValue(stepId, out result);
                return result;
            }
        }

        public override string ToString()
        {
            return $"RunResult - Successful: {Successful}, Finished: {Finished}, Duration: {Duration}";
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes and nulls the run-level screenshots, then disposes every step result, which
        /// cascades to their action results; the finalizer path only sets the flag.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (ScreenshotAfter != null)
                    {
                        ScreenshotAfter.Dispose();
                        ScreenshotAfter = null;
                    }

                    if (ScreenshotBefore != null)
                    {
                        ScreenshotBefore.Dispose();
                        ScreenshotBefore = null;
                    }

                    if (ScreenshotFailure != null)
                    {
                        ScreenshotFailure.Dispose();
                        ScreenshotFailure = null;
                    }

                    foreach (StepResult stepResult in StepsResults)
                    {
                        stepResult.Dispose();
                    }
                }

                disposed = true;
            }
        }
        ~RunResult()
        {
            Dispose(false);
        }

        [DataMember(Name = "ScreenshotBefore")]
        public PageScreenshot ScreenshotBefore { get; set; }

        /// <summary>
        /// Полный скриншот экрана браузера после выполнения шага.
        /// </summary>
        [DataMember(Name = "ScreenshotAfter")]
        public PageScreenshot ScreenshotAfter { get; set; }

        [DataMember(Name = "ScreenshotFailure")]
        public PageScreenshot ScreenshotFailure { get; set; }

        private bool disposed = false;

        public RunResult Clone()
        {
            // MemberwiseClone keeps the same Id, Recording and failException, so the original and
            // the clone share one Id.
            var clone = (RunResult) MemberwiseClone();

            if (ScreenshotBefore != null)
                clone.ScreenshotBefore = ScreenshotBefore.Clone();

            if (ScreenshotAfter != null)
                clone.ScreenshotAfter = ScreenshotAfter.Clone();

            if (ScreenshotFailure != null)
                clone.ScreenshotFailure = ScreenshotFailure.Clone();

            // The fresh collections come first for the same reason as in StepResult.Clone; each
            // step is deep-cloned, which also clones its action results.
            clone.stepsResults = new List<StepResult>();
            clone.stepsResultsDictionary = new Dictionary<Guid, StepResult>();
            stepsResults.ForEach(s => clone.AddStepResult(s.Clone()));
            // Re-targets CurrentStepResult to the clone's step with the same StepId, or to null if
            // the lookup misses.
            if (CurrentStepResult != null)
                clone.CurrentStepResult = clone[CurrentStepResult.StepId];

            return clone;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }

    /// <summary>
    /// Leaf of the result tree: one action's outcome, timing and before/after screenshots, with no
    /// children.
    /// </summary>
    [Serializable]
    [DataContract(Name = "ActionResult", Namespace = "http://schemas.valtemex.com/2008/SEUM")]
    /// <summary>
    /// Контейнер для хранения результата выполнения действия.
    /// Сериализуется и отправляется с агента на полер.
    /// </summary>
    public class ActionResult: IDisposable, ICloneable
    {
        /// <summary>
        /// Признак успешного выполнения
        /// </summary>
        [DataMember(Name = "Successful")]
        public bool Successful { get; set; }

        /// <summary>
        /// Признак выполнения. Устанавливается в true при попытке выполнения.
        /// Default: false
        /// </summary>
        [DataMember(Name = "Executed")]
        public bool Executed { get; set; }

        /// <summary>
        /// Same three-state mapping as StepResult.Status: Unknown when not executed, and the setter
        /// clears both flags for anything but Successful or Failed.
        /// </summary>
        public RunStatus Status
        {
            get
            {
                if (!Executed) return RunStatus.Unknown;
                return Successful ? RunStatus.Successful : RunStatus.Failed;
            }
            set
            {
                switch (value)
                {
                    case RunStatus.Successful:
                        Executed = true;
                        Successful = true;
                        break;
                    case RunStatus.Failed:
                        Executed = true;
                        Successful = false;
                        break;
                    default:
                        Executed = false;
                        Successful = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike in the step and run classes, this is a plain property with no fallback: null
        /// means the action recorded no exception.
        /// </summary>
        [DataMember(Name = "FailException")]
        public Exception FailException { get; set; }

        /// <summary>
        /// GUID действия
        /// </summary>
        [DataMember(Name = "ActionId")]
        public Guid ActionId { get; set; }

        /// <summary>
        /// Время выполнения действия
        /// </summary>
        [DataMember(Name = "Duration")]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Полный скриншот экрана браузера до выполнения шага.
        /// </summary>
        [DataMember(Name = "ScreenshotBefore")]
        public PageScreenshot ScreenshotBefore { get; set; }

        /// <summary>
        /// Полный скриншот экрана браузера после выполнения шага.
        /// </summary>
        [DataMember(Name = "ScreenshotAfter")]
        public PageScreenshot ScreenshotAfter { get; set; }

        public Actions.ActionBase Action { get; set; }

        /// <summary>
        /// Starting at TimeSpan.Zero means unexecuted actions add nothing to step and run totals.
        /// </summary>
        public ActionResult()
        {
            Duration = TimeSpan.Zero;
        }

        /// <summary>
        /// ActionId comes from action.Guid, which is the key StepResult indexes by; action must not
        /// be null.
        /// </summary>
        public ActionResult(Actions.ActionBase action): this()
        {
            ActionId = action.Guid;
            Action = action;
        }

        public string ErrorMessage
        {
            get
            {
                if (FailException == null)
                    return string.Empty;

                if (FailException.InnerException != null)
                    return FailException.InnerException.Message;
                else
                    return FailException.Message;
            }
        }

        public override string ToString()
        {
            return $"StepResult - Successful: {Successful}, Duration: {Duration}";
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the before and after screenshots are released here; the finalizer path just sets
        /// the flag.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (ScreenshotAfter != null)
                    {
                        ScreenshotAfter.Dispose();
                        ScreenshotAfter = null;
                    }

                    if (ScreenshotBefore != null)
                    {
                        ScreenshotBefore.Dispose();
                        ScreenshotBefore = null;
                    }
                }

                disposed = true;
            }
        }
        ~ActionResult()
        {
            Dispose(false);
        }

        private bool disposed = false;

        public ActionResult Clone()
        {
            // Screenshots are cloned, while FailException, Action, the disposed flag and the
            // scalar values are copied as they stand from the original.
            var clone = (ActionResult) MemberwiseClone();

            if (ScreenshotBefore != null)
                clone.ScreenshotBefore = ScreenshotBefore.Clone();

            if (ScreenshotAfter != null)
                clone.ScreenshotAfter = ScreenshotAfter.Clone();

            return clone;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}
