/*
 * Plays back recorded user actions in Internet Explorer through WatiN, acting as a visitor:
 * Process takes one action, first gives the next action a look-forward pass when it is a
 * navigation, dialog, download, authentication or upload, so that handlers are set up before the
 * current action triggers them, then runs the matching Visit overload and finally waits for the
 * browser unless a visit asked to skip that wait. Element actions locate their target through
 * SetActiveElement and FindElement, which reuse the last found element while its identification
 * matches and its DOM reference is still valid. Text writes, deletes and key presses change the
 * field value in managed code and fire synthetic key events, tracking a caret position between
 * actions. SetIEBrowser must be called before any element action, because it creates the lookup
 * helper. The stop flag is lock-guarded so another thread can cut waits and searches short.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ValteMex.Logging;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.SEUM.Common.Helpers;
using ValteMex.SEUM.Player.WatiN.Configuration;
using WatiN.Core;
using WatiN.Core.Native.InternetExplorer;

namespace ValteMex.SEUM.Player.WatiN
{
    /// <summary>
    /// Each action's Accept calls back into one of the Visit overloads below. A single instance
    /// keeps element, caret, dialog and download state from one action to the next across a run.
    /// </summary>
    internal class ActionProcessor : IActionVisitor
    {
        /// <summary>
        /// Supplies every timing used here: the poll interval BrowserWaitSleepTimeMs, plus the
        /// limits for element search, file download and access-denied retries.
        /// </summary>
        private readonly PlayerConfiguration configuration = PlayerConfiguration.Instance;
        private static readonly Log log = new Log();

        /// <summary>
        /// Compared with ActionHandleDialog.Result. For a before-unload dialog with this result,
        /// the current action is skipped instead of registering a handler.
        /// </summary>
        private const int CANCELLED_DIALOG = 2;
        /// <summary>
        /// Key codes passed as the keyCode argument of the synthetic key events that ActionKeyPress
        /// fires for {BACKSPACE}, {DEL} and {ENTER}.
        /// </summary>
        private const int BACKSPACE_KEYCODE = 8;
        private const int DELETE_KEYCODE = 46;
        private const int RETURN_KEYCODE = 13;
        private readonly WatiNPlayer player;
        /// <summary>
        /// Guards shouldStop, because ShouldStop can be set from a thread other than the one
        /// running playback.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Wrapper used for navigation status, dialog and authentication handlers, downloads,
        /// upload watching and the window handle. ieBrowser is the WatiN object used for DOM access
        /// and navigation.
        /// </summary>
        private IBrowser browser;
        private IE ieBrowser;

        /// <summary>
        /// Index into the active field's text where {BACKSPACE}, {DEL} and {ENTER} take effect. A
        /// text write sets it to the end of the written text, and the ActiveElement setter resets
        /// it to 0 when the element changes.
        /// </summary>
        private int caretPosition;
        private Element activeElement;
        /// <summary>
        /// Set by a mouse-over action, so that moving to another active element first fires
        /// onmouseout on the element left behind.
        /// </summary>
        private bool isMouseOver;
        /// <summary>
        /// Identification the current activeElement was found with. SetActiveElement compares
        /// against it to decide whether to reuse the element.
        /// </summary>
        private ElementIdentification activeElementIdentification;

        /// <summary>
        /// Set during the look-forward pass of a cancelled before-unload dialog. Process then
        /// returns early once, without running the current action, and clears the flag.
        /// </summary>
        private bool skipActionToPreventOnBeforeUnloadEvent;
        private bool shouldStop;
        /// <summary>
        /// True when SetBrowser received a browser while a download was armed. After a successful
        /// download verification that window is closed and the flag is cleared.
        /// </summary>
        private bool isNewWindowFileDownloadBrowser;
        /// <summary>
        /// Reset at the start of each Process call. Navigation sets it because it has already
        /// waited, and closing a window sets it because there is nothing left to wait for.
        /// </summary>
        private bool skipWaitForBrowser;
        /// <summary>
        /// Null until SetIEBrowser runs, and replaced each time it runs.
        /// </summary>
        private FindElementHelper findElementHelper;

        public ActionProcessor(WatiNPlayer player)
        {
            this.player = player;
        }

        /// <summary>
        /// Gets or sets value indicating whether player should stop playback when possible and return immediately if it is waiting for some event before.
        /// </summary>
        public bool ShouldStop
        {
            // Reads under the same lock the setter uses, so a stop request from another thread is
            // seen by the polling loops.
            get
            {
                lock (syncRoot)
                {
                    return shouldStop;
                }
            }

            set
            {
                // Besides storing the flag, this raises the find helper's stop flag, so an element
                // search already in progress can end early.
                lock (syncRoot)
                {
                    shouldStop = value;
                    if (findElementHelper != null)
                    {
                        findElementHelper.ShouldStop = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets current saved implicit navigation. It is set to NULL in StartNewStep method.
        /// </summary>
        internal ActionNavigate StepImplicitNavigationAction { get; set; }

        /// <summary>
        /// Gets or sets current file download action. It is set in look forward execution of file download action and set to NULL when the file download action itself is processed. Therefore it has value only when a file download is being prepared.
        /// </summary>
        private ActionFileDownload FileDownloadActionInProgress { get; set; }

        /// <summary>
        /// Gets or sets last file download description. It is set to NULL in Process method for each action. And it is set by action file download.
        /// </summary>
        internal FileDownloadDescription LastFileDownloadDescription { get; set; }

        /// <summary>
        /// The setter runs in a fixed order: onmouseout on the old element when needed, caret
        /// reset, unhighlighting the old element, assignment, focus, then highlighting the new
        /// element. Assigning null therefore clears the highlight and any pending mouse-over, and
        /// resets the caret.
        /// </summary>
        private Element ActiveElement
        {
            get
            {
                return this.activeElement;
            }

            set
            {
                // onmouseout fires only when a mouse-over action left the pointer on a different
                // element. The flag is cleared before firing, so a failing event is not retried on
                // the next change.
                if (this.isMouseOver && this.activeElement != null && this.activeElement != value)
                {
                    this.isMouseOver = false;
                    try
                    {
                        this.activeElement.FireEventNoWait("onmouseout");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // some elements doesn't support onmouseout event but isn't an error to require user intervention
                    }
                    catch (Exception ex)
                    {
                        log.Debug("Error when firing onmouseout event when leaving active element.", ex);
                    }
                }

                // The caret survives reassigning the same element, so consecutive key presses in
                // one field keep editing at the same place.
                if (this.activeElement != value)
                {
                    this.caretPosition = 0;
                }

                if (this.activeElement != null)
                {
                    this.activeElement.Highlight(false);
                }

                this.activeElement = value;
                if (this.activeElement != null)
                {
                    // make window active so keyboard input have reason to work
                    string[] supportedTags = { "input", "select", "textarea", "a", "body" };
                    // Only these tags are focused, and only while the DOM reference is still
                    // valid, so that keys sent by the keyboard simulator reach the element.
                    if (supportedTags.Contains(this.activeElement.TagName.ToLower()))
                    {
                        var ieElement = this.activeElement.NativeElement as IEElement;
                        if (ieElement != null && ieElement.IsElementReferenceStillValid())
                        {
                            try
                            {
                                ieElement.SetFocus();
                            }
                            catch (COMException)
                            {
                                // SetFocus() can fail on some elements even when element is valid -> hence we need to silently ignore this error
                            }
                        }
                    }
                    
                    this.activeElement.Highlight(true);
                }
            }
        }

        /// <summary>
        /// Gets value indicating whether a new window file download is in progress.
        /// </summary>
        internal bool IsFileDonwloadInProgress
        {
            // True from the look-forward pass of a download action until that action itself is
            // processed.
            get { return this.FileDownloadActionInProgress != null; }
        }

        /// <summary>
        /// A browser handed over while a download is armed is treated as the new window the
        /// download opens in. It receives the same target file and size limit, and is marked so it
        /// gets closed after verification.
        /// </summary>
        public void SetBrowser(IBrowser newBrowser)
        {
            this.browser = newBrowser;

            if (this.IsFileDonwloadInProgress)
            {
                this.isNewWindowFileDownloadBrowser = true;

                log.DebugFormat("Setting file download in new window to '{0}' with download size limit {1} bytes", this.FileDownloadActionInProgress.DownloadFile, this.FileDownloadActionInProgress.UseMaxDownloadSize ? this.FileDownloadActionInProgress.MaxDownloadSize.ToString() : "unlimited");
                newBrowser.SetFileDownload(this.FileDownloadActionInProgress.DownloadFile, this.FileDownloadActionInProgress.UseMaxDownloadSize ? (long?)this.FileDownloadActionInProgress.MaxDownloadSize : null);
            }
        }

        /// <summary>
        /// The find helper is bound to this IE instance, so element lookups after a browser switch
        /// search the new browser.
        /// </summary>
        public void SetIEBrowser(IE newBrowser)
        {
            this.ieBrowser = newBrowser;

            this.findElementHelper = new FindElementHelper(this.ieBrowser);
        }

        /// <summary>
        /// Going through the setter removes the highlight and fires any pending onmouseout, not
        /// just dropping the reference.
        /// </summary>
        public void StartNewRun()
        {
            this.ActiveElement = null;
        }

        public void EndRun()
        {
            this.ActiveElement = null;
        }

        public void StartNewStep()
        {
            // So when new step is processed, we no longer have the previous (last) implicit navigation
            this.StepImplicitNavigationAction = null;
        }

        /// <summary>
        /// Walks nested frames depth-first, appending each frame's text before that of its
        /// children. Texts are joined with no separator between them.
        /// </summary>
        private static void GetFrameText(Frame frame, StringBuilder targetSb)
        {
            log.DebugFormat("Getting page text from frame {0}", frame.Name);
            targetSb.Append(frame.Text);
            foreach (Frame subFrame in frame.Frames)
            {
                GetFrameText(subFrame, targetSb);
            }
        }

        /// <summary>
        /// Polls the find helper every BrowserWaitSleepTimeMs until it returns an element,
        /// ElementWaitTimeMs has elapsed, or a stop is requested. There is always at least one
        /// attempt. For example, with a 10000 ms wait and a 500 ms sleep there are roughly 20
        /// attempts plus lookup time. Each failure path ends in an exception, including a stop
        /// request.
        /// </summary>
        private Element FindElement(ElementIdentification identification)
        {
            Element element = null;

            int browserSleepTime = this.configuration.BrowserWaitSleepTimeMs;
            int waitTime = this.configuration.ElementWaitTimeMs;

            UnauthorizedAccessException findElementUnauthorizedAccessException;

            var findElementStopWatch = Stopwatch.StartNew();
            do
            {
                // Cleared on each attempt, so only an access-denied failure on the final attempt
                // decides which exception is thrown.
                findElementUnauthorizedAccessException = null;
                try
                {
                    element = this.findElementHelper.FindElement(identification);
                }
                catch (UnauthorizedAccessException uae)
                {
                    log.Debug("Can't access some element on page", uae);
                    findElementUnauthorizedAccessException = uae;
                }

                if (element != null)
                {
                    return element;
                }

                // Joining the current thread with a timeout blocks for that time while the runtime
                // keeps pumping COM and SendMessage messages, which Thread.Sleep would not do.
                Thread.CurrentThread.Join(browserSleepTime);
            }
            while ((findElementStopWatch.ElapsedMilliseconds < waitTime) && !this.ShouldStop);

            if (log.IsVerboseEnabled)
            {
                log.VerboseFormat("Page source in <body> element:\n{0}", this.ieBrowser.Html);
            }

            // When the last attempt was denied access, the caller receives that wrapped cause
            // rather than a plain not-found error. DoElementActionWithRetry retries on that
            // exception type.
            if (findElementUnauthorizedAccessException != null)
            {
                var exceptionMessage =
                    string.Format("Unauthorized access exception occured when searching for element {0}",
                        identification);
                throw new System.UnauthorizedAccessException(exceptionMessage, findElementUnauthorizedAccessException);
            }

            throw new ElementNotFoundException(identification);
        }

        /// <summary>
        /// Searches again when there is no previous identification, the identification differs,
        /// there is no active element, it has no native element, or its DOM reference went stale.
        /// The identification is stored only after FindElement returns, so a failed search leaves
        /// both the element and its identification unchanged.
        /// </summary>
        private void SetActiveElement(ElementIdentification identification)
        {
            // Do not search again if the requested element is already active and still valid
            if ((this.activeElementIdentification == null) || (this.activeElementIdentification != identification) ||
                (this.ActiveElement == null) || (this.ActiveElement.NativeElement == null) ||
                (!this.ActiveElement.NativeElement.IsElementReferenceStillValid()))
            {
                this.ActiveElement = this.FindElement(identification);
                this.activeElementIdentification = identification;
            }
            else
            {
                log.Debug("Requested element is already active, using previous active element.");
            }
        }

        /// <summary>
        /// Gets new file download description.
        /// </summary>
        /// <returns>If no new file download is found in time allowed (FileDownloadWaitTimeMs) returns null. Otherwise new file downloaded description is returned.</returns>
        private FileDownloadDescription GetFileDownloadDescription()
        {
            FileDownloadDescription fileDownloadDescription;

            int browserSleepTime = this.configuration.BrowserWaitSleepTimeMs;
            int fileDownloadWaitTime = this.configuration.FileDownloadWaitTimeMs;

            var findFileDownloadStopWatch = Stopwatch.StartNew();
            do
            {
                // Time spent here waiting on a pending download counts against
                // FileDownloadWaitTimeMs, because the stopwatch started before this loop. DoEvents
                // keeps the UI thread's message queue moving while waiting.
                while (this.browser.IsFileDownloadPending)
                {
                    Thread.CurrentThread.Join(this.configuration.BrowserWaitSleepTimeMs);
                    Application.DoEvents();
                }

                fileDownloadDescription = this.browser.GetLastFileDownload();

                Thread.CurrentThread.Join(browserSleepTime);
            }
            while ((fileDownloadDescription == null) && (findFileDownloadStopWatch.ElapsedMilliseconds < fileDownloadWaitTime));

            return fileDownloadDescription;
        }

        /// <summary>
        /// Runs the action and returns on success. On access-denied errors, whether thrown directly
        /// or wrapped in a WatiNException, it retries until AccessDeniedRetryTimeMs has passed
        /// since the first failure or a stop is requested. It then only logs a warning, so playback
        /// goes on. Any other exception propagates.
        /// </summary>
        private void DoElementActionWithRetry(Action action)
        {
            int browserSleepTime = this.configuration.BrowserWaitSleepTimeMs;
            int retryTime = this.configuration.AccessDeniedRetryTimeMs;

            Exception lastException;

            Stopwatch findStopWatch = null;

            do
            {
                try
                {
                    action();
                    return;
                }
                catch (UnauthorizedAccessException uae)
                {
                    lastException = uae;

                    log.Debug("DoElementActionWithRetry: UnauthorizedAccessException occured. Retrying.");

                    // Find element again
                    this.activeElement = null;

                    Thread.CurrentThread.Join(browserSleepTime);
                    Application.DoEvents();

                    // The retry window starts at the first failure, not at the first attempt. The
                    // loop condition is reached only after a failure, so the stopwatch exists by
                    // then.
                    if (findStopWatch == null)
                    {
                        findStopWatch = Stopwatch.StartNew();
                    }

                    continue;
                }
                catch (global::WatiN.Core.Exceptions.WatiNException wne)
                {
                    // Accessing element sometimes throw "The stream connection has been dropped because of a network failure." UnauthorizedAccessException embebdded in WatiNException
                    if (wne.InnerException is UnauthorizedAccessException)
                    {
                        lastException = wne;

                        log.Debug("DoElementActionWithRetry: UnauthorizedAccessException occured. Retrying.");

                        // Find element again
                        this.activeElement = null;

                        Thread.CurrentThread.Join(browserSleepTime);
                        Application.DoEvents();

                        if (findStopWatch == null)
                        {
                            findStopWatch = Stopwatch.StartNew();
                        }
                    }
                    else
                    {
                        throw;
                    }

                    continue;
                }
            }
            while ((findStopWatch.ElapsedMilliseconds < retryTime) && (!this.ShouldStop));

            log.Warn("Can't access required element on the page. Trying to continue.", lastException);
        }

        /// <summary>
        /// Looks only one action ahead, and only at types that need a handler or watcher in place
        /// before the current action runs. The next action's Visit sees IsLookForwardExecution as
        /// true and only prepares itself. It is later visited again normally as the current action.
        /// </summary>
        private void DoLookForward(ActionBase action)
        {
            if (action.NextAction == null)
            {
                return;
            }

            Type[] lookForwardTypes =
                {
                    typeof(ActionNavigate),
                    typeof(ActionHandleDialog),
                    typeof(ActionFileDownload),
                    typeof(ActionAuthenticate),
                    typeof(ActionFileUpload)
                };

            if (lookForwardTypes.Any(type => type.IsInstanceOfType(action.NextAction)))
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Action {0} is followed by action {1} that needs to do some preprocessing.", action, action.NextAction);
                }

                var lookForwardAction = action.NextAction;
                using (log.Block(string.Format("Look forward block for action {0}", lookForwardAction)))
                {
                    lookForwardAction.IsLookForwardExecution = true;
                    lookForwardAction.Accept(this);
                    lookForwardAction.IsLookForwardExecution = false;
                }
            }
        }

        /// <summary>
        /// Returns a TextField wrapping the same native element for HTML5 text-like input types,
        /// and the unchanged element otherwise. It reads the type from ActiveElement, which is what
        /// every caller here passes in.
        /// </summary>
        private Element TryGetElementAsHTML5Input(Element element)
        {
            // In new content, the HTML5 input types search, tel, url, email, number and possibly others will be used.
            // There is a bug in IE where you cannot set the value of an input element of type 'tel' using .value = "text here";
            // instead you have to do a combination of sendkeys and i.value="". Therefore, we will create a WatiN TextField from
            // these element types and call the TypeText method on them.
            log.Debug("Trying element as new HTML5 input element.");
            if (element.TagName.Equals("input", StringComparison.OrdinalIgnoreCase))
            {
                var elementType = ActiveElement.GetAttributeValue("type");

                // We don't need to treat the element as a HTML5 input in case
                // the element is not a HTML5 Element. The normal TextField class
                // in WatiN should handle the other element types (i.e 'text')
                string[] newHtmlTypes = { "tel", "search", "url", "email", "number" };
                if (!string.IsNullOrEmpty(elementType) && newHtmlTypes.Contains(elementType.ToLowerInvariant()))
                {
                    log.DebugFormat("Element is a new HTML5 input of type '{0}'. Returning it as TextField so WatiN can handle it.", elementType);
                    return new TextField(this.ieBrowser, ActiveElement.NativeElement);
                }
            }

            return element;
        }

        /// <summary>
        /// For each character it fires keydown, computes the new text with the character written at
        /// InputPosition + i, sets the value, then fires keypress and keyup. For example, writing
        /// "ab" at position 0 fires keydown with keyCode 65 and charCode 97 for 'a', then writes
        /// 'b' at index 1, leaving the caret at 2.
        /// </summary>
        private void WriteToTextField(ActionTextWrite action)
        {
            if (!(this.ActiveElement is TextField))
            {
                throw new InvalidOperationException("Active element is not a text field");
            }

            var textLength = action.Text.Length;
            TextField textField = this.ActiveElement as TextField;
            IEElement domElement = (IEElement)this.ActiveElement.NativeElement;
            string textToSet = textField.Text ?? string.Empty;
            // The newline mode is chosen from the field's current text and passed on to TextHelper
            // for every character.
            bool specialHandlingNewLine = textToSet.Contains("\r\n");

            for (int i = 0; i < textLength; i++)
            {
                // Stops writing the remaining characters once script has replaced or removed the
                // element, instead of raising errors.
                if (!domElement.IsElementReferenceStillValid())
                    break;

                char c = action.Text[i];
                // keydown and keyup report the upper-cased character as keyCode, as a physical key
                // would, while keypress reports the character itself.
                char keydownKeyCode = c.ToString().ToUpper()[0];
                NameValueCollection keydownParams = new NameValueCollection() { { "keyCode", ((int)keydownKeyCode).ToString() }, { "charCode", ((int)c).ToString() } };
                NameValueCollection keypressParams = new NameValueCollection() { { "keyCode", ((int)c).ToString() }, { "charCode", ((int)c).ToString() } };
                IEFireEventHandler fireEventHandler = new IEFireEventHandler(domElement);
                fireEventHandler.FireEvent("onkeydown", keydownParams);

                string newTextToSet = TextHelper.WriteCharToString(textToSet, action.InputPosition + i, c, specialHandlingNewLine);

                // Refresh of an element (using JS) can lead to elements becoming invalid when their keydown is fired -> check element if is invalid so player is not blocked  
                if (domElement.IsElementReferenceStillValid())
                {
                    textField.Value = newTextToSet;
                    textToSet = newTextToSet;

                    fireEventHandler.FireEvent("onkeypress", keypressParams);
                    if (domElement.IsElementReferenceStillValid())
                    {
                        fireEventHandler.FireEvent("onkeyup", keydownParams);
                    }
                }
            }

            // Set from the requested position and length even when the loop stopped early, so a
            // following key press acts after the written text.
            this.caretPosition = action.InputPosition + textLength;
        }

        /// <summary>
        /// Removes action.Text only when it appears exactly at DeletePosition; otherwise the text
        /// stays the same. For example, "hello world" with position 5 and text " world" becomes
        /// "hello". A position beyond the normalized text length makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void DeleteFromTextField(ActionTextDelete action)
        {
            if (!(this.ActiveElement is TextField))
            {
                throw new InvalidOperationException("Active element is not a text field");
            }

            TextField textField = this.ActiveElement as TextField;
            string textToSet = textField.Text ?? string.Empty;

            // By default, new lines in fields are represented as \r\n, they are messed up when save to file or passed in command line. Getting rid of it on demand.
            bool specialHandlingNewLine = textToSet.Contains("\r\n");
            if (specialHandlingNewLine)
            {
                // Positions are counted over the text with single "\n" newlines. Afterwards every
                // "\n" becomes "\r\n" again.
                textToSet = textToSet.Replace("\r\n", "\n");
            }

            // The deleted text is regex-escaped and anchored with "^", so it is matched literally
            // and only at the start of the remainder.
            textToSet = textToSet.Substring(0, action.DeletePosition) + Regex.Replace(textToSet.Substring(action.DeletePosition), string.Format("^{0}", Regex.Escape(action.Text)), string.Empty);

            if (specialHandlingNewLine)
            {
                textToSet = textToSet.Replace("\n", "\r\n");
            }

            textField.Value = textToSet;
        }

        /// <summary>
        /// Process action
        /// </summary>
        public void Process(ActionBase action)
        {
            this.LastFileDownloadDescription = null;

            skipWaitForBrowser = false;

            this.DoLookForward(action);

            if (this.skipActionToPreventOnBeforeUnloadEvent)
            {
                log.Debug("Skipping action to prevent OnBeforeUnload confirm dialog that will be cancelled.");
                this.skipActionToPreventOnBeforeUnloadEvent = false;
                return;
            }

            if (action is ElementActionBase)
            {
                this.DoElementActionWithRetry(() => action.Accept(this));
            }
            else
            {
                action.Accept(this);
            }

            if (this.ShouldStop)
            {
                return;
            }

            if (!skipWaitForBrowser)
            {
                this.player.WaitBrowser();
            }
        }

        /// <summary>
        /// In look-forward mode only a download that directly follows the navigation is armed, two
        /// actions ahead of the current one, so the download is ready before whatever triggers the
        /// navigation runs. In normal mode an explicit navigation loads the URL, while an implicit
        /// one is only remembered because an earlier action caused it.
        /// </summary>
        public void Visit(ActionNavigate action)
        {
            if (action.IsLookForwardExecution)
            {
                if (action.NextAction is ActionFileDownload)
                {
                    log.DebugFormat("File download action after navigation -> download in new window.");

                    // download in new window after navigation
                    action.NextAction.IsLookForwardExecution = true;
                    action.NextAction.Accept(this);
                    action.NextAction.IsLookForwardExecution = false;
                }
            }
            else
            {
                this.ActiveElement = null;

                if (action.IsExplicitNavigation)
                {
                    this.ieBrowser.GoToNoWait(action.Url);
                }
                else
                {
                    this.StepImplicitNavigationAction = action;
                }

                // The wait happens here so that the navigation result can be checked. Setting
                // skipWaitForBrowser keeps Process from waiting a second time.
                this.player.WaitBrowser();
                this.skipWaitForBrowser = true;

                // FB331325 WatiN sometimes doesn't get information about document or at least about status code for HTTP 401. Document.ReadyState is eninteractive in first WaitBrowserIdle and complete in second part.
                if (!this.browser.LastNavigationSuccessful && this.browser.LastNavigationStatusCode != (int)HttpStatusCode.OK)
                {
                    throw new NavigationException(action.Url, this.browser.LastNavigationStatusCode);
                }
            }
        }

        /// <summary>
        /// Fires mouseover, mousedown and mouseup with button set to 1, then clicks. After each
        /// event it checks that the element still exists, because script may replace it. In that
        /// case the remaining events, including the click, are skipped.
        /// </summary>
        public void Visit(ActionClick action)
        {
            this.SetActiveElement(action.ElementIdentification);

            // !!! add any other event which needs to be simulated by click action !!!
            NameValueCollection onMouseEventParams = new NameValueCollection { { "button", "1" } };

            this.ActiveElement.FireEventNoWait("onmouseover", onMouseEventParams);
            if (!this.ActiveElement.NativeElement.IsElementReferenceStillValid())
            {
                log.Debug("Element became invalid after onmouseover event. Skipping rest of click action.");
                return;
            }

            this.ActiveElement.FireEventNoWait("onmousedown", onMouseEventParams);
            if (!this.ActiveElement.NativeElement.IsElementReferenceStillValid())
            {
                log.Debug("Element became invalid after onmousedown event. Skipping rest of click action.");
                return;
            }

            this.ActiveElement.FireEventNoWait("onmouseup", onMouseEventParams);
            if (!this.ActiveElement.NativeElement.IsElementReferenceStillValid())
            {
                log.Debug("Element became invalid after onmouseup event. Skipping rest of click action.");
                return;
            }

            // Simulate real behaviour: onmouseover -> onmousedown -> onmouseup -> onclick

            // For IE, click method cannot be used because actions submit (on MouseClick event) opens a form which is then opened in modal popup window => timeout exception is thrown out of the click method.
            this.ActiveElement.ClickNoWait();
        }

        public void Visit(ActionDoubleClick action)
        {
            this.SetActiveElement(action.ElementIdentification);

            this.ActiveElement.DoubleClick();
        }

        public void Visit(ActionMouseDown action)
        {
            this.SetActiveElement(action.ElementIdentification);

            this.ActiveElement.MouseDown();
        }

        public void Visit(ActionMouseUp action)
        {
            this.SetActiveElement(action.ElementIdentification);

            this.ActiveElement.MouseUp();
        }

        /// <summary>
        /// The mouse-over flag makes the ActiveElement setter fire onmouseout once a later action
        /// picks another element.
        /// </summary>
        public void Visit(ActionMouseOver action)
        {
            this.SetActiveElement(action.ElementIdentification);

            this.ActiveElement.FireEventNoWait("onmouseover");

            this.isMouseOver = true;
        }

        /// <summary>
        /// Inputs whose types are HTML5 text-like are first promoted to TextField. Other non-text
        /// elements go to JSEditorHandler, which gets the browser's current URI. The highlight is
        /// turned on for the edit and off at the end.
        /// </summary>
        public void Visit(ActionTextWrite action)
        {
            this.SetActiveElement(action.ElementIdentification);
            this.ActiveElement.Highlight(true);

            if (!(this.ActiveElement is TextField))
            {
                var htmlFiveElement = TryGetElementAsHTML5Input(this.ActiveElement);
                if (htmlFiveElement is TextField)
                {
                    this.ActiveElement = htmlFiveElement;
                }
            }

            if (this.ActiveElement is TextField)
            {
                this.WriteToTextField(action);
            }
            else
            {
                // proposed solution to FB220993 
                // FB 260428: since we can't build circle over these two classes(JSEditor in WatiN project and JSEditorHandler from Commons needed here), we must send them uri to check for determing domain
                JSEditorHandler JSEditorHandler = new JSEditorHandler(this.ieBrowser.Uri);
                JSEditorHandler.TryHandleJSEditor(ActiveElement, action);
            }

            this.activeElement.Highlight(false);
        }
        /// <summary>
        /// Takes the same path as text writing: HTML5 promotion, then a direct edit for text
        /// fields, or JSEditorHandler for anything else.
        /// </summary>
        public void Visit(ActionTextDelete action)
        {
            this.SetActiveElement(action.ElementIdentification);
            this.ActiveElement.Highlight(true);

            if (!(this.ActiveElement is TextField))
            {
                var htmlFiveElement = TryGetElementAsHTML5Input(this.ActiveElement);
                if (htmlFiveElement is TextField)
                {
                    this.ActiveElement = htmlFiveElement;
                }
            }

            if (this.ActiveElement is TextField)
            {
                this.DeleteFromTextField(action);
            }
            else
            {
                // proposed solution to FB220993 
                // FB 260428: since we can't build circle over these two classes(JSEditor in WatiN project and JSEditorHandler from Commons needed here), we must send them uri to check for determing domain
                JSEditorHandler JSEditorHandler = new JSEditorHandler(this.ieBrowser.Uri);
                JSEditorHandler.TryHandleJSEditor(ActiveElement, action);
            }

            this.activeElement.Highlight(false);
        }

        /// <summary>
        /// Only {BACKSPACE}, {DEL} and {ENTER} in a textarea are applied by editing the value and
        /// firing events. Every other key, and {ENTER} in any other element, falls through to the
        /// keyboard simulator, which sends it to the browser window.
        /// </summary>
        public void Visit(ActionKeyPress action)
        {
            this.SetActiveElement(action.ElementIdentification);

            bool keyHandled = false;
            if (!(this.ActiveElement is TextField))
            {
                var htmlFiveElement = this.TryGetElementAsHTML5Input(this.ActiveElement);
                if (htmlFiveElement is TextField)
                {
                    this.ActiveElement = htmlFiveElement;
                }
            }

            if (this.ActiveElement is TextField)
            {
                TextField textField = this.ActiveElement as TextField;
                IEElement domElement = (IEElement)this.ActiveElement.NativeElement;

                string textToSet = textField.Text ?? string.Empty;

                bool specialHandlingNewLine = textToSet.Contains("\r\n");

                int firstPartLength = 0;
                int secondPartStart = 0;
                int keyCode = 0;
                string textToInsert = string.Empty;

                if (specialHandlingNewLine)
                {
                    textToSet = textToSet.Replace("\r\n", "\n");
                }

                switch (action.KeyValue)
                {
                    case "{BACKSPACE}":
                        // Removes the character before the caret. In "abcd" with caret 3 the text
                        // becomes "abd" and the caret moves to 2. At caret 0 nothing is removed,
                        // and the caret goes to -1 before being clamped back to 0.
                        firstPartLength = this.caretPosition - 1 < 0 ? 0 : this.caretPosition - 1;
                        secondPartStart = this.caretPosition;
                        keyCode = BACKSPACE_KEYCODE;
                        this.caretPosition--;
                        break;
                    case "{DEL}":
                        // In "abcd" with caret 1, the text becomes "acd" and the caret stays at 1.
                        firstPartLength = this.caretPosition;
                        // At the end of the text there is nothing after the caret, so nothing is removed.
                        secondPartStart = this.caretPosition < textToSet.Length ? this.caretPosition + 1 : textToSet.Length;
                        keyCode = DELETE_KEYCODE;
                        break;
                    case "{ENTER}":
                        // Inserts "\n" at the caret without moving the caret. Outside a textarea
                        // keyCode stays 0, so the key is sent by the simulator instead.
                        if (textField.TagName.Equals("textarea", StringComparison.OrdinalIgnoreCase))
                        {
                            firstPartLength = this.caretPosition;
                            secondPartStart = this.caretPosition;
                            keyCode = RETURN_KEYCODE;
                            textToInsert = "\n";
                        }

                        break;
                }

                if (this.caretPosition < 0)
                {
                    this.caretPosition = 0;
                }

                // The bounds checks catch a caret left beyond the text, for example after the page
                // changed the field. In that case no event is fired and the value is unchanged,
                // but a backspace has already moved the caret.
                if (keyCode != 0)
                {
                    if (firstPartLength > textToSet.Length || firstPartLength < 0)
                    {
                        log.ErrorFormat("First part length for KeyPress action is out of bounds 0-{0}: {1}", textToSet.Length, firstPartLength);
                        return;
                    }

                    if (secondPartStart > textToSet.Length || secondPartStart < 0)
                    {
                        log.ErrorFormat("Second part start for KeyPress action is out of bounds 0-{0}: {1}", textToSet.Length, secondPartStart);
                        return;
                    }

                    NameValueCollection eventArguments = new NameValueCollection() { { "keyCode", keyCode.ToString() } };
                    IEFireEventHandler fireEventHandler = new IEFireEventHandler(domElement);
                    fireEventHandler.FireEvent("onkeydown", eventArguments);
                    textToSet = string.Format("{0}{1}{2}", textToSet.Substring(0, firstPartLength), textToInsert, textToSet.Substring(secondPartStart));

                    if (specialHandlingNewLine)
                    {
                        // The lookbehind turns only bare "\n" back into "\r\n", so pairs already
                        // present are not doubled.
                        textToSet = Regex.Replace(textToSet, @"(?<!\r)\n", "\r\n");
                    }

                    if (domElement.IsElementReferenceStillValid())
                    {
                        textField.Value = textToSet;

                        // Refresh of an element (using JS) can lead to elements becoming invalid when their events are fired -> check element if is invalid so player is not blocked  
                        if (textToInsert != string.Empty)
                        {
                            fireEventHandler.FireEvent("onkeypress", eventArguments);
                        }

                        if (domElement.IsElementReferenceStillValid())
                        {
                            fireEventHandler.FireEvent("onkeyup", eventArguments);
                        }
                    }

                    keyHandled = true;
                }
            }

            if (!keyHandled)
            {
                // default processing of onkeypress event by IE
                log.DebugFormat("Sending key: {0}", action.KeyValue);

                // sending key through KeyboardSimulator doesn't work without sleeping here
                Thread.CurrentThread.Join(this.configuration.BrowserWaitSleepTimeMs);
                KeyboardSimulator.SendKey(HandleHelper.GetBrowserControlHandle(this.browser.Handle), action.KeyValue);
            }
        }

        public void Visit(ActionCheckbox action)
        {
            this.SetActiveElement(action.ElementIdentification);

            // Throws a not-found error when the identified element is not a checkbox, and
            // otherwise sets the checked state to the recorded value.
            global::WatiN.Core.CheckBox checkbox = this.ActiveElement as global::WatiN.Core.CheckBox;
            if (checkbox == null)
                throw new ElementNotFoundException(
                    "Element found but is not a checkbox.", action.ElementIdentification);

            checkbox.Checked = action.IsChecked;
        }

        public void Visit(ActionSelectList action)
        {
            this.SetActiveElement(action.ElementIdentification);

            SelectList selectList = this.ActiveElement as SelectList;
            if (selectList == null)
                throw new ElementNotFoundException(
                    "Element found but is not a select list.", action.ElementIdentification);

            // Every option is unselected first, then the options matching any recorded value are
            // selected, either by visible text or by value. A not-found error from WatiN is
            // rethrown as this project's own exception type.
            try
            {
                // Before selection is changed, remove current selection
                foreach (Option option in selectList.Options)
                {
                    option.SetAttributeValue("selected", "false");
                }

                // Each value is escaped and anchored as a whole-string alternative. For example,
                // values "a.b" and "c" give the pattern "(^a\.b$)|(^c$)".
                string filter = string.Join(
                    "|",
                    action.Values.Select(val => string.Format("(^{0}$)", Regex.Escape(val))).ToArray());

                log.DebugFormat("Regex for selection: {0}", filter);
                var regex = new Regex(filter);

                // Handle action based on required selection by name or value
                if (action.SelectByName)
                {
                    selectList.Select(regex);
                }
                else
                {
                    selectList.SelectByValue(regex);
                }
            }
            catch (global::WatiN.Core.Exceptions.SelectListItemNotFoundException)
            {
                // Wrap WatiN exception into Valtemex exceptions
                throw new SEUM.Common.Exceptions.SelectListItemNotFoundException(action.ElementIdentification, action.Value, action.SelectByName);
            }
        }

        /// <summary>
        /// All the work happens in the look-forward pass, before the action that opens the dialog.
        /// A cancelled before-unload dialog is not handled; instead the action that would raise it
        /// is skipped. Any other dialog gets a one-time handler answering with the recorded result.
        /// </summary>
        public void Visit(ActionHandleDialog action)
        {
            if (!action.IsLookForwardExecution)
            {
                log.Debug("Everything required was done in 'Look forward' mode");
                return;
            }

            log.Debug("Setting dialog handler");
            if (action.IsOnBeforeUnloadDialog && action.Result == CANCELLED_DIALOG)
            {
                log.Debug("Dialog is confirm dialog in OnBeforeUnload event that should be cancelled. Setting action to be skipped.");
                this.skipActionToPreventOnBeforeUnloadEvent = true;
                return;
            }

            this.browser.AddOneTimeDialogHandler(action.Result);
        }

        public void Visit(ActionDummy action)
        {
            // Nothing should be done for the dummy action.
        }

        /// <summary>
        /// Fails when the text's presence in the combined page and frame text, checked
        /// case-insensitively with the current culture, does not match ShouldContain. The exception
        /// carries the outer HTML of the body's parent element.
        /// </summary>
        public void Visit(ActionVerifyContent action)
        {
            // Get text from document and from all frames (recursively nested frames included)
            var pageTextsb = new StringBuilder(this.ieBrowser.Text);

            foreach (Frame frame in this.ieBrowser.Frames)
            {
                GetFrameText(frame, pageTextsb);
            }

            // && binds tighter than ||, so this is two cases: text expected but absent, or text
            // forbidden but present.
            if (action.ShouldContain && (pageTextsb.ToString().IndexOf(action.TextToVerify, StringComparison.CurrentCultureIgnoreCase) <= -1) ||
                !action.ShouldContain && pageTextsb.ToString().IndexOf(action.TextToVerify, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                // Get body document outerHtml to send it in exception
                throw new SEUM.Common.Exceptions.ContentVerificationFailedException(this.ieBrowser.Body.Parent.OuterHtml, action.TextToVerify, action.ShouldContain);
            }
        }

        /// <summary>
        /// Registers a one-time authentication handler during the look-forward pass, so the
        /// credentials, or a cancel, are ready before the prompt appears.
        /// </summary>
        public void Visit(ActionAuthenticate action)
        {
            if (!action.IsLookForwardExecution)
            {
                log.Debug("Everything required was done in 'Look forward' mode");
                return;
            }

            this.browser.AddOneTimeAuthenticationDialogHandler(action.Username, action.Password, action.Cancel);
        }

        /// <summary>
        /// In look-forward mode the download is armed in the current browser and recorded as in
        /// progress, so SetBrowser can re-arm it if a new window opens. In normal mode the recorded
        /// download is read and checked against the name and size rules. Only when both checks pass
        /// is a new download window closed.
        /// </summary>
        public void Visit(ActionFileDownload action)
        {
            if (action.IsLookForwardExecution)
            {
                // Set file download in main browser or setting file download in new window before
                log.DebugFormat("Setting file download to '{0}' with download size limit {1} bytes", action.DownloadFile, action.UseMaxDownloadSize ? action.MaxDownloadSize.ToString() : "unlimited");
                this.browser.SetFileDownload(action.DownloadFile, action.UseMaxDownloadSize ? (long?)action.MaxDownloadSize : null);

                this.FileDownloadActionInProgress = action;

                return;
            }

            // Cleared before waiting, so a browser set from now on is no longer treated as a
            // download window.
            this.FileDownloadActionInProgress = null;

            LastFileDownloadDescription = this.GetFileDownloadDescription();
            // A stop request ends the action quietly, even when no download was found.
            if (this.ShouldStop)
            {
                return;
            }

            if (LastFileDownloadDescription == null)
            {
                throw new SEUM.Common.Exceptions.FileDownloadFailedException("File download verification failed. No file was downloaded in specified time.");
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Downloaded file '{0}' with size {1} bytes.", LastFileDownloadDescription.FileName, LastFileDownloadDescription.FileSize, LastFileDownloadDescription.DownloadedSize);

                if (LastFileDownloadDescription.DownloadedSize > 0)
                {
                    log.DebugFormat("Downloaded only first {0} bytes", LastFileDownloadDescription.DownloadedSize);
                }
            }

            bool fileNameVerificationPassed = true;
            string fileNameVerificationFailedMessage = string.Empty;

            if (action.UseFileName)
            {
                // Name checks ignore case. A relation not listed here leaves the check passing.
                switch (action.FileNameRelation)
                {
                    case FileAttributeRelation.Equals:
                        fileNameVerificationPassed = LastFileDownloadDescription.FileName.Equals(action.FileName, StringComparison.OrdinalIgnoreCase);
                        fileNameVerificationFailedMessage = "is not equal to";
                        break;

                    case FileAttributeRelation.Contains:
                        fileNameVerificationPassed = LastFileDownloadDescription.FileName.IndexOf(action.FileName, StringComparison.OrdinalIgnoreCase) != -1;
                        fileNameVerificationFailedMessage = "does not contain";
                        break;

                    case FileAttributeRelation.StartsWith:
                        fileNameVerificationPassed = LastFileDownloadDescription.FileName.StartsWith(action.FileName, StringComparison.OrdinalIgnoreCase);
                        fileNameVerificationFailedMessage = "does not start with";
                        break;

                    case FileAttributeRelation.EndsWith:
                        fileNameVerificationPassed = LastFileDownloadDescription.FileName.EndsWith(action.FileName, StringComparison.OrdinalIgnoreCase);
                        fileNameVerificationFailedMessage = "does not end with";
                        break;
                }
            }

            bool fileSizeVerificationPassed = true;
            string fileSizeVerificationFailedMessage = string.Empty;

            if (action.UseFileSize)
            {
                // For example, a downloaded size of 2048 with relation Greater and an expected
                // 1024 passes, while SmallerOrEqual fails. A relation not listed leaves the check
                // passing.
                switch (action.FileSizeRelation)
                {
                    case FileAttributeRelation.Equals:
                        fileSizeVerificationPassed = LastFileDownloadDescription.FileSize == action.FileSize;
                        fileSizeVerificationFailedMessage = "is not equal to";
                        break;

                    case FileAttributeRelation.Greater:
                        fileSizeVerificationPassed = LastFileDownloadDescription.FileSize > action.FileSize;
                        fileSizeVerificationFailedMessage = "is not greater than";
                        break;

                    case FileAttributeRelation.GreaterOrEqual:
                        fileSizeVerificationPassed = LastFileDownloadDescription.FileSize >= action.FileSize;
                        fileSizeVerificationFailedMessage = "is not greater than or equal to";
                        break;

                    case FileAttributeRelation.Smaller:
                        fileSizeVerificationPassed = LastFileDownloadDescription.FileSize < action.FileSize;
                        fileSizeVerificationFailedMessage = "is not smaller than";
                        break;

                    case FileAttributeRelation.SmallerOrEqual:
                        fileSizeVerificationPassed = LastFileDownloadDescription.FileSize <= action.FileSize;
                        fileSizeVerificationFailedMessage = "is not smaller than or equal to";
                        break;
                }
            }

            // After file check is successfully completed in new window (isNewWindowFileDownloadBrowser is set to true since action file download is done in look forward mode), browser should be closed.
            if (!fileNameVerificationPassed || !fileSizeVerificationPassed)
            {
                // Both failures are reported in one message when the name and the size both fail.
                // The exception is thrown before the window cleanup below, so a failing download
                // window is not closed here.
                var exceptionMessage = new StringBuilder("File download verification failed.");

                if (!fileNameVerificationPassed)
                {
                    exceptionMessage.AppendFormat(" File name {0} '{1}'.", fileNameVerificationFailedMessage, action.FileName);
                }

                if (!fileSizeVerificationPassed)
                {
                    exceptionMessage.AppendFormat(" File size {0} {1} bytes.", fileSizeVerificationFailedMessage, action.FileSize);
                }

                throw new SEUM.Common.Exceptions.FileDownloadFailedException(exceptionMessage.ToString());
            }

            if (this.isNewWindowFileDownloadBrowser)
            {
                this.isNewWindowFileDownloadBrowser = false;
                this.player.CloseNewWindowBrowser();
            }
        }

        /// <summary>
        /// The attached window is closed directly, and the closing flag tells Process to skip its
        /// browser wait.
        /// </summary>
        public void Visit(ActionCloseWindow action)
        {
            // Was opened (attached) IE browser closed
            this.player.CloseNewWindowBrowser();
            skipWaitForBrowser = true;
        }

        /// <summary>
        /// In look-forward mode the file is backed up and the dialog watcher is started on that
        /// backup path, ready for the action that opens the dialog. In normal mode the action only
        /// waits until the upload dialog has closed.
        /// </summary>
        public void Visit(ActionFileUpload action)
        {
            if (action.IsLookForwardExecution)
            {
                // returns false for example in case a file is already locked by this process (and this action is called after a retry) - then do not prepare the session again (do not start the file upload dialog watcher)!
                if (!action.BackupFileForUpload())
                {
                    return;
                }

                log.DebugFormat("Starting file upload dialog watcher for file '{0}' (temp file path '{1}').", action.FileName, action.BackupFullName);
                this.browser.StartFileUploadDialogWatcher(action.BackupFullName);
            }
            else
            {
                this.browser.WaitUntilFileUploadDialogIsClosed();
            }
        }
    }
}
