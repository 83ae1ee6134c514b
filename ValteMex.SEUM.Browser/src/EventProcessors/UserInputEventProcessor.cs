/*
 * Turns raw keyboard and mouse input in an embedded browser, plus DOM click, focus-out and
 * select-change events, into recorded ActionBase objects raised through ActionPerformed.
 * Browser-level handlers feed ProcessEvent and HandleKey, which share state such as the pending
 * typed text, a single delayed action, the last raised action and a held mouse-over element. Mouse
 * events become actions only when the element or an ancestor is registered or carries an inline
 * handler; unrecordable clicks, double clicks and mouse downs are parked as the delayed action and
 * later fired, promoted or dropped. Pending text is flushed as one text-write before most other
 * actions, so the recorded order matches the input order.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IfacesEnumsStructsClasses;
using mshtml;
using ValteMex.Logging;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Helpers;
using csExWB;
using ActionBase = ValteMex.SEUM.Common.Actions.ActionBase;
using ElementType = ValteMex.SEUM.Common.Element.ElementType;

#endregion

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// One instance belongs to one SEUMWebBrowser and keeps all recording state in the fields below
    /// between event callbacks. None of these fields is guarded by a lock, so handler calls must
    /// not overlap.
    /// </summary>
    internal class UserInputEventProcessor : IDisposable, IEventProcessor
    {
        /// <summary>
        /// Milliseconds to wait between attempts to read an element's text in HandleKey when the
        /// read throws UnauthorizedAccessException.
        /// </summary>
        private const int TextReadRetryWait = 200;

        #region Private members

        private readonly Log log = new Log();

        /// <summary>
        /// Wrappers holding DOM event subscriptions, one per browser or frame attached by
        /// AttachToBrowser. DetachFromBrowser unsubscribes, disposes and removes an entry, and
        /// AttachToEventsInternal detaches any existing entry for the same browser before adding a
        /// new one.
        /// </summary>
        private readonly HashSet<BrowserWithEvents> browsers = new HashSet<BrowserWithEvents>();

        /// <summary>
        /// Characters typed into currentTextInputElement that have not been emitted yet.
        /// GetActionTextWrite turns them into one ActionTextWrite and empties the buffer, and
        /// Backspace trims it directly while it is not empty.
        /// </summary>
        private readonly StringBuilder typedText = new StringBuilder();
        /// <summary>
        /// Keys from KeyDown wait here and are interpreted on the next KeyDown or KeyUp, after the
        /// browser has applied them, so HandleKey can see their effect on the element's text.
        /// Modifier keys are never enqueued.
        /// </summary>
        private Queue<Keys> keysBuffer = new Queue<Keys>();
        /// <summary>
        /// Position reported by the first text difference of the current typed run; -1 means no run
        /// is pending. It is reset together with typedText in GetActionTextWrite.
        /// </summary>
        private int textWriteIndex = -1;
        private bool disposed;
        private readonly SEUMWebBrowser browser;
        private readonly EventProcessor parentProcessor;
        /// <summary>
        /// Per-event sets of elements known to be recordable. They are filled through
        /// RegisterElement, either by callers or by IsElementValidForEvent when an element is found
        /// to carry a matching handler, so later checks for the same element hit the set. Clear
        /// empties them.
        /// </summary>
        private readonly HashSet<IHTMLElement> onClickElements;
        private readonly HashSet<IHTMLElement> onMouseUpElements;
        private readonly HashSet<IHTMLElement> onMouseDownElements;
        private readonly HashSet<IHTMLElement> onDblClickElements;
        private readonly HashSet<IHTMLElement> onMouseOverElements;
        /// <summary>
        /// Select wrappers whose change event is routed to selectEv_selectonchange. Clear and
        /// Dispose unsubscribe and dispose each one.
        /// </summary>
        private readonly HashSet<SelectElementWithEvents> selectElements;
        /// <summary>
        /// Last source element seen by mouse move. Mouse-over processing runs only when it changes,
        /// or in advanced mode while nothing is highlighted.
        /// </summary>
        private IHTMLElement elementUnderMouse;
        /// <summary>
        /// Source of the last left button down; a button up on the same element is treated as a
        /// click.
        /// </summary>
        private IHTMLElement mouseDownElement;
        /// <summary>
        /// Active element and its identification, captured at a KeyDown when focus changed.
        /// HandleKey prefers them for key-press actions and falls back to the stored identification
        /// when a lookup throws. KeyUp clears both after handling a buffered key.
        /// </summary>
        private IHTMLElement keyDownElement;
        private ElementIdentification keyDownElementIdentification;
        /// <summary>
        /// Mouse-over candidate held back instead of being recorded at once. HandleMouseOverEvent
        /// replaces it as the pointer moves outward, and it is emitted either when the pointer
        /// reaches an unrelated element or when ProcessEvent handles any other event.
        /// </summary>
        private ElementIdentification topmostMouseOverElement;
        /// <summary>
        /// At most one action that could not be proven recordable. The DelayedAction setter,
        /// TryDelayedPossibleClick and TryDelayedAction decide whether it is emitted before it is
        /// replaced or cleared.
        /// </summary>
        private ActionBase delayedAction;
        /// <summary>
        /// Previous action passed to OnActionPerformed, including one whose event was suppressed.
        /// It is used to drop a mouse up right after a click and to pair a mouse up with a
        /// preceding mouse down.
        /// </summary>
        private ActionBase lastAction;
        /// <summary>
        /// Element receiving typed text and its identification, set by SetCurrentTextInputElement.
        /// Null means keys are not treated as text input; a left button down sets it to null.
        /// </summary>
        private IHTMLElement currentTextInputElement;
        private ElementIdentification currentTextInputElementIdentification;
        /// <summary>
        /// Baseline text of the input element, refreshed at every KeyDown with CRLF turned into LF.
        /// HandleKey compares the element's current text against it.
        /// </summary>
        private string originalElementText;
        /// <summary>
        /// Keys recorded as named key presses rather than as text changes; the mapped token is
        /// stored in the ActionKeyPress.
        /// </summary>
        private readonly Dictionary<Keys, string> directionKeyMap;
        /// <summary>
        /// While true, every AttachToEvents path returns at once. The left-button-up handler sets
        /// it around click and mouse-up processing.
        /// </summary>
        private bool supressEventAttaching;
        /// <summary>
        /// Element currently outlined in advanced recording mode, and its border value before the
        /// outline, restored when the highlight moves or the mode is off.
        /// </summary>
        private IHTMLElement lastActiveElement;
        private string originalActiveElementBorder;

        #endregion

        #region Public properties

        public IEnumerable<IHTMLElement> OnClickElements
        {
            get { return onClickElements; }
        }

        public IEnumerable<IHTMLElement> OnDoubleClickElements
        {
            get { return onDblClickElements; }
        }

        public IEnumerable<IHTMLElement> OnMouseOverElements
        {
            get { return onMouseOverElements; }
        }

        public IEnumerable<IHTMLElement> OnMouseDownElements
        {
            get { return onMouseDownElements; }
        }

        public IEnumerable<IHTMLElement> OnMouseUpElements
        {
            get { return onMouseUpElements; }
        }

        /// <summary>
        /// Set to true by every OnActionPerformed call, and back to false by each KeyDown that
        /// reaches the key buffer and by each left button down not on the root html element.
        /// </summary>
        public bool LastActionCanCauseNavigation { get; set; }

        /// <summary>
        /// Set by OnActionPerformed; only Clear resets it to false.
        /// </summary>
        public bool AnyActionPerformed { get; set; }

        /// <summary>
        ///     This property holds all elements identification of mouse-aware elements unregistered
        ///     in the <see cref="onClickElements"/>.
        /// </summary>
        public IEnumerable<ElementIdentification> ClickAwareElements { get; set; }

        /// <summary>
        ///     This property holds all elements identification which may have possible click event that raises after navigation.
        /// </summary>
        /// <remarks>
        ///     When user clicks on submit button tag which raises subsequent navigation, appropriate event which registers into
        ///     one of Mouse events lists inside <see cref="UserInputEventProcessor"/> class could never be triggered cause all events
        ///     which registered in browser object were removed at DocumentComplete event.
        ///     This behavior causes lacking of some important actions.
        ///     This exact property holds identification of submit button, which remains inside event processor.
        /// </remarks>
        public IEnumerable<ElementIdentification> PossibleClickAwareElements { get; set; }

        #endregion

        /// <summary>
        /// Starts with empty element sets, no pending text (textWriteIndex -1) and the direction
        /// key map. No browser event is subscribed until RegisterEvents or AttachToEvents is
        /// called.
        /// </summary>
        public UserInputEventProcessor(EventProcessor parent, SEUMWebBrowser browser)
        {
            LastActionCanCauseNavigation = false;
            this.browser = browser;
            parentProcessor = parent;

            // initialize element event collections
            onMouseUpElements = new HashSet<IHTMLElement>();
            onMouseOverElements = new HashSet<IHTMLElement>();
            onMouseDownElements = new HashSet<IHTMLElement>();
            onDblClickElements = new HashSet<IHTMLElement>();
            selectElements = new HashSet<SelectElementWithEvents>();
            onClickElements = new HashSet<IHTMLElement>();

            // initialize map
            directionKeyMap = new Dictionary<Keys, string>(13)
                {
                    {Keys.Enter, "{ENTER}"},
                    {Keys.Tab, "{TAB}"},
                    {Keys.Up, "{UP}"},
                    {Keys.Down, "{DOWN}"},
                    {Keys.Left, "{LEFT}"},
                    {Keys.Right, "{RIGHT}"},
                    {Keys.Home, "{HOME}"},
                    {Keys.End, "{END}"},
                    {Keys.PageUp, "{PGUP}"},
                    {Keys.PageDown, "{PGDN}"}
                };
        }

        #region Private properties

        /// <summary>
        /// Assigning first runs TryDelayedPossibleClick(null), which may emit the old delayed
        /// action if it is a click matching PossibleClickAwareElements, and then stores the new
        /// value. Assigning null is therefore a way to settle the current delayed click.
        /// </summary>
        private ActionBase DelayedAction
        {
            get { return delayedAction; }
            set
            {
                TryDelayedPossibleClick(null);
                delayedAction = value;
            }
        }

        #endregion

        #region IEventProcessor implementation

        /// <summary>
        /// Resets recording state: element sets are emptied, select wrappers are unsubscribed and
        /// disposed, and all browser wrappers are detached without restoring handlers. Pending
        /// typed text, the key buffer and the held mouse-over element are not touched here.
        /// </summary>
        public void Clear()
        {
            onMouseUpElements.Clear();
            onMouseOverElements.Clear();
            onMouseDownElements.Clear();
            onDblClickElements.Clear();
            onClickElements.Clear();
            foreach (SelectElementWithEvents selectWithEvents in selectElements)
            {
                selectWithEvents.EventsObject.selectonchange -= selectEv_selectonchange;
                selectWithEvents.Dispose();
            }
            selectElements.Clear();
// ReSharper disable once RedundantArgumentName
            DetachFromBrowsers(restoreHandlers: false);
            // The setter may still emit a matching possible click here. AnyActionPerformed is
            // reset only afterwards, so such a click does not leave it true.
            DelayedAction = null;
            AnyActionPerformed = false;
            lastAction = null;
        }

        public void RegisterEvents()
        {
            if (!browser.IsPlaybackMode)
            {
                browser.InternalBrowser.WBKeyDown += wb_WBKeyDown;
                browser.InternalBrowser.WBKeyUp += wb_WBKeyUp;

                browser.InternalBrowser.WBMouseMove += wb_WBMouseMove;

                browser.InternalBrowser.WBLButtonDown += wb_WBLButtonDown;
                browser.InternalBrowser.WBLButtonUp += wb_WBLButtonUp;

                browser.InternalBrowser.WBLButtonDblClick += wb_WBLButtonDblClick;
            }
        }

        /// <summary>
        /// Removes the same six handlers without checking the playback mode, so it can follow a
        /// RegisterEvents made in either mode.
        /// </summary>
        public void UnregisterEvents()
        {
            browser.InternalBrowser.WBKeyDown -= wb_WBKeyDown;
            browser.InternalBrowser.WBKeyUp -= wb_WBKeyUp;

            browser.InternalBrowser.WBMouseMove -= wb_WBMouseMove;

            browser.InternalBrowser.WBLButtonDown -= wb_WBLButtonDown;
            browser.InternalBrowser.WBLButtonUp -= wb_WBLButtonUp;

            browser.InternalBrowser.WBLButtonDblClick -= wb_WBLButtonDblClick;
        }

        /// <summary>
        /// Unsubscribing first keeps each handler attached once, instead of adding it again on top
        /// of an existing subscription.
        /// </summary>
        public void ReregisterEvents()
        {
            UnregisterEvents();
            RegisterEvents();
        }

        /// <summary>
        /// Only the five mouse event types have sets; HTMLClick and any other value throw
        /// ArgumentOutOfRangeException. Adding an element that is already present has no effect.
        /// </summary>
        public void RegisterElement(IHTMLElement element, EventType eventType)
        {
            switch (eventType)
            {
                case EventType.Click:
                    onClickElements.Add(element);
                    break;
                case EventType.DoubleClick:
                    onDblClickElements.Add(element);
                    break;
                case EventType.MouseOver:
                    onMouseOverElements.Add(element);
                    break;
                case EventType.MouseDown:
                    onMouseDownElements.Add(element);
                    break;
                case EventType.MouseUp:
                    onMouseUpElements.Add(element);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("eventType", "Event type is unknown");
            }
        }

        /// <summary>
        /// The code contract demands a non-null sequence. An empty sequence registers nothing and
        /// never validates eventType.
        /// </summary>
        public void RegisterElements(IEnumerable<IHTMLElement> elements, EventType eventType)
        {
            Contract.Requires(elements != null);

            foreach (IHTMLElement element in elements)
            {
                RegisterElement(element, eventType);
            }
        }

        /// <summary>
        /// A new wrapper is built on every call, and the change handler is subscribed only when the
        /// set accepts that wrapper as new.
        /// </summary>
        public void RegisterSelectElement(IHTMLSelectElement element)
        {
            var selectEl = new SelectElementWithEvents(element);
            if (selectElements.Add(selectEl))
            {
                selectEl.EventsObject.selectonchange += selectEv_selectonchange;
            }
        }

        /// <summary>
        /// Attaches to the top-level browser and, through AttachToEventsInternal, to every frame it
        /// reports. Does nothing while supressEventAttaching is set or when the native browser is
        /// not an IWebBrowser2.
        /// </summary>
        public void AttachToEvents()
        {
            if (supressEventAttaching)
                return;

            log.Verbose("AttachToEvents enter");
            IWebBrowser2 browser2 = browser.NativeBrowser as IWebBrowser2;
            if (browser2 != null)
            {
                AttachToEventsInternal(browser2, true);
            }
            log.Verbose("AttachToEvents exit");
        }

        /// <summary>
        /// Same as the parameterless overload, but only for the given browser, with its frames left
        /// out.
        /// </summary>
        public void AttachToEvents(IWebBrowser2 nativeBrowser)
        {
            if (supressEventAttaching)
                return;

            log.Verbose("AttachToEvents enter");
            if (nativeBrowser != null)
            {
                AttachToEventsInternal(nativeBrowser, false);
            }
            log.Verbose("AttachToEvents exit");
        }

        /// <summary>
        /// Drains the pending text. Example: typedText "abc" with textWriteIndex 4 yields
        /// ActionTextWrite(identification, "abc", 4) and resets the buffer to empty and the index
        /// to -1. If no identification was found for the element, the text is still drained and
        /// null is returned, so that text is dropped.
        /// </summary>
        public ActionTextWrite GetActionTextWrite()
        {
            if (typedText.Length > 0)
            {
                string text = typedText.ToString();
                int index = textWriteIndex;

                typedText.Length = 0;
                textWriteIndex = -1;
                if (currentTextInputElementIdentification != null)
                {
                    return new ActionTextWrite(currentTextInputElementIdentification, text, index);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the delayed action only when it is an ActionClick whose identification matches
        /// one of PossibleClickAwareElements, and marks it IgnoreFailure because playback may fail
        /// on it. The delayed action itself is left in place; callers clear it.
        /// </summary>
        public ActionClick GetDelayedPossibleClickAction()
        {
            if (delayedAction is ActionClick)
            {
                var click = delayedAction as ActionClick;
                if (PossibleClickAwareElements.Any(identification => ElementMatchesIdentification(click.ElementIdentification, identification)))
                {
                    delayedAction.IgnoreFailure = true;
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("Firing possible click action that may fail during playback: {0}", delayedAction);
                    }

                    return click;
                }
            }
            return null;
        }


        /// <summary>
        /// Emits whatever action is delayed, click or not, and always leaves nothing delayed.
        /// </summary>
        public void TryDelayedAction()
        {
            if (delayedAction != null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Firing delayed action: {0}", delayedAction);
                }
                OnActionPerformed(delayedAction);
            }
            delayedAction = null;
        }

        #endregion

        #region Events

        #region Internal events

        /// <summary>
        /// Backing delegate for ActionPerformed; OnActionPerformed raises it.
        /// </summary>
        private EventHandler<EventArgs<ActionBase>> actionPerformed;

        public event EventHandler<EventArgs<ActionBase>> ActionPerformed
        {
            add { actionPerformed += value; }
            remove { actionPerformed -= value; }
        }

        /// <summary>
        /// Every recorded action passes through here. A mouse up that directly follows a click with
        /// equal Location and FramesLocation is not raised, yet it still updates the flags and
        /// becomes lastAction. Example: a click on a button followed by a mouse up on it lets only
        /// the click reach subscribers.
        /// </summary>
        private void OnActionPerformed(ActionBase action)
        {
            bool skipAction = false;
            if (action is ActionMouseUp && lastAction is ActionClick)
            {
                ElementActionBase actionMouseUp = action as ActionMouseUp;
                ElementActionBase actionClick = lastAction as ActionClick;

                skipAction = actionMouseUp.ElementIdentification.Location == actionClick.ElementIdentification.Location && actionMouseUp.ElementIdentification.FramesLocation == actionClick.ElementIdentification.FramesLocation;                
            }
            if (actionPerformed != null && !skipAction)
            {
                actionPerformed(this, new EventArgs<ActionBase>(action));
            }

            // Set for every action, whether it was raised or skipped.
            LastActionCanCauseNavigation = true;
            AnyActionPerformed = true;

            lastAction = action;
        }

        private EventHandler pageProcessingStart;

        public event EventHandler PageProcessingStart
        {
            add { pageProcessingStart += value; }
            remove { pageProcessingStart -= value; }
        }

        private void OnPageProcessingStart()
        {
            log.Verbose("OnPageProcessingStart");
            if (pageProcessingStart != null)
            {
                pageProcessingStart(this, EventArgs.Empty);
            }
        }

        private EventHandler pageProcessingEnd;

        public event EventHandler PageProcessingEnd
        {
            add { pageProcessingEnd += value; }
            remove { pageProcessingEnd -= value; }
        }

        private void OnPageProcessingEnd()
        {
            log.Verbose("OnPageProcessingEnd");
            if (pageProcessingEnd != null)
            {
                pageProcessingEnd(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Private method

        /// <summary>
        /// Recursive worker. For a browser with a document, it replaces any existing wrapper
        /// (restoring page handlers), subscribes anew, registers the document's select elements
        /// and, when processFrames is true, repeats for each frame. Nested frame calls raise their
        /// own start and end pair inside the parent's pair.
        /// </summary>
        private void AttachToEventsInternal(IWebBrowser2 browser, bool processFrames)
        {
            if (supressEventAttaching)
                return;

            log.Verbose("AttachToEventsInternal enter");

            // PageProcessingStart is raised before the null checks; each early return raises
            // PageProcessingEnd as well, so the start is always matched.
            OnPageProcessingStart();

            if (browser == null)
            {
                log.Debug("AttachToEventsInternal: Browser is null");
                OnPageProcessingEnd();
                return;
            }

            var doc = browser.Document as IHTMLDocument2;
            if (doc == null)
            {
                log.Error("AttachToEventsInternal: Document is null");
                OnPageProcessingEnd();
                return;
            }

            // Dropping the previous wrapper first keeps one subscription per browser, so repeated
            // attaching does not deliver element click or focus-out twice.
            DetachFromBrowser(browser, restoreHandlers: true);

            AttachToBrowser(browser);
            SetupEventProcessor(doc as IHTMLDocument3);

            // Frames come from this.browser, the field, while the parameter named browser is the
            // top browser or frame being processed.
            if (processFrames)
            {
                foreach (IWebBrowser2 frame in this.browser.GetFrames(browser))
                {
                    AttachToEventsInternal(frame, true);
                }
            }

            OnPageProcessingEnd();

            log.Verbose("AttachToEventsInternal exit");
        }

        /// <summary>
        /// Adds a wrapper for the browser and routes its element clicks to ProcessHTMLClickEvent
        /// and its focus-out events to the pending-text flush.
        /// </summary>
        private void AttachToBrowser(IWebBrowser2 browser)
        {
            log.Verbose("AttachToBrowser enter");

            var bwe = new BrowserWithEvents(browser);
            browsers.Add(bwe);

            bwe.EventsObject.elemonclick += ev_elemonclick;
            bwe.EventsObject.elemonfocusout += ev_elemonfocusout;

            log.Verbose("AttachToBrowser exit");
        }

        private void DetachFromBrowsers(bool restoreHandlers)
        {
            log.Verbose("DetachFromBrowsers enter");

            // The set is copied because DetachFromBrowser removes entries, and removing from a
            // HashSet while enumerating it would throw InvalidOperationException.
            var bwes = new BrowserWithEvents[browsers.Count];
            browsers.CopyTo(bwes);

            foreach (BrowserWithEvents bwe in bwes)
            {
                DetachFromBrowser(bwe, restoreHandlers);
            }

            log.Verbose("DetachFromBrowsers exit");
        }

        /// <summary>
        /// Finds the wrapper whose Browser equals the given one; a browser with no wrapper is
        /// ignored.
        /// </summary>
        private void DetachFromBrowser(IWebBrowser2 browser, bool restoreHandlers)
        {
            BrowserWithEvents bwe = browsers.FirstOrDefault(b => b.Browser == browser);
            if (bwe != null)
            {
                DetachFromBrowser(bwe, restoreHandlers);
            }
        }

        /// <summary>
        /// Unsubscribes the two handlers, disconnects element events with the given restore flag,
        /// disposes the wrapper and removes it from the set. AttachToEventsInternal passes true;
        /// Clear and Dispose pass false.
        /// </summary>
        private void DetachFromBrowser(BrowserWithEvents bwe, bool restoreHandlers)
        {
            bwe.EventsObject.elemonclick -= ev_elemonclick;
            bwe.EventsObject.elemonfocusout -= ev_elemonfocusout;

            bwe.EventsObject.DisconnectHtmlElementEvents(restoreHandlers);
            bwe.Dispose();

            browsers.Remove(bwe);
        }

        /// <summary>
        /// Registers every select element of the document for change tracking. A null document or
        /// tag collection returns early, and items that are not select elements are skipped.
        /// </summary>
        private void SetupEventProcessor(IHTMLDocument3 doc)        
        {
            log.Verbose("SetupEventProcessor enter");
            if (doc == null)
            {
                log.Debug("SetupEventProcessor: Browser document is null");
                return;
            }


            IHTMLElementCollection selects = doc.getElementsByTagName("select");
            if (selects == null)
            {
                return;
            }

            foreach (IHTMLElement sel in selects)
            {
                var selElmt = sel as IHTMLSelectElement;
                if (selElmt != null)
                {
                    RegisterSelectElement(selElmt);
                }
            }
            log.Verbose("SetupEventProcessor exit");
        }

        // used to record text input - one action text write should be fired per element
        private void SetCurrentTextInputElement(IHTMLElement element)
        {
            // Switching to another element first flushes the text typed into the previous one, so
            // each text-write belongs to a single element.
            if (element != currentTextInputElement)
            {
                TryActionTextWrite();

                currentTextInputElement = element;
                currentTextInputElementIdentification = browser.GetElementIdentification(currentTextInputElement);
            }

            // empty string? Not good... but possible
            if (element == null)
            {
                return;
            }

            // The baseline is read on every call, even for the same element, so each key is
            // compared with the text as it was at its own KeyDown. Inputs and text areas use their
            // value; other elements use cleaned innerHTML.
            if (element is IHTMLInputElement)
            {
                originalElementText = ((IHTMLInputElement)element).value ?? string.Empty;
            }
            else if (element is IHTMLTextAreaElement)
            {
                originalElementText = ((IHTMLTextAreaElement)element).value ?? string.Empty;
            }
            else
            {
                originalElementText = TextHelper.GetCleanTextFromHtml(element.innerHTML ?? string.Empty);
            }

            // CRLF is normalised to LF here and in HandleKey so both sides of the comparison use
            // the same line ending; "a\r\nb" becomes "a\nb".
            originalElementText = originalElementText.Replace("\r\n", "\n");
        }

        /// <summary>
        /// Emits the pending typed text, if any, as one action.
        /// </summary>
        private void TryActionTextWrite()
        {
            ActionTextWrite actionTextWrite = GetActionTextWrite();

            if (actionTextWrite != null)
            {
                OnActionPerformed(actionTextWrite);
            }
        }

        /// <summary>
        /// Interprets one buffered key. Clearing DelayedAction first lets a pending possible click
        /// be emitted before the key's actions. Named keys become an ActionKeyPress after a text
        /// flush. For other keys, the element's current text is compared with originalElementText:
        /// a removal is emitted at once as ActionTextDelete, and an addition is appended to
        /// typedText.
        /// </summary>
        private void HandleKey(Keys key)
        {
            DelayedAction = null;

            // key pressed inside the element that for sure is not write area
            if (currentTextInputElement == null)
            {
                return;
            }

            // special case where text is found
            if (typedText.Length > 0 && key == Keys.Back)
            {
                // Example: typedText "hel" and Backspace leave "he" and record no delete. Once
                // typedText is empty, Backspace falls through to the text comparison.
                typedText.Length--;   // remove last character
                return;
            }

            // get current text           
            string currentText = string.Empty;
            // The loop ends after the first successful read via break; the exception path is
            // handled in the catch.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    if (currentTextInputElement is IHTMLInputElement)
                    {
                        currentText = ((IHTMLInputElement)currentTextInputElement).value ?? string.Empty;
                    }
                    else if (currentTextInputElement is IHTMLTextAreaElement)
                    {
                        currentText = ((IHTMLTextAreaElement)currentTextInputElement).value ?? string.Empty;
                    }
                    else
                    {
                        currentText = TextHelper.GetCleanTextFromHtml(currentTextInputElement.innerHTML ?? string.Empty);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (i == 3)
                    {
                        throw;
                    }

                    // Between retries the thread waits TextReadRetryWait milliseconds (200) and
                    // pumps messages so the browser can settle. The fourth failure (i == 3)
                    // rethrows, so there are at most four reads and three waits of about 600 ms in
                    // total.
                    Thread.CurrentThread.Join(TextReadRetryWait); // Suspend thread for a short period
                    Application.DoEvents(); // Process Windows Messages. Allow others to update IE stuff
                    continue;
                }
                break;
            }

            currentText = currentText.Replace("\r\n", "\n"); // replace windows new line characters by unix new line

            // The comparison uses the baseline taken at this key's KeyDown; the added text,
            // removed text and position come from TextDifference.
            TextDifference textDifference = TextDifference.GetTextDifference(originalElementText, currentText);

            // associate key with text modifications
            string keyString;
            // For a named key the text difference is computed but not used, so any text change
            // that key caused is not recorded separately.
            if (directionKeyMap.TryGetValue(key, out keyString))
            {
                // Prefers the element that was active at KeyDown, since focus may have moved, for
                // example after Tab, by the time the key is handled.
                IHTMLElement elem = keyDownElement ?? browser.ActiveElement;
                ElementIdentification idenification = null;
                try
                {
                    idenification = browser.GetElementIdentification(elem);
                }
                catch (COMException exception)
                {
                    log.Warn("Unable to get element identification for keyboard event. Using previous identification from KeyDown event.", exception);
                    if (keyDownElementIdentification != null)
                    {
                        idenification = keyDownElementIdentification;
                    }
                }

                if (idenification == null)
                {
                    log.Warn("Unable to get element identification for keyboard event.");
                    return;
                }

                // Pending text is flushed first so the text-write comes before the key press in
                // the recording.
                TryActionTextWrite();
                OnActionPerformed(new ActionKeyPress(idenification, keyString));
            }
            else
            {
                // A deletion interrupts the typed run. Pending text is flushed before the
                // ActionTextDelete so the recorded order matches the edit order.
                if (textDifference.RemovedText != string.Empty)
                {
                    TryActionTextWrite();
                    if (currentTextInputElementIdentification != null)
                    {
                        OnActionPerformed(new ActionTextDelete(currentTextInputElementIdentification,
                                                               textDifference.RemovedText, textDifference.Index));
                    }
                }

                if (textDifference.AddedText != string.Empty)
                {
                    // Only the first addition of a run sets the index; later additions are
                    // appended to typedText regardless of their own index.
                    if (textWriteIndex == -1)
                    {
                        textWriteIndex = textDifference.Index;
                    }

                    typedText.Append(textDifference.AddedText);
                }
            }
        }

        /// <summary>
        /// Keeps topmostMouseOverElement as the outermost element of the current hover. A first
        /// event just stores it. If the new Location contains the held one, the new element
        /// replaces it; if the held Location contains the new one, the event is ignored. Otherwise
        /// the held element is emitted as a mouse-over and the new one is held.
        /// </summary>
        private void HandleMouseOverEvent(ElementIdentification elementIdentification)
        {            
            // Mouse moved for the first time
            if (topmostMouseOverElement == null)
            {
                topmostMouseOverElement = elementIdentification;
                return;
            }

            // Two mouseover events from the same element
            if (elementIdentification.Location.Contains(topmostMouseOverElement.Location))
            {
                topmostMouseOverElement = elementIdentification;
                return;
            }

            // Caught child mouseover event due to fault in browser. Ignore it
            if (topmostMouseOverElement.Location.Contains(elementIdentification.Location))
            {
                return;
            }

            // new element under cursor -> old element cannot receive mouse move anymore -> forced mouse over
            OnActionPerformed(new ActionMouseOver(topmostMouseOverElement));
            topmostMouseOverElement = elementIdentification;
        }

        /// <summary>
        /// Decides the fate of the delayed action when currentAction arrives. If currentAction is a
        /// mouse up and lastAction a mouse down with the same identification, a delayed click is
        /// emitted as it is. Otherwise the delayed action is emitted only if it is a click matching
        /// PossibleClickAwareElements.
        /// </summary>
        private void TryDelayedPossibleClick(ActionBase currentAction)
        {
            // Context: Challenge encountered in getting action click from user.
            // To find if it is mouse down followed by mouse up action. Delayed mouse down 
            // is to be fired if it is not followed by mouse up action.            
            bool shouldFireClick = false;
            if (currentAction is ActionMouseUp && lastAction is ActionMouseDown)
            {
                var currentMouseUp = currentAction as ActionMouseUp;
                var lastMouseDown = lastAction as ActionMouseDown;

                // Both actions must carry the same identification by the == operator of
                // ElementIdentification.
                shouldFireClick = currentMouseUp.ElementIdentification == lastMouseDown.ElementIdentification;
            }

            ActionClick clickAction;
            if (shouldFireClick && delayedAction is ActionClick)
            {
                clickAction = delayedAction as ActionClick;
            }
            else
            {
                clickAction = GetDelayedPossibleClickAction();
            }

            if (clickAction != null)
            {
                OnActionPerformed(clickAction);
            }
            // Cleared unconditionally, so a delayed action that is not emitted here is discarded.
            delayedAction = null;            
        }        

        #endregion

        #region Event Handlers

        #region Browser keyboard events

        /// <summary>
        /// Subscribers of WBKeyDown see the key first and can stop processing by setting handled.
        /// Otherwise the previously buffered key is handled now, the active element becomes the
        /// text input element with a fresh baseline, and this key is buffered until the next
        /// KeyDown or KeyUp.
        /// </summary>
        private void wb_WBKeyDown(object sender, WBKeyDownEventArgs e)
        {
            log.Debug("KeyDown");

            FireKeyDownEvent(sender, e);
            if (e.handled)
            {
                return;
            }

            //Checking whether as specific keys, are pressed, and not handling the actions of them
            Keys[] specificModificatorKeys = new[] { Keys.ShiftKey, Keys.ControlKey, Keys.Alt, Keys.Menu };
            // Shift, Control and Alt on their own are neither buffered nor handled, and they leave
            // the text element and its baseline unchanged.
            if (specificModificatorKeys.Contains(e.keycode))
            {
                return;
            }

            // The earlier key must be handled before the baseline is refreshed, because
            // SetCurrentTextInputElement overwrites originalElementText, which that key's
            // comparison still needs.
            if (keysBuffer.Count > 0)
            {
                HandleKey(keysBuffer.Dequeue());
            }

            // preserve element that caused the keyboard event
            IHTMLElement activeElement = browser.ActiveElement;
            // The identification is looked up only when focus changed, which avoids a lookup for
            // every key typed in the same element.
            if (keyDownElement != activeElement)
            {
                keyDownElement = activeElement;
                keyDownElementIdentification = browser.GetElementIdentification(keyDownElement);
            }
            // Backup current text input
            SetCurrentTextInputElement(activeElement);
            LastActionCanCauseNavigation = false;

            keysBuffer.Enqueue(e.keycode);
        }

        /// <summary>
        /// Handles the buffered key once the browser has applied it, then forgets the KeyDown
        /// element so the next KeyDown looks it up again.
        /// </summary>
        private void wb_WBKeyUp(object sender, WBKeyUpEventArgs e)
        {
            if (keysBuffer.Count > 0)
            {
                HandleKey(keysBuffer.Dequeue());
                keyDownElement = null;
                keyDownElementIdentification = null;
            }
        }
        #endregion

        #region Browser mouse events

        /// <summary>
        /// Only changes of the element under the pointer reach ProcessMouseOverEvent. In advanced
        /// mode every move is processed while no element is highlighted, so the highlight can be
        /// placed.
        /// </summary>
        private void wb_WBMouseMove(object sender, HTMLMouseEventArgs e)
        {
            IHTMLElement currentMouseOverElement = e.SrcElement;
            if (currentMouseOverElement != elementUnderMouse || (browser.IsAdvancedRecordingModeEnabled && lastActiveElement == null))
            {
                ProcessMouseOverEvent(currentMouseOverElement);
                elementUnderMouse = currentMouseOverElement;
            }
        }

        /// <summary>
        /// Presses on the root html element are ignored. Otherwise pending text is flushed by
        /// clearing the text input element, the press is processed as a mouse down, and its source
        /// is kept to detect a click on release.
        /// </summary>
        private void wb_WBLButtonDown(object sender, HTMLMouseEventArgs e)
        {
            log.Verbose("WBLButtonDown enter");
            if (e.SrcElement != null && e.SrcElement.tagName.Equals("html",
                                                                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            SetCurrentTextInputElement(null);
            LastActionCanCauseNavigation = false;

            // In advanced mode the event is marked handled; the button-up handler then invokes the
            // click itself.
            if (browser.IsAdvancedRecordingModeEnabled)
                e.Handled = true;

            ProcessMouseDownEvent(e.SrcElement);

            mouseDownElement = e.SrcElement;
            log.Verbose("WBLButtonDown exit");
        }

        /// <summary>
        /// A release on the same element as the press is processed as a click before the mouse up.
        /// Attaching is suppressed across both steps, so ProcessEvent does not re-attach DOM events
        /// between them. In advanced mode the event is marked handled and, for a click,
        /// element.click() is called on the source.
        /// </summary>
        private void wb_WBLButtonUp(object sender, HTMLMouseEventArgs e)
        {
            log.Verbose("WBLButtonUp enter");
            bool clickEvent = false;

            // click-like event
            if (mouseDownElement == e.SrcElement)
            {
                supressEventAttaching = true;
                clickEvent = true;
                ProcessClickEvent(e.SrcElement);
            }

            // raise mouse up
            ProcessMouseUpEvent(e.SrcElement);
            supressEventAttaching = false;
            if (browser.IsAdvancedRecordingModeEnabled)
            {
                e.Handled = true;
                if (clickEvent)
                    e.SrcElement.click();
            }
            log.Verbose("WBLButtonUp exit");
        }

        /// <summary>
        /// Double clicks go straight to ProcessEvent, with no pairing against an earlier press.
        /// </summary>
        private void wb_WBLButtonDblClick(object sender, HTMLMouseEventArgs e)
        {
            ProcessDoubleClickEvent(e.SrcElement);
        }

        #endregion

        #region Event processors

        /// <summary>
        /// Public entry points that tag the element with an event type; all of the logic is in
        /// ProcessEvent.
        /// </summary>
        public void ProcessClickEvent(IHTMLElement element)
        {
            ProcessEvent(element, EventType.Click);
        }

        /// <summary>
        /// This method handles DOM click event.
        /// </summary>
        /// <param name="element">Event source.</param>
        /// <remarks>
        /// This method usually handles when user clicks on element which can interract with DOM directly without any kind of authorization
        /// (e.g. opens popup, or downloads the protected file without any kind of passwords).
        /// </remarks>
        public void ProcessHTMLClickEvent(IHTMLElement element)
        {
            ProcessEvent(element, EventType.HTMLClick);
        }

        public void ProcessDoubleClickEvent(IHTMLElement element)
        {
            ProcessEvent(element, EventType.DoubleClick);
        }

        public void ProcessMouseOverEvent(IHTMLElement element)
        {
            ProcessEvent(element, EventType.MouseOver);
        }

        public void ProcessMouseDownEvent(IHTMLElement element)
        {
            ProcessEvent(element, EventType.MouseDown);
        }

        public void ProcessMouseUpEvent(IHTMLElement element)
        {
            ProcessEvent(element, EventType.MouseUp);
        }


        /// <summary>
        /// Decides whether an event becomes an action, is delayed or is dropped. An event is
        /// recordable in advanced mode, or when ShouldRecordEvent finds the element or an ancestor
        /// registered or handled. Recordable events are emitted at once. Click, DoubleClick and
        /// MouseDown events that are not recordable still get an action, which is stored as
        /// DelayedAction.
        /// </summary>
        private void ProcessEvent(IHTMLElement element, EventType eventType)
        {
            log.VerboseFormat("ProcessEvent {0} enter: <{1}>", eventType, element != null ? element.tagName : string.Empty);
            // Only a boolean true disabled attribute stops processing; other values, such as a
            // string, do not.
            if (element != null)
            {
                var isDisabled = element.getAttribute("disabled");
                if (isDisabled is bool && (bool)isDisabled)
                {
                    return;
                }
            }

            // Runs before the recording decision, so in advanced mode the element is outlined even
            // if it is later ignored.
            HandleAdvancedRecordingMode(element);

            // Re-attaching on each non-mouse-over event picks up frames and select elements added
            // since the last attach. It is a no-op while the button-up handler suppresses it.
            if (eventType != EventType.MouseOver && !browser.IsAdvancedRecordingModeEnabled)
            {
                AttachToEvents();
            }

            ActionBase actionToPerform = null;
            ElementIdentification elementIdentification = null;

            // These types get an action even when they are not recordable, so they can be delayed
            // and recovered later.
            EventType[] possibleMouseEventsToAvoid =
                {
                    EventType.Click,
                    EventType.DoubleClick,
                    EventType.MouseDown
                };

            bool shouldRecordEvent = browser.IsAdvancedRecordingModeEnabled || ShouldRecordEvent(element, eventType);

            //DOUBLE CLICK PROCESSING
            if (!shouldRecordEvent && eventType == EventType.DoubleClick) // By design, in IE double click raises MouseOver, Click, DoubleClick and MouseUp
            {
                // For an unrecordable double click on a link, an ActionDoubleClick is emitted
                // here. The code below then also builds one for the delayed slot, because
                // DoubleClick is in the list above.
                elementIdentification = browser.GetElementIdentification(element);
                if (elementIdentification == null)
                {
                    return;
                }

                switch (elementIdentification.ElementType)
                {
                    case ElementType.Link:
                        {
                            OnActionPerformed(new ActionDoubleClick(elementIdentification));
                            break;
                        }
                }
            }

            //ELEMENTS THAT HAVE NO REGISTERED CLICK EVENT BUT ARE SUPPOSED TO BE RECORDED
            //E.G. ANCHORS AND CONTROLS (checkboxes)
            if (!shouldRecordEvent && eventType == EventType.HTMLClick)
            {
                // HTMLClick is never recordable through ShouldRecordEvent, so this block is the
                // only route by which a DOM click yields an action.
                elementIdentification = browser.GetElementIdentification(element);
                if (elementIdentification == null)
                {
                    return;
                }

                switch (elementIdentification.ElementType)
                {
                    case ElementType.Checkbox:
                    case ElementType.FileUploadField:
                        var inputEl = element as IHTMLInputElement;
                        if (inputEl == null)
                        {
                            return;
                        }

                        switch (elementIdentification.ElementType)
                        {
                            case ElementType.Checkbox:
                                // Records the checkbox state after the click and forces recording.
                                actionToPerform = new ActionCheckbox(elementIdentification, inputEl.@checked);
                                shouldRecordEvent = true;
                                break; 
                            case ElementType.FileUploadField:
                                // A file upload field is recorded as a click, and the parent
                                // processor is told that a file upload was requested.
                                actionToPerform = new ActionClick(elementIdentification);
                                shouldRecordEvent = true;
                                parentProcessor.NotifyFileUploadRequested(element as IHTMLInputFileElement);
                                break;
                        }
                        break;
                    case ElementType.Link:
                        // A link whose click is registered (a click-aware element) was recorded by the mouse click already.
                        if (!ShouldRecordEvent(element, EventType.Click))
                            OnActionPerformed(new ActionClick(elementIdentification));
                        break;
                }
            }


            // For HTMLClick, actionToPerform is set only for a checkbox or file upload field;
            // otherwise the switch below leaves it null, so nothing more is emitted.
            if (shouldRecordEvent || possibleMouseEventsToAvoid.Contains(eventType))
            {
                if (actionToPerform == null)
                {
                    if (elementIdentification == null)
                    {
                        elementIdentification = browser.GetElementIdentification(element);
                    }
                    if (elementIdentification == null)
                    {
                        return;
                    }

                    switch (eventType)
                    {
                        case EventType.HTMLClick:
                            break;
                        case EventType.Click:
                            actionToPerform = new ActionClick(elementIdentification);
                            break;
                        case EventType.DoubleClick:
                            actionToPerform = new ActionDoubleClick(elementIdentification);
                            break;
                        case EventType.MouseOver:
                            actionToPerform = new ActionMouseOver(elementIdentification);
                            break;
                        case EventType.MouseDown:
                            actionToPerform = new ActionMouseDown(elementIdentification);
                            break;
                        case EventType.MouseUp:
                            actionToPerform = new ActionMouseUp(elementIdentification);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("eventType", "Event type is unknown");
                    }

                }
            }


            // Any event except a recordable mouse-over ends the hover: pending text is flushed and
            // the held element is emitted as a mouse-over before the event's own action.
            if (!(eventType == EventType.MouseOver && shouldRecordEvent))
            {
                if (topmostMouseOverElement != null)
                {
                    TryActionTextWrite();
                    OnActionPerformed(new ActionMouseOver(topmostMouseOverElement));
                    topmostMouseOverElement = null;
                }
            }

            // Unrecordable MouseOver and MouseUp events, and an HTMLClick without a checkbox or
            // file upload field, end here.
            if (actionToPerform == null)
            {
                return;
            }

            if (shouldRecordEvent)
            {
                // The new action may complete a mouse-down and mouse-up pair and emit a delayed
                // click before the new action itself is emitted.
                TryDelayedPossibleClick(actionToPerform);

                // The line above has already cleared the delayed action. Setting it through the
                // property runs the settle logic once more, which finds nothing delayed.
                DelayedAction = null;
                TryActionTextWrite();
                // Outside advanced mode, a recordable mouse-over is not emitted at once but is
                // held by HandleMouseOverEvent.
                if (eventType == EventType.MouseOver && !browser.IsAdvancedRecordingModeEnabled)
                {
                    HandleMouseOverEvent(elementIdentification);
                }
                else
                {
                    OnActionPerformed(actionToPerform);
                }
                AttachToEvents();
            }
            else
            {
                // Replacing the delayed action settles the previous one first through the setter,
                // so at most one action is ever delayed.
                DelayedAction = actionToPerform;
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Dealying action that may need to be recorded. {0}", actionToPerform);
                }
            }
            log.VerboseFormat("ProcessEvent {0} exit: <{1}>", eventType, element != null ? element.tagName : string.Empty);
        }

        /// <summary>
        /// Moves the outline in advanced mode: restores the old element's border, saves the new
        /// element's border and sets a 1px solid border. With the mode off, the outline is removed
        /// and forgotten. An UnauthorizedAccessException from style access makes the code forget
        /// the outlined element without restoring it.
        /// </summary>
        private void HandleAdvancedRecordingMode(IHTMLElement element)
        {
            log.VerboseFormat("Advanced recording mode is: {0}",
                              browser.IsAdvancedRecordingModeEnabled ? "ENABLED" : "DISABLED");
            try
            {
                if (browser.IsAdvancedRecordingModeEnabled && lastActiveElement != element)
                {
                    if (lastActiveElement != null)
                    {
                        lastActiveElement.style.border = originalActiveElementBorder;
                    }
                    lastActiveElement = element;
                    originalActiveElementBorder = element.style.border;

                    const string HighlightingColor = "#0000ff";
                    element.style.border = "1px solid " + HighlightingColor;
                }
                else if (!browser.IsAdvancedRecordingModeEnabled && lastActiveElement != null)
                {
                    lastActiveElement.style.border = originalActiveElementBorder;
                    lastActiveElement = null;
                }
            }
            catch (UnauthorizedAccessException)
            {
                lastActiveElement = null;
            }
        }

        /// <summary>
        /// Walks from the element up through parentElement until the element or an ancestor is in
        /// the event's set or passes IsElementValidForEvent; reaching null returns false. Example:
        /// a click on a span inside a div with an inline onclick is recorded, with the span's
        /// identification, because the walk reaches the div.
        /// </summary>
        private bool ShouldRecordEvent(IHTMLElement element, EventType eventType)
        {
            log.VerboseFormat("ShouldRecordEvent {0} enter: <{1}>", eventType, element != null ? element.tagName : string.Empty);

            if (element == null)
            {
                return false;
            }

            bool isValidElement = false;
            HashSet<IHTMLElement> currentCollection = null;

            switch (eventType)
            {
                case EventType.Click:
                    currentCollection = onClickElements;
                    break;
                case EventType.DoubleClick:
                    currentCollection = onDblClickElements;
                    break;
                case EventType.MouseOver:
                    currentCollection = onMouseOverElements;
                    break;
                case EventType.MouseDown:
                    currentCollection = onMouseDownElements;
                    break;
                case EventType.MouseUp:
                    currentCollection = onMouseUpElements;
                    break;
                case EventType.HTMLClick:
                    return false; //Does not record the DOM click event for the time being
                default:
                    throw new ArgumentOutOfRangeException("eventType", "Event type is unknown");
            }
            
            // && binds tighter than ||, so the set check and the handler check are alternatives.
            isValidElement = currentCollection != null && currentCollection.Contains(element) || IsElementValidForEvent(element, eventType);
            log.VerboseFormat("ShouldRecordEvent {0} exit: <{1}>, record: {2}", eventType, element != null ? element.tagName : string.Empty, isValidElement);
            return isValidElement || ShouldRecordEvent(element.parentElement, eventType);
        }

        /// <summary>
        /// An element qualifies when the matching handler property holds anything other than
        /// DBNull.Value; for clicks, a match against ClickAwareElements also qualifies. A
        /// qualifying element is added to the event's set as a side effect.
        /// </summary>
        private bool IsElementValidForEvent(IHTMLElement element, EventType eventType)
        {
            if (element == null)
            {
                return false;
            }

            bool isValidElement = false;
            switch (eventType)
            {
                case EventType.Click:
                    isValidElement = element.onclick != DBNull.Value || ClickAwareElements.Any(identification => ElementMatchesIdentification(element, identification));
                    break;
                case EventType.DoubleClick:
                    isValidElement = element.ondblclick != DBNull.Value;
                    break;
                case EventType.MouseOver:
                    isValidElement = element.onmouseover != DBNull.Value;
                    break;
                case EventType.MouseDown:
                    isValidElement = element.onmousedown != DBNull.Value;
                    break;
                case EventType.MouseUp:
                    isValidElement = element.onmouseup != DBNull.Value;
                    break;
                case EventType.HTMLClick:
                    return false; //Does not record the DOM click event for the time being
                default:
                    throw new ArgumentOutOfRangeException("eventType", "Event type is unknown");
            }
            if(isValidElement)            
            {
                RegisterElement(element, eventType);
            }

            return isValidElement;
        }

        /// <summary>
        /// The tag name must match, ignoring case, unless the identification uses "*". With no
        /// attributes the tag match is enough; otherwise one present attribute that matches
        /// suffices. Example: an identification for input with type "submit" and name "*" matches
        /// input type="button" name="x" through the name wildcard.
        /// </summary>
        private bool ElementMatchesIdentification(IHTMLElement element, ElementIdentification identification)
        {
            if (identification.TagName != "*" && !element.tagName.Equals(identification.TagName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (identification.Attributes.Count == 0)
            {
                return true;
            }

            foreach (ElementAttribute attribute in identification.Attributes)
            {
                object attributeValue = element.getAttribute(attribute.Name);

                // Attributes missing on the element are skipped rather than failed; if none match,
                // the result is false.
                if (attributeValue == null || attributeValue == DBNull.Value)
                {
                    continue;
                }

                if (attribute.Value == "*" || attributeValue.ToString().Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same rule to a recorded identification instead of a live element: the tag
        /// with a "*" wildcard, then any one attribute whose name matches exactly and whose value
        /// matches ignoring case or is "*".
        /// </summary>
        private bool ElementMatchesIdentification(ElementIdentification element, ElementIdentification identification)
        {
            if (identification.TagName != "*" && !element.TagName.Equals(identification.TagName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (identification.Attributes.Count == 0)
            {
                return true;
            }
            foreach (var attribute in identification.Attributes)
            {

                if (element.Attributes.Any(a => a.Name == attribute.Name))
                {
                    var attributeValue = element.Attributes.FirstOrDefault(a => a.Name == attribute.Name);

                    if (attribute.Value == "*" || attributeValue != null && attributeValue.Value.Equals(attribute.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Raises the public WBKeyDown for subscribers before the processor handles the key.
        /// </summary>
        private void FireKeyDownEvent(object sender, WBKeyDownEventArgs e)
        {
            if (WBKeyDown != null)
            {
                WBKeyDown(sender, e);
            }
        }

        /// <summary>
        /// A DOM click from an attached browser or frame, processed as HTMLClick.
        /// </summary>
        private void ev_elemonclick(object sender, HTMLElementEventArgs e)
        {
            ProcessHTMLClickEvent(e.EventObj.srcElement);
        }

        /// <summary>
        /// Records a select change. For a single select, the selected option's value is used, or
        /// its text when the value is null, with the flag telling which. For a multiple select, the
        /// texts of all selected options are used if any selected option lacks a value, and their
        /// values otherwise. Example: selected options A (value "1") and B (no value) record the
        /// texts of A and B.
        /// </summary>
        private void selectEv_selectonchange(object sender, HTMLSelectElementEventArgs e)
        {
            if (e.EventObj.srcElement == null)
            {
                return;
            }
            var selectElement = e.EventObj.srcElement as IHTMLSelectElement;
            if (selectElement == null)
            {
                return;
            }

            ElementIdentification selIdentification = browser.GetElementIdentification(e.EventObj.srcElement);
            if (selIdentification == null)
            {
                return;
            }

            if (selectElement.multiple) // multiple select
            {
                var selValues = new List<string>();
                bool useTextValue = false;
                for (int i = 0; i < selectElement.length; ++i)
                {
                    var optionElement = selectElement.item(i, null) as IHTMLOptionElement;
                    if (optionElement != null && (optionElement.selected && optionElement.value == null))
                    {
                        useTextValue = true;
                        break;
                    }
                }
                for (int i = 0; i < selectElement.length; i++)
                {
                    var optionElement = selectElement.item(i, null) as IHTMLOptionElement;
                    if (optionElement != null && optionElement.selected)
                    {
                        selValues.Add(useTextValue ? optionElement.text : optionElement.value);
                    }
                }

                OnActionPerformed(new ActionSelectList(selIdentification, selValues, useTextValue));
                return;
            }

            var currentSelOption = selectElement.item(selectElement.selectedIndex, null) as IHTMLOptionElement;
            if (currentSelOption == null)
            {
                return;
            }

            if (currentSelOption.value != null)
            {
                OnActionPerformed(new ActionSelectList(selIdentification, currentSelOption.value, false));
            }
            else
            {
                OnActionPerformed(new ActionSelectList(selIdentification, currentSelOption.text, true));
            }
        }

        /// <summary>
        /// A focus loss with both a source and a target element flushes pending text, so text typed
        /// before focus moves elsewhere is emitted; without a target element nothing happens.
        /// </summary>
        private void ev_elemonfocusout(object sender, HTMLElementEventArgs e)
        {
            if (e.EventObj.srcElement == null || e.EventObj.toElement == null)
                return;

            TryActionTextWrite();
        }
        #endregion

        #endregion

        #region IDisposable

        /// <summary>
        /// Dispose object - this = all connected WBLog actions disconnected from events. When needed, please create new object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // Managed cleanup runs only on an explicit Dispose; the finalizer path only marks the
            // object disposed. Subscriptions made by RegisterEvents are removed only by
            // UnregisterEvents.
            if (!disposed)
            {
                if (disposing)
                {
                    // Select wrappers are unsubscribed and disposed but stay in the set.
                    foreach (var selectWithEvents in selectElements)
                    {
                        selectWithEvents.EventsObject.selectonchange -= selectEv_selectonchange;
                        selectWithEvents.Dispose();
                    }

                    DetachFromBrowsers(restoreHandlers: false);
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Destruktor = Disposes class
        /// </summary>
        ~UserInputEventProcessor()
        {
            // Only sets the disposed flag; the COM wrappers are not touched from the finalizer.
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Raised from wb_WBKeyDown before any processing; a subscriber that sets handled stops the
        /// key from being recorded.
        /// </summary>
        public event WBKeyDownEventHandler WBKeyDown;
    }
}
