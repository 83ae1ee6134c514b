/*
 * Builds a chosen subset of specialised browser event processors from a set of flags and presents
 * them to callers as one processor. The constructor creates each selected processor, passing it
 * this facade and the shared browser. RegisterEvents then hooks each processor to the browser and
 * subscribes to its events. Each incoming event is re-raised from this object, so callers
 * subscribe once here whatever the flag set. Calls and queries are routed to the one processor
 * that owns them; when that processor was not selected, methods do nothing and queries return a
 * fixed neutral value.
 */
using System;
using System.Collections.Generic;
using ValteMex.SEUM.Browser.Events;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using csExWB;
using AuthenticateEventArgs = ValteMex.SEUM.Browser.Events.AuthenticateEventArgs;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// Implements IEventProcessor itself, so a caller can treat the whole bundle like any single
    /// processor. The same RegisterEvents, UnregisterEvents and ActionPerformed contract applies to
    /// it.
    /// </summary>
    internal class EventProcessor : IEventProcessor, IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) on every call, including the finalizer path. Repeated calls
        /// therefore skip the managed clean-up.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Holds only the processors chosen by the constructor flags, in the order they were
        /// created. RegisterEvents and UnregisterEvents walk this list, so that order is also the
        /// order in which the inner processors register and unregister.
        /// </summary>
        private readonly List<IEventProcessor> eventProcessors;
        /// <summary>
        /// Each typed field below stays null unless its flag was passed to the constructor. Every
        /// member that uses one checks it for null first, and that check is what lets a partial
        /// flag set work.
        /// </summary>
        private readonly UserInputEventProcessor inputEventProcessor;
        private readonly BrowserEventProcessor browserEventProcessor;
        private readonly FileDownloadProcessor fileDownloadProcessor;
        private readonly AuthenticationEventProcessor authenticationEventProcessor;
        private readonly DialogsEventProcessor dialogsEventProcessor;
        private readonly WindowHandlingEventProcessor windowHandlingEventProcessor;
        private readonly FileUploadEventProcessor fileUploadEventProcessor;

        /// <summary>
        /// registerEventProcessors is a bit set, tested one flag at a time. For example, UserInput
        /// | Dialogs creates only the input and dialog processors, leaving the other five fields
        /// null and the list with two entries. A value of zero creates none, which leaves every
        /// call a no-op and every query at its default.
        /// </summary>
        public EventProcessor(SEUMWebBrowser browser, EventProcessorType registerEventProcessors)
        {
            // The list is created before any flag test, so it is never null, even when no flag
            // matches.
            eventProcessors = new List<IEventProcessor>();
            // A non-zero AND result means the flag is present, whatever other bits are set
            // alongside it.
            if ((registerEventProcessors & EventProcessorType.UserInput) != 0)
            {
                // Each processor receives this facade as well as the browser, so it can reach back
                // to the shared coordinator.
                inputEventProcessor = new UserInputEventProcessor(this, browser);
                eventProcessors.Add(inputEventProcessor);
            }
            if ((registerEventProcessors & EventProcessorType.BrowserEvents) != 0)
            {
                browserEventProcessor = new BrowserEventProcessor(this, browser);
                eventProcessors.Add(browserEventProcessor);
            }
            if ((registerEventProcessors & EventProcessorType.FileDownload) != 0)
            {
                fileDownloadProcessor = new FileDownloadProcessor(this, browser);
                eventProcessors.Add(fileDownloadProcessor);
            }
            if ((registerEventProcessors & EventProcessorType.Authentication) != 0)
            {
                authenticationEventProcessor = new AuthenticationEventProcessor(this, browser);
                eventProcessors.Add(authenticationEventProcessor);
            }
            if ((registerEventProcessors & EventProcessorType.Dialogs) != 0)
            {
                dialogsEventProcessor = new DialogsEventProcessor(this, browser);
                eventProcessors.Add(dialogsEventProcessor);
            }
            if ((registerEventProcessors & EventProcessorType.WindowHandling) != 0)
            {
                windowHandlingEventProcessor = new WindowHandlingEventProcessor(this, browser);
                eventProcessors.Add(windowHandlingEventProcessor);
            }
            if ((registerEventProcessors & EventProcessorType.FileUpload) != 0)
            {
                fileUploadEventProcessor = new FileUploadEventProcessor(this,browser);
                eventProcessors.Add(fileUploadEventProcessor);
            }
        }

        // ReSharper disable once InconsistentNaming
        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;

        /// <summary>
        /// Raised only when the browser events processor exists and RegisterEvents has run.
        /// </summary>
        public event EventHandler<EventArgs<BrowserRequest>> BrowserRequestUpdated;

        /// <summary>
        /// The integer payload is passed through unchanged from the browser events processor.
        /// </summary>
        public event EventHandler<EventArgs<int>> NavigateError;

        public event EventHandler<AuthenticateEventArgs> AuthenticationRequested;

        public event EventHandler<DialogEventArgs> DialogDisplayed;

        public event EventHandler<FileDownloadEventArgs> FileDownloadRequested;

        public event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadStart;

        public event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadEnd;

        public event EventHandler<EventArgs<int>> FileDownloadProgress;

        public event EventHandler PageProcessingStart;

        public event EventHandler PageProcessingEnd;

        public event EventHandler<NewWindowEventArgs> NewWindow;

        public event EventHandler<EventArgs<string>> CloseWindow;

        /// <summary>
        /// Uses the browser control's own key-down delegate type rather than EventHandler. Its
        /// relay below also behaves differently from the other relays.
        /// </summary>
        public event WBKeyDownEventHandler WBKeyDown;

        public event EventHandler FileUploadSelectionStart;

        public event EventHandler<EventArgs<FileUploadEventArgs>> FileUploadSelectionEnd;

        public event EventHandler<EventArgs<FileUploadDescription>> FileUploadBackupStart;

        public event EventHandler<EventArgs<FileUploadDescription>> FileUploadBackupEnd;

        public event EventHandler<EventArgs<int>> FileUploadBackupProgress;

        // ReSharper restore InconsistentNaming

        internal IEnumerable<ElementIdentification> ClickAwareElements
        {
            // Returns a new empty array when input handling was not selected, so callers can
            // enumerate the result without a null check.
            get { return inputEventProcessor == null ? new ElementIdentification[0] : inputEventProcessor.ClickAwareElements; }
            // When no input processor exists, the assigned value is dropped, and a later get
            // returns an empty array, not what was set.
            set
            {
                if (inputEventProcessor != null)
                {
                    inputEventProcessor.ClickAwareElements = value;
                }
            }
        }

        /// <summary>
        /// Behaves the same as ClickAwareElements: the value is forwarded to the input processor,
        /// or an empty array is returned and assignments are ignored when that processor is absent.
        /// </summary>
        internal IEnumerable<ElementIdentification> PossibleClickAwareElements
        {
            get { return inputEventProcessor == null ? new ElementIdentification[0] : inputEventProcessor.PossibleClickAwareElements; }
            set
            {
                if (inputEventProcessor != null)
                {
                    inputEventProcessor.PossibleClickAwareElements = value;
                }
            }
        }

        /// <summary>
        /// Reads false and ignores assignments when browser event handling was not selected, so a
        /// set of true then a get can still return false.
        /// </summary>
        internal bool AllowMixedContent
        {
            get { return browserEventProcessor != null && browserEventProcessor.AllowMixedContent; }
            set
            {
                if (browserEventProcessor != null)
                {
                    browserEventProcessor.AllowMixedContent = value;
                }
            }
        }

        /// <summary>
        /// TimeSpan.Zero stands for no browser events processor. A zero value can therefore mean
        /// either an instant load or no tracking at all.
        /// </summary>
        internal TimeSpan PageLoadDuration
        {
            get { return browserEventProcessor == null ? TimeSpan.Zero : browserEventProcessor.PageLoadDuration; }
        }

        /// <summary>
        /// DateTime.MinValue is returned when there is no browser events processor. Callers
        /// comparing times will see it as older than any real request change.
        /// </summary>
        internal DateTime LastRequestChange
        {
            get { return browserEventProcessor == null ? DateTime.MinValue : browserEventProcessor.LastRequestChange; }
        }

        /// <summary>
        /// Each call adds another subscription for every handler below. Calling it twice without
        /// UnregisterEvents in between makes each event reach subscribers twice, which is why
        /// ReregisterEvents unregisters first.
        /// </summary>
        public void RegisterEvents()
        {
            // Every selected processor registers itself and has its ActionPerformed routed into
            // the one shared relay. This is the single event every processor type raises.
            foreach (var eventProcessor in eventProcessors)
            {
                eventProcessor.RegisterEvents();
                // The subscription comes after the inner registration, so any action the processor
                // raises during its own RegisterEvents call is not relayed.
                eventProcessor.ActionPerformed += eventProcessor_ActionPerformed;
            }
            // The remaining events exist only on particular processor types, so each group is
            // wired only when its processor was created.
            if (browserEventProcessor != null)
            {
                browserEventProcessor.BrowserRequestUpdated += browserEventProcessor_BrowserRequestUpdated;
                browserEventProcessor.NavigateError += browserEventProcessor_NavigateError;
            }
            if (authenticationEventProcessor != null)
            {
                authenticationEventProcessor.AuthenticationRequested += authenticationEventProcessor_AuthenticationRequested;
            }
            if (dialogsEventProcessor != null)
            {
                dialogsEventProcessor.DialogDisplayed += dialogsEventProcessor_DialogDisplayed;
            }
            if (fileDownloadProcessor != null)
            {
                fileDownloadProcessor.FileDownloadStart += fileDownloadProcessor_FileDownloadStart;
                fileDownloadProcessor.FileDownloadRequested += fileDownloadProcessor_FileDownloadRequested;
                fileDownloadProcessor.FileDownloadProgress += fileDownloadProcessor_FileDownloadProgress;
                fileDownloadProcessor.FileDownloadEnd += fileDownloadProcessor_FileDownloadEnd;
            }
            if (inputEventProcessor != null)
            {
                inputEventProcessor.PageProcessingStart += inputEventProcessor_PageProcessingStart;
                inputEventProcessor.PageProcessingEnd += inputEventProcessor_PageProcessingEnd;
                inputEventProcessor.WBKeyDown += inputEventProcessor_WBKeyDown;
            }
            if (windowHandlingEventProcessor != null)
            {
                windowHandlingEventProcessor.NewWindow += windowHandlingEventProcessor_NewWindow;
                windowHandlingEventProcessor.CloseWindow += windowHandlingEventProcessor_CloseWindow;
            }
            if (fileUploadEventProcessor != null)
            {
                fileUploadEventProcessor.FileUploadSelectionStart += fileUploadEventProcessor_FileUploadSelectionStart;
                fileUploadEventProcessor.FileUploadSelectionEnd += fileUploadEventProcessor_FileUploadSelectionEnd;
                fileUploadEventProcessor.FileUploadBackupStart += fileUploadEventProcessor_FileUploadBackupStart;
                fileUploadEventProcessor.FileUploadBackupEnd += fileUploadEventProcessor_FileUploadBackupEnd;
                fileUploadEventProcessor.FileUploadBackupProgress += fileUploadEventProcessor_FileUploadBackupProgress;
            }
        }

        /// <summary>
        /// Mirrors RegisterEvents in the same order. Removing a handler that was never added is a
        /// no-op in C#, so calling this before RegisterEvents does no harm.
        /// </summary>
        public void UnregisterEvents()
        {
            foreach (var eventProcessor in eventProcessors)
            {
                // Each inner processor unhooks itself from the browser before its action relay is
                // detached.
                eventProcessor.UnregisterEvents();
                eventProcessor.ActionPerformed -= eventProcessor_ActionPerformed;
            }
            if (browserEventProcessor != null)
            {
                browserEventProcessor.BrowserRequestUpdated -= browserEventProcessor_BrowserRequestUpdated;
                browserEventProcessor.NavigateError -= browserEventProcessor_NavigateError;
            }
            if (authenticationEventProcessor != null)
            {
                authenticationEventProcessor.AuthenticationRequested -= authenticationEventProcessor_AuthenticationRequested;
            }
            if (dialogsEventProcessor != null)
            {
                dialogsEventProcessor.DialogDisplayed -= dialogsEventProcessor_DialogDisplayed;
            }
            if (fileDownloadProcessor != null)
            {
                fileDownloadProcessor.FileDownloadStart -= fileDownloadProcessor_FileDownloadStart;
                fileDownloadProcessor.FileDownloadRequested -= fileDownloadProcessor_FileDownloadRequested;
                fileDownloadProcessor.FileDownloadProgress -= fileDownloadProcessor_FileDownloadProgress;
                fileDownloadProcessor.FileDownloadEnd -= fileDownloadProcessor_FileDownloadEnd;
            }
            if (inputEventProcessor != null)
            {
                inputEventProcessor.PageProcessingStart -= inputEventProcessor_PageProcessingStart;
                inputEventProcessor.PageProcessingEnd -= inputEventProcessor_PageProcessingEnd;
                inputEventProcessor.WBKeyDown -= inputEventProcessor_WBKeyDown;
            }
            if (windowHandlingEventProcessor != null)
            {
                windowHandlingEventProcessor.NewWindow -= windowHandlingEventProcessor_NewWindow;
                windowHandlingEventProcessor.CloseWindow -= windowHandlingEventProcessor_CloseWindow;
            }
            if (fileUploadEventProcessor != null)
            {
                fileUploadEventProcessor.FileUploadSelectionStart -= fileUploadEventProcessor_FileUploadSelectionStart;
                fileUploadEventProcessor.FileUploadSelectionEnd -= fileUploadEventProcessor_FileUploadSelectionEnd;
                fileUploadEventProcessor.FileUploadBackupStart -= fileUploadEventProcessor_FileUploadBackupStart;
                fileUploadEventProcessor.FileUploadBackupEnd -= fileUploadEventProcessor_FileUploadBackupEnd;
                fileUploadEventProcessor.FileUploadBackupProgress -= fileUploadEventProcessor_FileUploadBackupProgress;
            }
        }

        /// <summary>
        /// Unregistering first keeps subscriptions from piling up: one register/unregister pair
        /// cancels out, and the new RegisterEvents leaves exactly one subscription per handler.
        /// </summary>
        public void ReregisterEvents()
        {
            UnregisterEvents();
            RegisterEvents();
        }

        /// <summary>
        /// Only the input processor deals with element registration. Without it, the element is
        /// silently ignored.
        /// </summary>
        public void RegisterElement(mshtml.IHTMLElement element, EventType eventType)
        {
            if (inputEventProcessor != null)
            {
                inputEventProcessor.RegisterElement(element, eventType);
            }
        }

        /// <summary>
        /// Forwarded unchanged to the authentication processor. When authentication was not
        /// selected, the call has no effect and reports nothing back.
        /// </summary>
        public void AddOneTimeAuthenticationDialogHandler(string username, string password, bool cancel)
        {
            if (authenticationEventProcessor != null)
            {
                authenticationEventProcessor.AddOneTimeAuthenticationDialogHandler(username, password, cancel);
            }
        }

        /// <summary>
        /// The result value is passed straight to the dialogs processor. No dialog handler is added
        /// when that processor is absent.
        /// </summary>
        public void AddOneTimeDialogHandler(int result)
        {
            if (dialogsEventProcessor != null)
            {
                dialogsEventProcessor.AddOneTimeDialogHandler(result);
            }
        }

        /// <summary>
        /// Both the add and remove calls for the permanent handler are no-ops without the dialogs
        /// processor, so they stay safe to pair on any flag set.
        /// </summary>
        public void AddPermanentSimpleDialogHandler()
        {
            if (dialogsEventProcessor != null)
            {
                dialogsEventProcessor.AddPermanentSimpleDialogHandler();
            }
        }

        public void RemovePermanentSimpleDialogHandler()
        {
            if (dialogsEventProcessor != null)
            {
                dialogsEventProcessor.RemovePermanentSimpleDialogHandler();
            }
        }

        /// <summary>
        /// Gathers up to two actions from the input processor and returns them in a fixed order:
        /// the text-write action first, then the delayed possible-click action. The result can hold
        /// zero, one or two items.
        /// </summary>
        public IEnumerable<ActionBase> GetPendingActions()
        {
            if (inputEventProcessor == null)
            {
                return new ActionBase[0];
            }
            
            // A fresh list is built on each call. Callers get their own collection and never the
            // processor's internal state.
            var result = new List<ActionBase>();
            // Both values are fetched before either is checked, so both getters run on every call,
            // even when the first returns null.
            var actionTextWrite = inputEventProcessor.GetActionTextWrite();
            var possibleClickAction = inputEventProcessor.GetDelayedPossibleClickAction();
            // A null from either getter means no pending action of that kind and is left out. If
            // both are null, the result is an empty list rather than null.
            if (actionTextWrite != null)
            {
                result.Add(actionTextWrite);
            }
            if (possibleClickAction != null)
            {
                result.Add(possibleClickAction);
            }
            return result;
        }

        /// <summary>
        /// False when there is no browser events processor, so a wait on this property ends at once
        /// in that case.
        /// </summary>
        public bool IsRequestPending
        {
            get { return browserEventProcessor != null && browserEventProcessor.IsRequestPending; }
        }

        /// <summary>
        /// An empty array, not null, is returned without a browser events processor.
        /// </summary>
        public IEnumerable<BrowserRequest> GetPendingRequests()
        {
            return browserEventProcessor == null ? new BrowserRequest[] { } : browserEventProcessor.GetPendingRequests();
        }

        /// <summary>
        /// Clears per-page state through NewPage before setting the flag. Every explicit-navigation
        /// change therefore also resets input, download and window tracking, even when the browser
        /// events processor is absent.
        /// </summary>
        public void SetExplicitNavigation(bool isExplicit)
        {
            // Runs even when browserEventProcessor is null, so the clearing happens whether or not
            // the flag can be stored.
            NewPage();
            if (browserEventProcessor != null)
            {
                browserEventProcessor.SetExplicitNavigation(isExplicit);
            }
        }

        /// <summary>
        /// Writes two inverse flags. For newWindow = true, explicit navigation becomes false and
        /// LastActionCanCauseNavigation becomes true; for false it is the other way round.
        /// </summary>
        public void SetNewWindowNavigation(bool newWindow)
        {
            // This call runs NewPage and its Clear calls before the input flag is assigned. The
            // assignment below is the last step and is not followed by any clearing in this
            // method.
            SetExplicitNavigation(!newWindow);
            if (inputEventProcessor != null)
            {
                // This property's setter exists on the input processor, but the facade itself
                // exposes only a getter for it.
                inputEventProcessor.LastActionCanCauseNavigation = newWindow;
            }
        }

        /// <summary>
        /// Only the input, file download and window handling processors are cleared. Browser,
        /// authentication, dialog and upload processors keep their state across pages.
        /// </summary>
        public void NewPage()
        {
            if (inputEventProcessor != null)
            {
                inputEventProcessor.Clear();
            }
            if (fileDownloadProcessor != null)
            {
                fileDownloadProcessor.Clear();
            }
            if (windowHandlingEventProcessor != null)
            {
                windowHandlingEventProcessor.Clear();
            }
        }

        /// <summary>
        /// Clears only window handling. Input and download state from the previous page stay in
        /// place, unlike with NewPage.
        /// </summary>
        public void BeginNewActionPlayback()
        {
            if (windowHandlingEventProcessor != null)
            {
                windowHandlingEventProcessor.Clear();
            }
        }

        /// <summary>
        /// Both AttachToEvents overloads act only through the input processor and return early
        /// without it.
        /// </summary>
        public void AttachToEvents()
        {
            if (inputEventProcessor == null)
            {
                return;
            }
            inputEventProcessor.AttachToEvents();
        }

        /// <summary>
        /// Takes the native IWebBrowser2 from the browser control's interop types and passes it on
        /// unchanged.
        /// </summary>
        public void AttachToEvents(IfacesEnumsStructsClasses.IWebBrowser2 nativeBrowser)
        {
            if (inputEventProcessor == null)
            {
                return;
            }
            inputEventProcessor.AttachToEvents(nativeBrowser);
        }

        /// <summary>
        /// Delegated to the input processor, which also produces the delayed possible-click action
        /// read by GetPendingActions.
        /// </summary>
        public void TryDelayedAction()
        {
            if (inputEventProcessor == null)
            {
                return;
            }
            inputEventProcessor.TryDelayedAction();
        }

        /// <summary>
        /// Reads false when there is no input processor. It is set only through
        /// SetNewWindowNavigation.
        /// </summary>
        public bool LastActionCanCauseNavigation
        {
            get { return inputEventProcessor != null && inputEventProcessor.LastActionCanCauseNavigation; }
        }

        public bool AnyActionPerformed
        {
            get { return inputEventProcessor != null && inputEventProcessor.AnyActionPerformed; }
        }

        /// <summary>
        /// Null means either that no download was recorded or that download handling was not
        /// selected. The two cases are indistinguishable here.
        /// </summary>
        public FileDownloadDescription LastFileDownload
        {
            get { return fileDownloadProcessor == null ? null : fileDownloadProcessor.LastFileDownload; }
        }

        /// <summary>
        /// False whenever the download processor is absent, matching LastFileDownload returning
        /// null.
        /// </summary>
        public bool WasFileDownload
        {
            get { return fileDownloadProcessor != null && fileDownloadProcessor.WasFileDownload; }
        }

        /// <summary>
        /// maxDownloadSize is nullable and forwarded as is, so null passes through to the processor
        /// rather than being replaced here.
        /// </summary>
        public void SetFileDownload(bool doDownload, long? maxDownloadSize)
        {
            if (fileDownloadProcessor == null)
            {
                return;
            }
            fileDownloadProcessor.SetFileDownload(doDownload, maxDownloadSize);
        }

        /// <summary>
        /// Without a download processor nothing can be pending, so this reads false and waits on it
        /// end immediately.
        /// </summary>
        public bool IsFileDownloadPending
        {
            get { return fileDownloadProcessor != null && fileDownloadProcessor.IsFileDownloadPending; }
        }

        /// <summary>
        /// A no-op without the download processor. There is then no download to cancel.
        /// </summary>
        public void CancelFileDownload()
        {
            if (fileDownloadProcessor == null)
            {
                return;
            }
            fileDownloadProcessor.CancelFileDownload();
        }

        /// <summary>
        /// Internal, unlike the other upload calls. It takes the page's file input element and is
        /// dropped when upload handling was not selected.
        /// </summary>
        internal void NotifyFileUploadRequested(mshtml.IHTMLInputFileElement fileInputElement)
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.NotifyFileUploadRequested(fileInputElement);
        }

        /// <summary>
        /// Passes the chosen full name to the upload processor. Nothing is recorded when that
        /// processor is absent.
        /// </summary>
        public void OnFileUploadSelectionEnd(string fullname)
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.OnFileUploadSelectionEnd(fullname);
        }

        /// <summary>
        /// Selection end and selection cancel are separate calls, and both are routed only to the
        /// upload processor.
        /// </summary>
        public void OnCancelFileUploadSelection()
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.OnCancelFileUploadSelection();
        }

        /// <summary>
        /// The pause, continue and stop calls for the upload backup each forward one-to-one. Each
        /// returns silently when upload handling was not selected.
        /// </summary>
        public void PauseFileUploadBackup()
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.PauseFileUploadBackup();
        }

        public void ContinueFileUploadBackup()
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.ContinueFileUploadBackup();
        }

        public void StopFileUploadBackup()
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.StopFileUploadBackup();
        }

        /// <summary>
        /// backupFullName is passed through unchanged to the upload processor's watcher.
        /// </summary>
        public void StartFileUploadDialogWatcher(string backupFullName)
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.StartFileUploadDialogWatcher(backupFullName);
        }

        /// <summary>
        /// Returns at once when there is no upload processor. Callers blocking on it therefore do
        /// not wait in that case.
        /// </summary>
        public void WaitUntilFileUploadDialogIsClosed()
        {
            if (fileUploadEventProcessor == null)
            {
                return;
            }
            fileUploadEventProcessor.WaitUntilFileUploadDialogIsClosed();
        }

        /// <summary>
        /// Every inner processor's actions pass through this one handler. Subscribers see the
        /// facade as the sender whichever processor produced the action, while the event arguments
        /// are passed on as is.
        /// </summary>
        private void eventProcessor_ActionPerformed(object sender, EventArgs<ActionBase> e)
        {
            // The null check skips raising when nothing has subscribed to the outer event.
            // Invoking a null delegate would throw.
            if (ActionPerformed != null)
            {
                ActionPerformed(this, e);
            }
        }

        private void browserEventProcessor_BrowserRequestUpdated(object sender, EventArgs<BrowserRequest> e)
        {
            if (BrowserRequestUpdated != null)
            {
                BrowserRequestUpdated(this, e);
            }
        }

        private void browserEventProcessor_NavigateError(object sender, EventArgs<int> e)
        {
            if (NavigateError != null)
            {
                NavigateError(this, e);
            }
        }

        private void authenticationEventProcessor_AuthenticationRequested(object sender, AuthenticateEventArgs e)
        {
            if (AuthenticationRequested != null)
            {
                AuthenticationRequested(this, e);
            }
        }

        private void dialogsEventProcessor_DialogDisplayed(object sender, DialogEventArgs e)
        {
            if (DialogDisplayed != null)
            {
                DialogDisplayed(this, e);
            }
        }

        private void fileDownloadProcessor_FileDownloadEnd(object sender, EventArgs<FileDownloadDescription> e)
        {
            if (FileDownloadEnd != null)
            {
                FileDownloadEnd(this, e);
            }
        }

        private void fileDownloadProcessor_FileDownloadProgress(object sender, EventArgs<int> e)
        {
            if (FileDownloadProgress != null)
            {
                FileDownloadProgress(this, e);
            }
        }

        private void fileDownloadProcessor_FileDownloadRequested(object sender, FileDownloadEventArgs e)
        {
            if (FileDownloadRequested != null)
            {
                FileDownloadRequested(this, e);
            }
        }

        private void fileDownloadProcessor_FileDownloadStart(object sender, EventArgs<FileDownloadDescription> e)
        {
            if (FileDownloadStart != null)
            {
                FileDownloadStart(this, e);
            }
        }

        private void inputEventProcessor_PageProcessingEnd(object sender, System.EventArgs e)
        {
            if (PageProcessingEnd != null)
            {
                PageProcessingEnd(this, e);
            }
        }

        private void inputEventProcessor_PageProcessingStart(object sender, System.EventArgs e)
        {
            if (PageProcessingStart != null)
            {
                PageProcessingStart(this, e);
            }
        }

        /// <summary>
        /// Unlike every other relay here, this one passes the inner sender through instead of this
        /// facade.
        /// </summary>
        private void inputEventProcessor_WBKeyDown(object sender, WBKeyDownEventArgs e)
        {
            if (WBKeyDown != null)
            {
                // Subscribers to WBKeyDown therefore receive the input processor, or whatever it
                // passed as sender, and not the EventProcessor.
                WBKeyDown(sender, e);
            }
        }

        private void windowHandlingEventProcessor_NewWindow(object sender, NewWindowEventArgs e)
        {
            if (NewWindow != null)
            {
                NewWindow(this, e);
            }
        }

        /// <summary>
        /// Relays the string payload of a closing window unchanged, with the facade as sender.
        /// </summary>
        private void windowHandlingEventProcessor_CloseWindow(object sender, EventArgs<string> e)
        {
            if (CloseWindow != null)
            {
                CloseWindow(this,e);
            }
        }

        private void fileUploadEventProcessor_FileUploadSelectionStart(object sender, System.EventArgs e)
        {
            if (FileUploadSelectionStart != null)
            {
                FileUploadSelectionStart(this, e);
            }
        }

        private void fileUploadEventProcessor_FileUploadSelectionEnd(object sender, EventArgs<FileUploadEventArgs> e)
        {
            if (FileUploadSelectionEnd != null)
            {
                FileUploadSelectionEnd(this, e);
            }
        }

        private void fileUploadEventProcessor_FileUploadBackupStart(object sender, EventArgs<FileUploadDescription> e)
        {
            if (FileUploadBackupStart != null)
            {
                FileUploadBackupStart(this, e);
            }
        }

        private void fileUploadEventProcessor_FileUploadBackupEnd(object sender, EventArgs<FileUploadDescription> e)
        {
            if (FileUploadBackupEnd != null)
            {
                FileUploadBackupEnd(this, e);
            }
        }

        private void fileUploadEventProcessor_FileUploadBackupProgress(object sender, EventArgs<int> e)
        {
            if (FileUploadBackupProgress != null)
            {
                FileUploadBackupProgress(this, e);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Runs the managed clean-up path once and then stops the finalizer from calling
        /// Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the resource.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the input processor is disposed here. The other six processors get no disposal call
        /// from this method.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (inputEventProcessor != null)
                    {
                        // Reached only on the first call with disposing true. Later calls find
                        // disposed already set and skip this.
                        inputEventProcessor.Dispose();
                    }
                }
            }
            // Set after the check on every path, including the finalizer's Dispose(false). A
            // finalized instance therefore never runs the managed branch.
            disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization. With
        /// disposing false it disposes nothing and only marks the instance as disposed.
        /// </summary>
        ~EventProcessor()
        {
            Dispose(false);
        }

        #endregion
    }
}
