/*
 * Plays back a recording against an Internet Explorer browser on a dedicated STA worker thread and
 * reports progress through events. Init creates four auto-reset events and starts the worker. The
 * worker waits in RunInternal until Run stores the recording and sets the run signal, then wraps
 * the native browser in a WatiN IE and walks the steps and actions through DoWork, RunStep and
 * RunAction, handing each action to ActionProcessor. Pause, Continue and Stop change flags under
 * syncRoot and use pauseWaitHandle as a gate that RunAction checks before each action. Windows
 * opened by the page are tracked on two stacks, so actions move to the new window and back when it
 * closes. Step durations are rated against warning and critical thresholds derived from earlier
 * runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SHDocVw;
using ValteMex.Logging;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Common.Models;
using ValteMex.SEUM.Common.Player;
using ValteMex.SEUM.Player.WatiN.Configuration;
using ValteMex.SEUM.Player.WatiN.Extensions;
using WatiN.Core;
using WatiN.Core.Exceptions;

namespace ValteMex.SEUM.Player.WatiN
{
    /// <summary>
    /// Player implementation which uses <see cref="ValteMex.SEUM.Player.WatiN.IeBrowser"/> as browser.
    /// </summary>
    public class WatiNPlayer : IPlayer, IDisposable, ISynchronizeInvoke
    {
        #region Constants

        /// <summary>
        /// Floor in milliseconds for a step duration when thresholds are derived; a step measured
        /// at 200 ms is treated as 500 ms.
        /// </summary>
        private const double MinimumThresholdMiliseconds = 500;

        #endregion

        #region Variables
        /// <summary>
        /// Shared by every instance; used for block, debug and error logging on both the caller
        /// thread and the worker thread.
        /// </summary>
        private static readonly Log log = new Log();

        /// <summary>
        /// Singleton that supplies the wait timeouts and sleep intervals used by WaitBrowser and
        /// WaitForPendingRequests.
        /// </summary>
        private readonly PlayerConfiguration configuration = PlayerConfiguration.Instance;
        /// <summary>
        /// Guards the flag fields and browser references that the caller thread and the worker
        /// thread both touch. The new-window methods also hold it while they change the stacks.
        /// Monitor locks are re-entrant, so property getters called inside a held lock do not
        /// block.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// The bottom entry is the browser passed to Init. Each new window is pushed on top, and
        /// the top entry is always the one held in the browser field.
        /// </summary>
        private readonly Stack<IBrowser> browserControlsStack = new Stack<IBrowser>();
        /// <summary>
        /// Holds the IE wrappers of the windows beneath the current one. One is pushed for each new
        /// window and popped to restore the previous window on close. RunInternal disposes any left
        /// after a run.
        /// </summary>
        private readonly Stack<IE> ieBrowsersStack = new Stack<IE>();

        /// <summary>
        /// Set at the end of Init and cleared by Terminate. Run refuses to start without it, and
        /// Dispose uses it to decide whether there is a worker to stop and handles to close.
        /// </summary>
        private bool isInitialized;
        private bool disposed;
        private ActionProcessor actionProcessor;
        private Recording currentRecording;
        /// <summary>
        /// WatiN wrapper over the current native browser. Read and written through the Browser
        /// property, which also forwards it to the action processor.
        /// </summary>
        private IE ieBrowser;
        /// <summary>
        /// Current browser control, always the top of browserControlsStack; screenshots, HTML and
        /// request tracking go through it.
        /// </summary>
        private IBrowser browser;
        /// <summary>
        /// Created at the start of DoWork, then disposed and set to null at its end. Continue
        /// treats null as "no run in progress".
        /// </summary>
        private RunResult runResults;
        private bool shouldStop;
        private AutoResetEvent runWaitHandle; //if set than worker thread should initiate run 
        private AutoResetEvent terminateWaitHandle; //if set than worker thread should terminate execution
        /// <summary>
        /// Set when IsRunning turns false and reset when it turns true. Run waits on it for up to 3
        /// seconds when it replaces a playback that is still running.
        /// </summary>
        private AutoResetEvent runEndedSignalHandle;
        /// <summary>
        /// Backs ShouldPause; when true, RunAction waits on pauseWaitHandle before each action.
        /// </summary>
        private bool stopAfterEachAction;
        private AutoResetEvent pauseWaitHandle; //if set than worker thread should continue execution
        private bool isRunning;
        private Thread backgroundThread;
        private ISynchronizeInvoke eventTarget; //target object of events (can be a WinForm form)
        /// <summary>
        /// UTC start time of the current run; DoWork subtracts it at the end to fill
        /// PlaybackDuration.
        /// </summary>
        private DateTime playbackStart;
        /// <summary>
        /// Reset at the start of every step. Once WaitBrowser has seen the required ready state it
        /// stays true for the rest of the step, so later waits in that step only wait while the
        /// browser is busy.
        /// </summary>
        private bool wasBrowserAlreadyInCorrectReadyState;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when recording execution is finished.
        /// </summary>
        public event EventHandler<EventArgs<RunResult>> RunCompleted;

        /// <summary>
        /// Occurs before execution of step starts.
        /// </summary>
        public event EventHandler<EventArgs<RecordingStep>> StepExecutionStarting;

        /// <summary>
        /// Occurs when recording step is completed.
        /// </summary>
        public event EventHandler<EventArgs<StepResult>> StepCompleted;

        /// <summary>
        /// Occurs before execution of action starts.
        /// </summary>
        public event EventHandler<EventArgs<ActionBase>> ActionExecutionStarting;

        /// <summary>
        /// Occurs when recording action is completed.
        /// </summary>
        public event EventHandler<EventArgs<ActionResult>> ActionCompleted;

        /// <summary>
        /// Occurs when unhandled exception in thrown by player.
        /// </summary>
        public event EventHandler<EventArgs> Errored;

        /// <summary>
        /// Occurs when new window opens and after it was closed.
        /// </summary>
        public event EventHandler<EventArgs<bool>> NewWindowClosed;

        /// <summary>
        /// Occurs when a browser begins playback execution.
        /// </summary>
        public event EventHandler<EventArgs> BeginPlayback;

        /// <summary>
        /// Occurs when a browser end playback execution.
        /// </summary>
        public event EventHandler<EventArgs> EndPlayback;

        #endregion

        #region Init methods

        /// <summary>
        /// By default no screenshots are taken. The configured wait in milliseconds is converted to
        /// whole seconds for WatiN's process-wide settings by integer division, so 30000 becomes 30
        /// and 2500 becomes 2.
        /// </summary>
        public WatiNPlayer()
        {
            IncludePageScreenshots = PageScreenshotMethod.None;
            Settings.WaitForCompleteTimeOut = PlayerConfiguration.Instance.BrowserCompleteWaitTimeMs / 1000;
        }

        /// <summary>
        /// Initializes <see cref="ValteMex.SEUM.Player.WatiN.WatiNPlayer"/> with provided browser.
        /// </summary>
        /// <param name="newBrowser">Browser to initialize player with.</param>
        /// <param name="newEventTarget">Target object of events thrown by <see cref="ValteMex.SEUM.Player.WatiN.WatiNPlayer"/>. Use if events needs to be receive in UI thread of some GUI controll.</param>
        /// <exception cref="System.ArgumentNullException">if provided browser is null.</exception>
        /// <exception cref="System.ArgumentException">if provided browser is not <see cref="ValteMex.SEUM.Player.WatiN.IeBrowser"/>.</exception>
        public void Init(IBrowser newBrowser, ISynchronizeInvoke newEventTarget)
        {
            // The browser is required because the action processor, the stack and the worker all
            // depend on it from the start.
            if (newBrowser == null)
            {
                throw new ArgumentNullException("newBrowser");
            }

            // Without a target the player itself is used; its ISynchronizeInvoke members report
            // InvokeRequired as false and never run a delegate.
            this.eventTarget = newEventTarget ?? this;

            // Run, terminate and run-ended start unsignaled. The pause gate starts signaled, so
            // the first wait on it passes. Each auto-reset Set releases one wait and then closes
            // again.
            this.runWaitHandle = new AutoResetEvent(false);
            this.pauseWaitHandle = new AutoResetEvent(true);
            this.terminateWaitHandle = new AutoResetEvent(false);
            this.runEndedSignalHandle = new AutoResetEvent(false);

            // The processor gets a reference back to this player and the initial browser before
            // the worker starts, so it is ready when the first run arrives.
            this.actionProcessor = new ActionProcessor(this);
            this.actionProcessor.SetBrowser(newBrowser);

            this.browser = newBrowser;
            // The initial browser becomes the bottom of the stack; CloseNewWindowBrowser never
            // pops it.
            this.browserControlsStack.Push(newBrowser);

            // All browser work runs on this thread. COM browser objects need a single-threaded
            // apartment, and IsBackground keeps the thread from holding the process open.
            this.backgroundThread = new Thread(RunInternal);
            this.backgroundThread.Name = "Browser Thread";
            this.backgroundThread.SetApartmentState(ApartmentState.STA);
            this.backgroundThread.IsBackground = true;
            this.backgroundThread.Start();

            // Set only after the worker is running, so Run cannot signal a thread that does not
            // exist yet.
            this.isInitialized = true;
        }

        /// <summary>
        /// The finalizer passes false, which only marks the player disposed; it neither stops the
        /// worker nor closes handles.
        /// </summary>
        ~WatiNPlayer()
        {
            Dispose(false);
        }

        #endregion

        #region New window handling

        /// <summary>
        /// Attach new browser for so actions in player would be excuted agains this new browser (window.open).
        /// </summary>
        /// <param name="newBrowser">new browser for new window</param>
        public void SetNewWindowBrowser(IBrowser newBrowser)
        {
            // Switches playback to a newly opened window. The wrapper of the current window is
            // saved first, because InitBrowser replaces the Browser property with a wrapper for
            // the new window. Setting the processor's browser last lets it check whether the
            // window is a download.
            using (log.Block())
            {
                if (newBrowser == null)
                {
                    throw new ArgumentNullException("newBrowser");
                }

                log.Debug("Adding new browser for new window to player");
                lock (this.syncRoot)
                {
                    // Saves the current window's wrapper so CloseNewWindowBrowser can restore it;
                    // each call pushes one entry on each stack, which keeps the two stacks in
                    // step.
                    this.ieBrowsersStack.Push(Browser);
                    this.browserControlsStack.Push(newBrowser);
                    this.browser = newBrowser;
                    InitBrowser();
                    this.actionProcessor.SetBrowser(newBrowser);

                    //if it is file download browser then close it 
                    if (this.actionProcessor.IsFileDonwloadInProgress)
                    {
                        // Passing true leaves both stacks and the current browser as set above and
                        // only raises NewWindowClosed with true.
                        CloseNewWindowBrowser(true);
                    }
                }
            }
        }

        /// <summary>
        /// Close opened new window browser.
        /// </summary>
        public void CloseNewWindowBrowser()
        {
            // Closes the topmost new window and returns to the one beneath it.
            CloseNewWindowBrowser(false);
        }

        /// <summary>
        /// Attach new browser for so actions in player would be excuted agains this new browser (window.open).
        /// </summary>
        /// <param name="isFileDownloadBrowser">if file download browser it's not added to stack</param>        
        public void CloseNewWindowBrowser(bool isFileDownloadBrowser)
        {
            using (log.Block())
            {
                log.DebugFormat("Closing browser with isFileDownloadBrowser = {0}", isFileDownloadBrowser);
                lock (syncRoot)
                {
                    // With true nothing is popped or disposed; only the event is raised.
                    if (!isFileDownloadBrowser)
                    {
                        //last browser is always main browser that can't be closed
                        if (browserControlsStack.Count <= 1)
                        {
                            return;
                        }

                        // The closing window's wrapper is disposed before the pop; UnInitBrowser
                        // also sets Browser to null until the saved wrapper is restored below.
                        UnInitBrowser();
                        this.browserControlsStack.Pop();
                        // The window beneath becomes current again, and the processor is pointed
                        // back at it.
                        browser = this.browserControlsStack.Peek();
                        actionProcessor.SetBrowser(browser);
                        if (this.ieBrowsersStack.Count < 1)
                        {
                            log.Error("IE Browsers stack for new window browsers is empty.");
                            throw new WatiNException("IE Browsers stack for new window browsers is empty.");
                        }

                        // Restoring the saved wrapper through the property also hands it back to
                        // the action processor.
                        Browser = this.ieBrowsersStack.Pop();
                    }

                    if (NewWindowClosed != null)
                    {
                        // Handlers receive the flag, so they can tell a closed download window
                        // from a normal one.
                        NewWindowClosed.RaiseWithSenderUIMainThreadSafe(this.eventTarget, new EventArgs<bool>(isFileDownloadBrowser));
                    }
                }
            }
        }

        #endregion

        #region WatiNPlayer

        #region Run/Pause/Continue/Stop

        /// <summary>
        /// Runs provided recording.
        /// </summary>
        /// <param name="recording">Recording to be run.</param>
        /// <exception cref="System.ArgumentNullException">If provided recording is null.</exception>
        /// <exception cref="System.InvalidOperationException">If Init() method wasn't called.</exception>
        public void Run(Recording recording)
        {
            // Runs in normal mode, without stopping after each action.
            Run(recording, false);
        }

        /// <summary>
        /// Runs provided recording.
        /// </summary>
        /// <param name="recording">Recording to be run.</param>
        /// <param name="shouldStopAfterEachAction">Should run be paused to allow debug after each action.</param>
        /// <exception cref="System.ArgumentNullException">If provided recording is null.</exception>
        /// <exception cref="System.InvalidOperationException">If Init() method wasn't called.</exception>
        public void Run(Recording recording, bool shouldStopAfterEachAction)
        {
            if (recording == null)
            {
                throw new ArgumentNullException("recording");
            }

            if (!isInitialized)
            {
                throw new InvalidOperationException("Init() method must be called before calling Run().");
            }

            // A run still in progress is stopped first. The method then waits up to 3000 ms for
            // DoWork to set IsRunning to false, which signals runEndedSignalHandle; if that does
            // not happen it throws TimeoutException and the new run does not start.
            if (IsRunning)
            {
                log.Warn("Starting new run while previous is still running. Stopping previous run.");

                Stop();

                if (!this.runEndedSignalHandle.WaitOne(3000))
                {
                    throw new System.TimeoutException("Unable to stop current playback.");
                }
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Running recording {0}", recording);
            }

            this.currentRecording = recording;
            // Opens the gate, so a pause left over from an earlier run cannot block the first
            // action of this one.
            this.pauseWaitHandle.Set();
            // Resets the processor's per-run state before the worker begins.
            this.actionProcessor.StartNewRun();

            // In debug mode the gate is open, so the first action passes and the auto-reset closes
            // the gate behind it. The second action then waits in RunAction until Continue.
            ShouldPause = shouldStopAfterEachAction;
            // Clears any earlier stop before the worker wakes; the setter also clears the
            // processor's flag.
            ShouldStop = false;

            // Wakes the worker in RunInternal. Being auto-reset, one Set starts exactly one run.
            this.runWaitHandle.Set();
        }

        /// <summary>
        /// Pause current run on next action.
        /// </summary>
        public void Pause()
        {
            // Takes effect before the next action; an action already being processed finishes
            // first.
            ShouldPause = true;
            // Run leaves the gate open for a first debug action; closed here so the next action waits.
            this.pauseWaitHandle.Reset();
        }

        /// <summary>
        /// Continue paused run.
        /// </summary>
        public void Continue()
        {
            Continue(false);
        }

        /// <summary>
        /// Continue paused run.
        /// </summary>
        /// <param name="shouldStopAfterEachAction">Should run also be paused after next action.</param>
        public void Continue(bool shouldStopAfterEachAction)
        {
            // runResults exists only while DoWork runs, so a Continue outside a run only logs a
            // warning.
            if (this.runResults == null)
            {
                log.Warn("Called Continue() method without calling Run() method first.");
                return;
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Continue run in {0} mode", shouldStopAfterEachAction ? "debug" : "normal");
            }

            // False lets the run go on to the end. True lets one more action pass before RunAction
            // waits again.
            ShouldPause = shouldStopAfterEachAction;
            log.Debug("Setting run wait handle");
            // Releases the single wait in RunAction; the auto-reset closes the gate again as soon
            // as it passes.
            this.pauseWaitHandle.Set();
        }

        /// <summary>
        /// Stops current run.
        /// </summary>
        public void Stop()
        {
            // The stop flag is set before the gate opens. An action waiting in RunAction then
            // wakes, sees ShouldStop and returns false, and the loops in RunStep, DoWork,
            // WaitBrowser and WaitForPendingRequests exit on their next check.
            log.Debug("Stopping player execution");
            ShouldStop = true;
            ShouldPause = false;
            this.pauseWaitHandle.Set();
        }

        /// <summary>
        /// Is recording currently running.
        /// </summary>
        public bool IsRunning
        {
            // Read under the lock because the worker writes the flag while callers read it.
            get
            {
                bool result;
                lock (syncRoot)
                {
                    result = isRunning;
                }

                return result;
            }

            // Only DoWork sets this. The signal is changed outside the lock, after the flag is
            // stored, so a waiting Run sees the updated value.
            private set
            {
                lock (this.syncRoot)
                {
                    isRunning = value;
                }

                if (!value)
                {
                    // Releases Run when it waits to replace a playback that is still running.
                    this.runEndedSignalHandle.Set();
                }
                else
                {
                    this.runEndedSignalHandle.Reset();
                }
            }
        }

        #endregion

        #region Events invokers

        /// <summary>
        /// Sends final results at the end of DoWork, and partial results after each action in pause
        /// mode, so handlers may get the same RunResult several times. Stopped reflects ShouldStop
        /// at the moment of the call.
        /// </summary>
        private void OnRunCompleted(RunResult result)
        {
            result.Stopped = ShouldStop;

            //OnRunCompleted event is not checking ShouldStop

            if (RunCompleted != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Firing OnRunCompleted event with results: {0}", result);
                }

                RunCompleted.RaiseWithSenderUIMainThreadSafe(this.eventTarget, new EventArgs<RunResult>(result));
            }
        }

        /// <summary>
        /// Like the other invokers below, this stays silent once a stop has been requested, so
        /// subscribers get no step or action events after Stop.
        /// </summary>
        private void OnStepExecutionStarting(RecordingStep step)
        {
            if (ShouldStop)
            {
                return;
            }

            if (StepExecutionStarting != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Firing OnStepExecutionStarting event for step: {0}", step);
                }

                StepExecutionStarting.RaiseWithSenderUIMainThreadSafe(this.eventTarget, new EventArgs<RecordingStep>(step));
            }
        }

        /// <summary>
        /// Suppressed after Stop, so a stopped step reports no completion.
        /// </summary>
        private void OnStepCompleted(StepResult result)
        {
            if (ShouldStop)
            {
                return;
            }

            if (StepCompleted != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Firing OnStepCompleted event with results: {0}", result);
                }

                StepCompleted.RaiseWithSenderUIMainThreadSafe(this.eventTarget, new EventArgs<StepResult>(result));
            }
        }

        /// <summary>
        /// Raised before the result lookup and before any screenshot of the action.
        /// </summary>
        private void OnActionExecutionStarting(ActionBase action)
        {
            if (ShouldStop)
            {
                return;
            }

            if (ActionExecutionStarting != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Firing OnActionExecutionStarting event for action: {0}", action);
                }

                ActionExecutionStarting.RaiseWithSenderUIMainThreadSafe(this.eventTarget, new EventArgs<ActionBase>(action));
            }
        }

        private void OnActionCompleted(ActionResult result)
        {
            if (ShouldStop)
            {
                return;
            }

            if (ActionCompleted != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Firing OnActionCompleted event with results: {0}", result);
                }

                ActionCompleted.RaiseWithSenderUIMainThreadSafe(this.eventTarget, new EventArgs<ActionResult>(result));
            }
        }

        /// <summary>
        /// Suppressed after Stop, so a failure during stopping is only logged.
        /// </summary>
        private void OnErrored()
        {
            if (ShouldStop)
            {
                return;
            }

            if (Errored != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Firing OnErrored event");
                }

                Errored.RaiseWithSenderUIMainThreadSafe(this.eventTarget, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised on the worker before the browser is wrapped, so handlers run before any
        /// navigation.
        /// </summary>
        private void OnBeginPlayback()
        {
            if (ShouldStop)
            {
                return;
            }

            if (BeginPlayback != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Firing BeginPlayback event");
                }

                BeginPlayback.RaiseWithSenderUIMainThreadSafe(this.eventTarget, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised only when the run ended without an exception escaping InitBrowser, DoWork or
        /// UnInitBrowser.
        /// </summary>
        private void OnEndPlayback()
        {
            using (log.Block())
            {
                if (ShouldStop)
                {
                    return;
                }

                if (EndPlayback != null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("Firing EndPlayback event");
                    }


                    EndPlayback.RaiseWithSenderUIMainThreadSafe(this.eventTarget, System.EventArgs.Empty);
                }
            }
        }
        #endregion

        #endregion

        #region Configuration properties
        /// <summary>
        /// Gets or sets wich screenshots should be captured.
        /// </summary>
        public PageScreenshotMethod IncludePageScreenshots { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to fire events for actions that have failed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if should fire events for failed actions; otherwise, <c>false</c>.
        /// </value>
        public bool FireEventsForFailedActions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not should be WrongLocationUrlException thrown for some exceptions.
        /// </summary>
        public bool ThrowWrongLocationExceptions { get; set; }

        /// <summary>
        /// Gets or sets the multiplier of step duration used for the warning threshold.
        /// </summary>
        public double WarnMultiplier { get; set; }

        /// <summary>
        /// Gets or sets the multiplier of step duration used for the critical threshold.
        /// </summary>
        public double CriticalMultiplier { get; set; }

        /// <summary>
        /// Gets or sets the minimal warning threshold in seconds.
        /// </summary>
        public double WarnMinimum { get; set; }

        /// <summary>
        /// Gets or sets the minimal critical threshold in seconds.
        /// </summary>
        public double CriticalMinimum { get; set; }

        #endregion

        /// <summary>
        /// Internal, so other classes in this assembly can poll it. The setter mirrors the value
        /// into the action processor under the same lock, so Init must come first; before it the
        /// processor is null.
        /// </summary>
        internal bool ShouldStop
        {
            get
            {
                bool result;
                lock (syncRoot)
                {
                    result = this.shouldStop;
                }

                return result;
            }

            set
            {
                lock (this.syncRoot)
                {
                    this.shouldStop = value;
                    actionProcessor.ShouldStop = value;
                }
            }
        }

        /// <summary>
        /// Read by RunAction to decide whether to wait on the gate, and by RunStep to send partial
        /// results after each action.
        /// </summary>
        private bool ShouldPause
        {
            get
            {
                bool result;
                lock (syncRoot)
                {
                    result = this.stopAfterEachAction;
                }

                return result;
            }

            set
            {
                lock (this.syncRoot)
                {
                    this.stopAfterEachAction = value;
                }
            }
        }

        /// <summary>
        /// The setter forwards every value, including null from UnInitBrowser, to the action
        /// processor, so the player and the processor always use the same wrapper.
        /// </summary>
        private IE Browser
        {
            get
            {
                IE result;
                lock (syncRoot)
                {
                    result = this.ieBrowser;
                }

                return result;
            }

            set
            {
                lock (this.syncRoot)
                {
                    this.ieBrowser = value;
                    this.actionProcessor.SetIEBrowser(this.ieBrowser);
                }
            }
        }

        #region Methods
        /// <summary>
        /// Worker loop: one iteration per run signal until the terminate signal is set or an
        /// exception escapes the loop.
        /// </summary>
        private void RunInternal()
        {
            try
            {
                while (true)
                {
                    log.Debug("Starting new worker loop. Waiting for signal.");

                    // WaitAny returns the lowest index among the signaled handles, so terminate
                    // wins when both are set.
                    int result = WaitHandle.WaitAny(new[] { terminateWaitHandle, runWaitHandle });

                    if (result == 0)
                    {
                        log.Debug("Terminate handle set. Terminating worker loop.");
                        break;
                    }

                    // Order per run: begin event, wrap the browser, run, dispose the wrapper, end
                    // event. After that, wrappers kept for new windows are disposed. A failure
                    // outside DoWork is reported through Errored and the worker waits for the next
                    // run.
                    try
                    {
                        OnBeginPlayback();

                        InitBrowser();
                        DoWork();
                        UnInitBrowser();

                        OnEndPlayback();
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("WatiN player error: {0}", ex);
                        OnErrored();
                    }

                    //disposes all opened new windows browsers
                    while (this.ieBrowsersStack.Count > 0)
                    {
                        // Wrappers saved for windows beneath the current one are disposed after
                        // every run; browserControlsStack is left as it is.
                        this.ieBrowsersStack.Pop().Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything that escapes the inner catch ends the worker for good; later Run calls
                // then set a signal that nothing waits on.
                log.ErrorFormat("WatiN player error: {0}", ex);

                // Joining its own thread with a timeout returns only after the timeout, so this is
                // a 50 ms pause.
                this.backgroundThread.Join(50);
            }
            finally
            {
                // Also runs after a terminate signal, so the current wrapper and any saved ones
                // are disposed before the thread exits.
                UnInitBrowser();

                //disposes all opened new windows browsers
                while (this.ieBrowsersStack.Count > 0)
                {
                    this.ieBrowsersStack.Pop().Dispose();
                }
            }
        }

        /// <summary>
        /// Wraps the current native browser in a WatiN IE. Only COMException is retried: after the
        /// first attempt up to 3 more follow, 3000 ms apart, for 4 attempts and about 9 s in all. A
        /// PlayerException or any other exception goes straight to RunInternal's catch.
        /// </summary>
        private void InitBrowser()
        {
            using (log.Block())
            {
                bool shouldRetry = true;
                int retriesCount = 0;
                const int retrySleepTime = 3000;
                const int maxRetriesCount = 3;

                while (shouldRetry)
                {
                    shouldRetry = false;

                    try
                    {
                        if (!(browser.NativeBrowser is IWebBrowser2))
                        {
                            throw new PlayerException("NativeBrowser is not IWebBrowser2 instance. Can't start player.");
                        }

                        log.Debug("Initializing browser");
                        
                        // Turns off WatiN's process-wide dialog watcher before the wrapper is
                        // created.
                        Settings.AutoStartDialogWatcher = false;
                        // AutoClose false keeps the hosted browser window open when UnInitBrowser
                        // disposes this wrapper.
                        Browser = new IE(browser.NativeBrowser as IWebBrowser2) {AutoClose = false};

                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        // After the last retry it raises Errored and returns, leaving Browser as
                        // it was before the call.
                        if (retriesCount >= maxRetriesCount)
                        {
                            log.ErrorFormat("Unable to create browser after {0} retries. Terminating worker process.", retriesCount);

                            OnErrored();
                            return;
                        }
                        else
                        {
                            shouldRetry = true;

                            retriesCount ++;
                            log.ErrorFormat("Unable to create a browser. Retrying after {0} seconds. {1}", retrySleepTime / 1000, ex);
                            // Joining the current thread with a timeout works as a 3000 ms sleep.
                            Thread.CurrentThread.Join(retrySleepTime);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the wrapper and clears the property, which also clears the processor's
        /// reference; a second call finds null and does nothing.
        /// </summary>
        private void UnInitBrowser()
        {
            if (Browser != null)
            {
                Browser.Dispose();
                Browser = null;
            }
        }

        /// <summary>
        /// Runs one recording from start to end on the worker thread. Any exception is recorded on
        /// runResults instead of escaping, and the finally block always finishes the result, raises
        /// RunCompleted and releases it.
        /// </summary>
        private void DoWork()
        {
            try
            {
                // Resets runEndedSignalHandle, so a Run that replaces this playback waits until
                // the finally block below.
                IsRunning = true;
                playbackStart = DateTime.UtcNow;
                // RunStep and RunAction look results up by Guid and throw PlayerException when one
                // is missing; that exception ends up in the catch below.
                runResults = new RunResult(currentRecording);
                // Every run starts from a blank page, whatever the previous run left open.
                Browser.GoTo(new Uri("about:blank"));

                // The screenshot setting is a flag set; each screenshot point tests its own bit.
                if ((IncludePageScreenshots & PageScreenshotMethod.OnRecordingBegin) != PageScreenshotMethod.None)
                {
                    runResults.ScreenshotBefore = GetPageScreenshot();
                }

                using (log.Block(string.Format("Running recording {0}", currentRecording)))
                {
                    bool hadFailedSteps = false;
                    // Steps run in order, and the first step that fails ends the run.
                    foreach (RecordingStep step in currentRecording.Steps)
                    {
                        if (ShouldStop)
                        {
                            log.Debug("Received Stop signal. Terminating recording execution.");
                            break;
                        }

                        if (!RunStep(runResults, step))
                        {
                            // A step that returns false because of Stop breaks without setting
                            // hadFailedSteps. Successful then stays true, and OnRunCompleted marks
                            // the result Stopped.
                            if (ShouldStop)
                            {
                                break;
                            }

                            log.ErrorFormat("Step {0} failed. Terminating run.", step);

                            hadFailedSteps = true;
                            break;
                        }
                    }

                    runResults.Successful = !hadFailedSteps;
                }

                if ((IncludePageScreenshots & PageScreenshotMethod.OnRecordingFinish) != PageScreenshotMethod.None)
                {
                    runResults.ScreenshotAfter = GetPageScreenshot();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Unhandled exception occurs during playback Sequence with Guid: {0} and Name: {1}.\nException: {2}",
                                    currentRecording.Guid, currentRecording.Name, ex);

                // Failure details go on the run result. The screenshot goes on the step that was
                // running if one had started, and on the run itself otherwise.
                runResults.Successful = false;
                runResults.FailException = ex;

                if ((IncludePageScreenshots & PageScreenshotMethod.OnFailure) != PageScreenshotMethod.None)
                {
                    if (runResults.CurrentStepResult != null)
                    {
                        runResults.CurrentStepResult.ScreenshotFailure = GetPageScreenshot();
                    }
                    else
                    {
                        runResults.ScreenshotFailure = GetPageScreenshot();
                    }
                }
            }
            finally
            {
                // The order matters. IsRunning is cleared before the event, which releases a
                // waiting Run, and handlers get the result before it is disposed. Setting
                // runResults to null afterwards makes a later Continue only log a warning.
                actionProcessor.EndRun();
                runResults.Finished = true;
                runResults.IsDebugMode = ShouldPause;
                runResults.PlaybackDuration = DateTime.UtcNow - playbackStart;
                IsRunning = false;
                OnRunCompleted(runResults);
                runResults.Dispose();
                runResults = null;
            }
        }

        /// <summary>
        /// Runs every action of one step and rates its duration. It returns false when an action
        /// fails without being ignored, and also when Stop arrives, so callers check ShouldStop to
        /// tell these apart.
        /// </summary>
        private bool RunStep(RunResult results, RecordingStep step)
        {
            OnStepExecutionStarting(step);
            // Resets the processor's per-step state before any action of this step runs.
            actionProcessor.StartNewStep();

            StepResult currentResult = results[step.Guid];

            if (currentResult == null)
            {
                string message = string.Format("Step result for step {0} was not found in results set.", step.Guid);
                log.ErrorFormat(message);
                throw new PlayerException(message);
            }

            results.CurrentStepResult = currentResult;
            currentResult.Executed = true;
            // A new step waits for the browser's ready state again instead of relying on the
            // previous step's.
            wasBrowserAlreadyInCorrectReadyState = false;
            bool isLastActionInStep = false;

            //before step screenshot	
            if ((IncludePageScreenshots & PageScreenshotMethod.OnStepBegin) != PageScreenshotMethod.None)
            {
                currentResult.ScreenshotBefore = GetPageScreenshot();
                currentResult.PageHTML = GetPageHtml();
            }

            //loop all Actions and execute it
            using (log.Block(string.Format("Executing Step {0}", step)))
            {
                bool hadFailedActions = false;
                bool hadIgnoredActionsFailures = false;
                bool stepResultModified = false;

                foreach (ActionBase action in step.Actions)
                {
                    if (ShouldStop)
                    {
                        log.Debug("Received Stop signal. Terminating step execution.");
                        break;
                    }

                    // When a later step follows, the after-step screenshot is taken just before
                    // the step's last action runs. For actions A then B it is taken before B. The
                    // flag stops a second capture at the end; the final step of a recording is
                    // captured after its loop instead.
                    if (step.NextStep != null && action.NextAction == null && (IncludePageScreenshots & PageScreenshotMethod.OnStepFinish) != PageScreenshotMethod.None)
                    {
                        currentResult.ScreenshotAfter = GetPageScreenshot();
                        currentResult.PageHTML = GetPageHtml();
                        isLastActionInStep = true;
                    }

                    //perform Action
                    if (!RunAction(currentResult, action))
                    {
                        // A stop returns at once, with no threshold calculation and no
                        // StepCompleted event.
                        if (ShouldStop)
                        {
                            return false;
                        }

                        log.ErrorFormat("Action {0} failed.", action);

                        // Failure HTML replaces any HTML captured earlier in the step.
                        if ((IncludePageScreenshots & PageScreenshotMethod.OnFailure) != PageScreenshotMethod.None)
                        {
                            currentResult.ScreenshotFailure = GetPageScreenshot();
                            currentResult.PageHTML = GetPageHtml();
                        }

                        // The run is marked unsuccessful even when the failure is ignored below.
                        results.Successful = false;
                        results.IsDebugMode = ShouldPause;

                        // When true, the failure is recorded, the run switches to pause mode so it
                        // halts before the next action, and the loop goes on. When false, the step
                        // fails and the loop ends.
                        if (this.FireEventsForFailedActions)
                        {
                            ShouldPause = true;
                        }
                        else
                        {
                            hadFailedActions = true;
                            break;
                        }

                        hadIgnoredActionsFailures = true;
                    }

                    //debug, send results as needed
                    if (ShouldPause)
                    {
                        log.Debug("Step by step debugging. Sending partial results.");
                        if (hadIgnoredActionsFailures)
                        {
                            stepResultModified = CalculateThresholds(currentResult, hadFailedActions, hadIgnoredActionsFailures);
                        }

                        OnRunCompleted(results);
                    }
                }

                // Otherwise the calculation runs once after the loop; it also runs again here when
                // an early attempt returned false.
                if (!stepResultModified)
                {
                    CalculateThresholds(currentResult, hadFailedActions, hadIgnoredActionsFailures);
                }

                // Only a failure that was not ignored makes the step unsuccessful; an ignored
                // failure keeps it successful while PollingStatus becomes Failed.
                currentResult.Successful = !hadFailedActions;

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Finished step {0} with result: {1}", step, results.CurrentStepResult);
                }
            }

            // After-step capture for the final step, or when the last action was not reached. HTML
            // is kept from a failure if one was captured.
            if (!isLastActionInStep && (IncludePageScreenshots & PageScreenshotMethod.OnStepFinish) != PageScreenshotMethod.None)
            {
                currentResult.ScreenshotAfter = GetPageScreenshot();
                if (currentResult.ScreenshotFailure == null)
                {
                    currentResult.PageHTML = GetPageHtml();
                }
            }

            //end of Step
            if (!ShouldStop)
            {
                OnStepCompleted(currentResult);
            }

            // DoWork ends the run on false.
            return currentResult.Successful;
        }

        /// <summary>
        /// Calculates warning threshold, critical threshold and polling status for the step result.
        /// </summary>
        /// <param name="stepResult">Step result.</param>
        /// <param name="stepFailed">A value indicating whether or not step run has failed.</param>
        /// <returns>Returns true if calculation of warning and critical thresholds and polling status went OK.</returns>
        private bool CalculateThresholds(StepResult stepResult, bool stepFailed, bool wtwFailNotification)
        {
            try
            {
                // wtwFailNotification receives RunStep's ignored-failure flag. Either flag set
                // means PollingStatus.Failed below.
                if (!stepFailed && !wtwFailNotification)
                {
                    // Worked floor: a measured 300 ms becomes 500, while 1200 ms stays 1200.
                    double duration = stepResult.Duration.TotalMilliseconds < MinimumThresholdMiliseconds
                        ? MinimumThresholdMiliseconds
                        : stepResult.Duration.TotalMilliseconds;

                    // The floored duration is stored on the step definition, not on the result.
                    stepResult.Step.StepDuration = TimeSpan.FromMilliseconds(duration);

                    // New thresholds are derived when the step has none yet: status Undefined, or
                    // Failed with both thresholds still zero. Because && binds tighter
                    // than ||, the zero checks apply only to Failed. The run that defines
                    // thresholds is not rated. Example: with 800 ms, WarnMultiplier 1.5 and
                    // WarnMinimum 2, the warning is max(1200, 2000) = 2000 ms. With
                    // CriticalMultiplier 3 and CriticalMinimum 5, the critical is max(2400, 5000)
                    // = 5000 ms. Unset multipliers stay 0, which leaves only the minimums.
                    if (stepResult.Step.PollingStatus == PollingStatus.Undefined || stepResult.Step.PollingStatus == PollingStatus.Failed && stepResult.Step.WarningThreshold.TotalMilliseconds == 0 && stepResult.Step.CriticalThreshold.TotalMilliseconds == 0)
                    {
                        stepResult.Step.WarningThreshold = TimeSpan.FromMilliseconds(Math.Max(duration * WarnMultiplier, WarnMinimum * 1000));
                        stepResult.Step.CriticalThreshold = TimeSpan.FromMilliseconds(Math.Max(duration * CriticalMultiplier, CriticalMinimum * 1000));
                        stepResult.Step.PollingStatus = PollingStatus.Thesholds_Calculated;
                    }
                    else if (stepResult.Duration.TotalMilliseconds >= stepResult.Step.CriticalThreshold.TotalMilliseconds)
                    {
                        stepResult.Step.PollingStatus = PollingStatus.Critical;
                    }
                    else if (stepResult.Duration.TotalMilliseconds >= stepResult.Step.WarningThreshold.TotalMilliseconds && stepResult.Duration.TotalMilliseconds <= stepResult.Step.CriticalThreshold.TotalMilliseconds)
                    {
                        stepResult.Step.PollingStatus = PollingStatus.Warning;
                    }
                    else
                    {
                        stepResult.Step.PollingStatus = PollingStatus.OK;
                    }
                }
                else
                {
                    // Any failure, including one ignored under FireEventsForFailedActions, marks
                    // Failed and leaves the thresholds untouched.
                    stepResult.Step.PollingStatus = PollingStatus.Failed;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, for example from a step result with no Step, is logged at Info
                // level and makes the method return false.
                log.Info("Thresholds calculation", ex);
            }

            return false;
        }

        /// <summary>
        /// Runs one action and fills its result. It returns false on Stop or on a failure that was
        /// not ignored. Exception types not caught below leave this method and RunStep and end the
        /// run in DoWork's catch.
        /// </summary>
        private bool RunAction(StepResult results, ActionBase action)
        {
            //wait for continue if needed
            if (ShouldPause)
            {
                log.Debug("Waiting for run continue signal");
                // Blocks until Continue or Stop opens the gate; the auto-reset closes it again
                // once this wait passes.
                this.pauseWaitHandle.WaitOne();
                log.Debug("Run continue signal received");
            }

            // A stop that arrives while paused returns here without running the action.
            if (ShouldStop)
            {
                return false;
            }

            //before action
            OnActionExecutionStarting(action);

            // Done before the result lookup and any screenshot, for every action that is not
            // skipped by a stop.
            this.browser.BeginNewActionPlayback();
            //perform Action
            ActionResult currentResult = results[action.Guid];

            if (currentResult == null)
            {
                // This exception is not caught here; DoWork's catch records it and ends the run.
                string message = string.Format("Action result for action {0} was not found in results set.", action.Guid);
                log.ErrorFormat(message);
                throw new PlayerException(message);
            }

            results.CurrentActionResult = currentResult;
            currentResult.Executed = true;

            //before action screenshot
            if ((this.IncludePageScreenshots & PageScreenshotMethod.OnActionBegin) != PageScreenshotMethod.None)
            {
                currentResult.ScreenshotBefore = GetPageScreenshot();
            }

            Exception exception = null;

            //perform Action
            using (log.Block(string.Format("Running action {0}", action)))
            {
                try
                {
                    TimeSpan duration = TimeSpan.Zero;

                    // The processor performs the action on the current browser; it also sees the
                    // stop flag through ShouldStop.
                    this.actionProcessor.Process(action);

                    // A stop during processing returns false with the result marked Executed but
                    // with no success or duration set.
                    if (ShouldStop)
                    {
                        return false;
                    }

                    // Only Navigate, and FileDownload with a recorded download, get a measured duration;
                    // every other action reports zero.
                    switch (action.ActionType)
                    {
                        case ActionType.Navigate:
                            duration = this.browser.PageLoadDuration;
                            break;
                        case ActionType.FileDownload:
                            if (this.actionProcessor.LastFileDownloadDescription != null)
                            {
                                duration = this.actionProcessor.LastFileDownloadDescription.DownloadTime;
                            }

                            break;
                    }

                    currentResult.Duration = duration;
                    currentResult.Successful = true;
                }
                catch (global::WatiN.Core.Exceptions.TimeoutException ex)
                {
                    log.Warn("Timeout exception occured during wait for complete in WatiN.", ex);
                    log.Warn("Continue with next action because it will probably pass without issues.");
                    currentResult.Successful = true;
                }
                catch (WatiNException ex)
                {
                    if (action.IgnoreFailure)
                    {
                        log.DebugFormat("Action {0} failed but it's marked with ignoreFailure attribute so failure is ignored. Reason: {1}",
                                          action, ex);
                        currentResult.Successful = true;
                    }
                    else
                    {
                        log.ErrorFormat("Action {0} failed unexpectedly. Reason: {1}", action, ex);
                        exception = new ActionFailedException(action, ex);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    if (action.IgnoreFailure)
                    {
                        log.DebugFormat("Action {0} failed but it's marked with ignoreFailure attribute so failure is ignored. Reason: {1}",
                                          action, ex);

                        currentResult.Successful = true;
                    }
                    else
                    {
                        log.ErrorFormat("Action {0} failed unexpectedly. Reason: {1}", action, ex);
                        exception = new ActionFailedException(action, ex);
                    }
                }
                catch (PlayerException ex)
                {
                    if (action.IgnoreFailure)
                    {
                        log.DebugFormat("Action {0} failed but it's marked with ignoreFailure attribute so failure is ignored. Reason: {1}",
                                        action, ex);

                        currentResult.Successful = true;
                    }
                    else
                    {
                        log.ErrorFormat("Action {0} failed. Reason: {1}", action, ex);
                        exception = ex;

                        //get current location and check if we are on the place we should be
                        if (actionProcessor.StepImplicitNavigationAction != null && ThrowWrongLocationExceptions)
                        {
                            // Reads the field directly, without the lock the Browser property
                            // takes.
                            var internetExplorer = ieBrowser.InternetExplorer as IWebBrowser2;

                            if (internetExplorer != null && !internetExplorer.LocationURL.Equals(actionProcessor.StepImplicitNavigationAction.Url, StringComparison.InvariantCultureIgnoreCase))
                            {
                                exception = new WrongLocationUrlException(this.actionProcessor.StepImplicitNavigationAction, ex);
                            }
                        }

                        exception = new ActionFailedException(action, exception);
                    }
                }

                // Only the paths that set exception mark failure; the ignored and timeout paths
                // leave Successful true.
                if (exception != null)
                {
                    currentResult.Successful = false;
                    currentResult.FailException = exception;
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Finished action {0} with result: {1}", action, currentResult);
                }
            }

            //after action screenshot
            if ((IncludePageScreenshots & PageScreenshotMethod.OnActionFinish) != PageScreenshotMethod.None)
            {
                // Captured for failed actions too, after the failure has been recorded.
                currentResult.ScreenshotAfter = GetPageScreenshot();
            }

            //end of action
            if (!ShouldStop)
            {
                // OnActionCompleted also checks ShouldStop, so a stop raised during the screenshot
                // still suppresses the event.
                OnActionCompleted(currentResult);
            }

            // RunStep decides from this whether the step goes on.
            return currentResult.Successful;
        }

        /// <summary>
        /// Polls the native browser until it is no longer busy and has reached the required ready
        /// state, then waits for its pending requests. The target is COMPLETE, or INTERACTIVE once
        /// a file download has been seen. Other ways out are Stop, a finished download, or staying
        /// in INTERACTIVE or COMPLETE for longer than BrowserCompleteWaitTimeMs.
        /// </summary>
        internal void WaitBrowser()
        {
            using (log.Block("WaitBrowser"))
            {
                // The wrapper's native object must be an InternetExplorer to read Busy and
                // ReadyState; otherwise the wait is skipped.
                var nativeBrowser = Browser.InternetExplorer as InternetExplorer;

                if (nativeBrowser == null)
                {
                    log.Warn("Browser.InternetExplorer is not instance of InternetExplorer. Skipping wait browser.");
                    return;
                }
                
                if(this.browser == null)
                {
                    log.Warn("browser is null. Skipping wait browser.");
                    return;
                }

                tagREADYSTATE waitForState = tagREADYSTATE.READYSTATE_COMPLETE;
                bool didBrowserReachedInteractive = false;
                int browserWaitTimeMs = configuration.BrowserCompleteWaitTimeMs; 
                Stopwatch stopwatch = Stopwatch.StartNew();

                // While Busy is true the loop always goes on. When not busy, it stops at COMPLETE,
                // at the target state, or once the sticky flag is set. For example, not busy in
                // LOADING with the flag clear keeps looping.
                while (!ShouldStop && (nativeBrowser.Busy || (nativeBrowser.ReadyState != waitForState &&
                                      nativeBrowser.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE && 
                                      !wasBrowserAlreadyInCorrectReadyState)))
                {
                    log.DebugFormat("State {0}: Busy: {1} FileDownloadPending: {2}", nativeBrowser.ReadyState.ToString(), nativeBrowser.Busy, this.browser.IsFileDownloadPending);

                    // On the pass after the target switched to INTERACTIVE, a download that is no
                    // longer pending ends the wait.
                    if (waitForState == tagREADYSTATE.READYSTATE_INTERACTIVE && this.browser.IsFileDownloadPending == false)
                    {
                        log.Debug("Getting out of the loop since file download is not pending");
                        break;
                    }

                    // A detected download lowers the target to INTERACTIVE, since such a page may
                    // never reach COMPLETE.
                    if (this.browser.WasFileDownload())
                    {
                        log.Debug("Setting wait state to INTERACTIVE because of file download");
                        waitForState = tagREADYSTATE.READYSTATE_INTERACTIVE;
                        didBrowserReachedInteractive = true;
                    }

                    if (didBrowserReachedInteractive && this.browser.IsFileDownloadPending == false)
                    {
                        log.Debug("Getting out of the loop since file download is already finished");
                        break;
                    }

                    // Pending requests are only listed when debug logging is on and the normal
                    // wait time has passed without a download.
                    if (log.IsDebugEnabled && didBrowserReachedInteractive == false && stopwatch.ElapsedMilliseconds > browserWaitTimeMs)
                    {
                        foreach (var request in this.browser.GetPendingRequests())
                        {
                            log.DebugFormat("Browser is stuck with request: {0}", request);
                        }
                    }

                    // The time limit applies only in INTERACTIVE or COMPLETE. In other states the
                    // loop has no limit of its own and goes on until the state changes or Stop is
                    // called.
                    if (nativeBrowser.ReadyState == tagREADYSTATE.READYSTATE_INTERACTIVE || 
                        nativeBrowser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE)
                    {
                        if (stopwatch.ElapsedMilliseconds > browserWaitTimeMs)
                        {
                            log.DebugFormat("Browser was stuck in READYSTATE_INTERACIVE or READYSTATE_COMPLETE for {0}ms. Continuing execution with this state.", stopwatch.ElapsedMilliseconds);
                            break;
                        }
                    }

                    //check if we are at required ready state from begin but we are busy, wait
                    if (!this.wasBrowserAlreadyInCorrectReadyState)
                    {
                        // Once set, the flag stays on for the rest of the step, and the loop
                        // condition then depends only on Busy.
                        if (nativeBrowser.ReadyState == waitForState || nativeBrowser.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE)
                        {
                            log.DebugFormat("Browser is in required state ({0}) but still busy, wait until it is not busy to move on.", nativeBrowser.ReadyState);
                            this.wasBrowserAlreadyInCorrectReadyState = true;
                        }
                    }

                    // Sleeps for the configured interval, then pumps Windows messages so COM
                    // events for this STA thread are handled during the wait.
                    Thread.CurrentThread.Join(this.configuration.BrowserWaitSleepTimeMs);

                    Application.DoEvents();
                }

                WaitForPendingRequests();

                log.DebugFormat("Exiting WaitBroser with: readystate: {0}, busy: {1}", nativeBrowser.ReadyState, nativeBrowser.Busy);
            }
        }

        /// <summary>
        /// Waits while the browser reports pending requests. The timeout counts from the last
        /// change in the pending set, not from the start of the wait. With a 5000 ms limit and a
        /// last change 6 s ago, it logs the leftovers and returns.
        /// </summary>
        private void WaitForPendingRequests()
        {
            while (!ShouldStop && this.browser.IsRequestPending)
            {
                log.Debug("Waiting for pending requests");
                if ((DateTime.UtcNow - this.browser.LastRequestChange).TotalMilliseconds > this.configuration.PendingRequestsWaitTimeMs)
                {
                    log.WarnFormat("Browser was stuck with pending requests for more than {0}ms.", this.configuration.PendingRequestsWaitTimeMs);
                    foreach (var request in this.browser.GetPendingRequests())
                    {
                        log.WarnFormat("Remaining pending request: {0}", request);
                    }

                    log.Warn("Continue execution without requests above included in page load duration.");
                    return;
                }

                Thread.CurrentThread.Join(this.configuration.BrowserWaitSleepTimeMs);
                Application.DoEvents();

                if (log.IsVerboseEnabled)
                {
                    log.Verbose("=====================================================================");

                    foreach (var request in this.browser.GetPendingRequests())
                    {
                        log.VerboseFormat("Remaining pending request: {0}", request);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are cleared first, so no event reaches subscribers during shutdown. Stop wakes
        /// a paused worker and ends the current run; the terminate signal is then taken when the
        /// worker returns to WaitAny. isInitialized is cleared even when the 10 s join fails.
        /// </summary>
        private void Terminate()
        {
            using (log.Block("Terminating WatiN player"))
            {
                RunCompleted = null;
                StepExecutionStarting = null;
                StepCompleted = null;
                ActionExecutionStarting = null;
                ActionCompleted = null;
                Errored = null;
                BeginPlayback = null;
                EndPlayback = null;
                NewWindowClosed = null;

                Stop();

                terminateWaitHandle.Set();

                const int secondWhenTimeoutOccurs = 10;

                if (!backgroundThread.Join(secondWhenTimeoutOccurs * 1000))
                {
                    log.WarnFormat("Unable to join browser thread after {0} seconds.", secondWhenTimeoutOccurs);
                }

                isInitialized = false;
            }
        }

        /// <summary>
        /// Two attempts, the second after WaitBrowser. Null is returned when both fail, and callers
        /// store it as the screenshot. The stream is disposed once the PageScreenshot has been
        /// built from it.
        /// </summary>
        private PageScreenshot GetPageScreenshot()
        {
            try
            {
                using (var stream = this.browser.GetPageScreenshotStream())
                {
                    return new PageScreenshot(stream);
                }
            }
            catch (Exception ex)
            {
                log.Debug("Unable to get screenshot of page. Retrying after browser wait.", ex);
                try
                {
                    WaitBrowser();
                    
                    using (Stream stream = this.browser.GetPageScreenshotStream())
                    {
                        return new PageScreenshot(stream);
                    }
                }
                catch (Exception ex1)
                {
                    log.Error("Unable to get screenshot of page.", ex1);
                    log.ErrorFormat("Stack trace: {0}", Environment.StackTrace);
                }
            }

            return null;
        }

        /// <summary>
        /// Same two-attempt pattern as the screenshot; null means the source could not be read.
        /// </summary>
        private string GetPageHtml()
        {
            try
            {
                return this.browser.DocumentSource;
            }
            catch (Exception ex)
            {
                log.Debug("Unable to get source of page. Retrying after browser wait.", ex);
                try
                {
                    WaitBrowser();
                    return this.browser.DocumentSource;
                }
                catch (Exception ex1)
                {
                    log.Error("Unable to get source of page.", ex1);
                    log.ErrorFormat("Stack trace: {0}", Environment.StackTrace);
                }
            }

            return null;
        }


        #endregion

        #region IDisposable Members

        /// <summary>
        /// SuppressFinalize stops the finalizer from calling Dispose(false) again later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // disposed becomes true even on the finalizer path, which does nothing else. The
            // handles are closed only after Terminate has signalled the worker and tried to join
            // it. Without Init there is no worker and no handle.
            if (!this.disposed)
            {
                if (disposing && this.isInitialized)
                {
                    Terminate();

                    this.runWaitHandle.Close();
                    this.terminateWaitHandle.Close();
                    this.runEndedSignalHandle.Close();
                    this.pauseWaitHandle.Close();
                }
            }

            // Set on every path, including the finalizer path and a player that was never
            // initialized.
            this.disposed = true;
        }

        #endregion

        #region ISynchronizeInvoke Members

        /// <summary>
        /// These members let the player serve as the fallback eventTarget. InvokeRequired reports
        /// false, and the invoke methods return null without running the delegate.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return null;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return null;
        }

        public object Invoke(Delegate method, object[] args)
        {
            return null;
        }

        public bool InvokeRequired
        {
            get { return false; }
        }

        #endregion
    }
}
