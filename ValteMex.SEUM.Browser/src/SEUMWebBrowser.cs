/*
 * Hosts a wrapped IE-based browser control inside a WinForms control and exposes it through
 * IBrowser for recording and playing back user actions. An EventProcessor created in the
 * constructor does the event work, and this class re-raises each of its events with itself as
 * sender. The inner browser control is created by AddWebBrowser and torn down by RemoveWebBrowser,
 * and playback recreates it so that events are registered afresh. The class also builds an
 * ElementIdentification for an HTML element from its attributes, its DOM path, its frame path, its
 * center point and its position among identical elements.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using csExWB;
using IfacesEnumsStructsClasses;
using mshtml;
using ValteMex.Logging;
using ValteMex.SEUM.Browser.EventProcessors;
using ValteMex.SEUM.Browser.Events;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Element;
using ValteMex.SEUM.Common.Native;
using AuthenticateEventArgs = ValteMex.SEUM.Browser.Events.AuthenticateEventArgs;

namespace ValteMex.SEUM.Browser
{
    public class SEUMWebBrowser : Control, IBrowser
    {
        /// <summary>
        /// Inner browser control; it is null between RemoveWebBrowser and the next AddWebBrowser,
        /// so members that tolerate this (CurrentUrl, WaitForReady) check for null.
        /// </summary>
        private cEXWB wb;

        /// <summary>
        /// Receives the browser's raw events and raises the higher-level events that the handlers
        /// in this class forward; created once and kept for the control's lifetime.
        /// </summary>
        private readonly EventProcessor eventProcessor;

        private bool disposed;

        /// <summary>
        /// Backing field for IsPlaybackMode; change it through the property so the event processor
        /// re-registers its events.
        /// </summary>
        private bool isPlaybackMode;

        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;

        public event EventHandler<EventArgs<BrowserRequest>> BrowserRequestUpdated;

        public event EventHandler<EventArgs<Int32>> NavigateError;

        public event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadStart;

        public event EventHandler<EventArgs<FileDownloadDescription>> FileDownloadEnd;

        public event EventHandler<EventArgs<Int32>> FileDownloadProgress;

        public event EventHandler<FileDownloadEventArgs> FileDownloadRequested;

        public event EventHandler<DialogEventArgs> DialogDisplayed;

        public event EventHandler<AuthenticateEventArgs> AuthenticationRequested;

        public event EventHandler PageProcessingStart;

        public event EventHandler PageProcessingEnd;

        public event EventHandler<NewWindowEventArgs> NewWindow;

        public event EventHandler<EventArgs<String>> StatusTextChanged;

        public event EventHandler<EventArgs<string>> CloseWindow;

        public event EventHandler FileUploadSelectionStart;

        public event EventHandler<EventArgs<FileUploadEventArgs>> FileUploadSelectionEnd;

        public event EventHandler<EventArgs<FileUploadDescription>> FileUploadBackupStart;

        public event EventHandler<EventArgs<FileUploadDescription>> FileUploadBackupEnd;

        public event EventHandler<EventArgs<Int32>> FileUploadBackupProgress;

        readonly Log log = new Log();

        public SEUMWebBrowser(EventProcessorType registerEventProcessors)
        {
            // The processor gets this control so it can reach the browser; its handlers are hooked
            // before AddWebBrowser calls RegisterEvents, so events raised during registration are
            // already forwarded.
            eventProcessor = new EventProcessor(this, registerEventProcessors);

            eventProcessor.ActionPerformed += OnActionPerformed;
            eventProcessor.BrowserRequestUpdated += OnBrowserRequestUpdated;
            eventProcessor.NavigateError += OnNavigateError;
            eventProcessor.FileDownloadRequested += OnFileDownloadRequested;
            eventProcessor.FileDownloadStart += OnFileDownloadStart;
            eventProcessor.FileDownloadEnd += OnFileDownloadEnd;
            eventProcessor.FileDownloadProgress += OnFileDownloadProgress;
            eventProcessor.DialogDisplayed += OnDialogDisplayed;
            eventProcessor.AuthenticationRequested += OnAuthenticationRequested;
            eventProcessor.PageProcessingStart += OnPageProcessingStart;
            eventProcessor.PageProcessingEnd += OnPageProcessingEnd;
            eventProcessor.NewWindow += OnNewWindow;
            eventProcessor.CloseWindow += OnCloseWindow;
            eventProcessor.WBKeyDown += OnWBKeyDown;
            eventProcessor.FileUploadSelectionStart += OnFileUploadSelectionStart;
            eventProcessor.FileUploadSelectionEnd += OnFileUploadSelectionEnd;
            eventProcessor.FileUploadBackupStart += OnFileUploadBackupStart;
            eventProcessor.FileUploadBackupEnd += OnFileUploadBackupEnd;
            eventProcessor.FileUploadBackupProgress += OnFileUploadBackupProgress;

            AddWebBrowser();
        }

        /// <summary>
        /// Tears down the browser control first, then unhooks the processor handlers that the
        /// constructor added and disposes the processor; base.Dispose runs in the finally block
        /// even if teardown throws.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            try
            {
                // Managed teardown happens only on an explicit Dispose and only once; a finalizer
                // call (disposing false) goes straight to base.Dispose.
                if (disposing && !disposed)
                {
                    // remove web browser control
                    RemoveWebBrowser();

                    // unregister event processor events
                    eventProcessor.ActionPerformed -= OnActionPerformed;
                    eventProcessor.BrowserRequestUpdated -= OnBrowserRequestUpdated;
                    eventProcessor.NavigateError -= OnNavigateError;
                    eventProcessor.FileDownloadRequested -= OnFileDownloadRequested;
                    eventProcessor.FileDownloadStart -= OnFileDownloadStart;
                    eventProcessor.FileDownloadEnd -= OnFileDownloadEnd;
                    eventProcessor.FileDownloadProgress -= OnFileDownloadProgress;
                    eventProcessor.DialogDisplayed -= OnDialogDisplayed;
                    eventProcessor.AuthenticationRequested -= OnAuthenticationRequested;
                    eventProcessor.PageProcessingStart -= OnPageProcessingStart;
                    eventProcessor.PageProcessingEnd -= OnPageProcessingEnd;
                    eventProcessor.NewWindow -= OnNewWindow;
                    eventProcessor.CloseWindow -= OnCloseWindow;
                    eventProcessor.WBKeyDown -= this.OnWBKeyDown;
                    eventProcessor.FileUploadSelectionStart -= OnFileUploadSelectionStart;
                    eventProcessor.FileUploadSelectionEnd -= OnFileUploadSelectionEnd;
                    eventProcessor.FileUploadBackupStart -= OnFileUploadBackupStart;
                    eventProcessor.FileUploadBackupEnd -= OnFileUploadBackupEnd;
                    eventProcessor.FileUploadBackupProgress -= OnFileUploadBackupProgress;
                    eventProcessor.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
            disposed = true;
        }

        /// <summary>
        /// The finalizer passes false, so the browser and the event processor are not touched from
        /// the finalizer thread.
        /// </summary>
        ~SEUMWebBrowser()
        {
            Dispose(false);
        }

        /// <summary>
        /// Hides Control.Handle; the read is marshalled through Invoke so the window handle is read
        /// on the control's own thread, and the captured local carries the value back.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                IntPtr handle = IntPtr.Zero;

                Invoke(new Action(() =>
                {
                    handle = GetHandle();
                }));

                return handle;
            }
        }

        ///<summary>
        ///Interaction with the wrapped <see cref="cEXWB"/>.
        ///</summary>
        public cEXWB InternalBrowser
        {
            get { return wb; }
        }

        public string DocumentSource
        {
            get { return wb.DocumentSource; }
        }

        public string DocumentTitle
        {
            get { return wb.DocumentTitle; }
        }

        public Object NativeBrowser
        {
            get { return wb.WebbrowserObject; }
        }

        internal EventProcessor EventProcessor
        {
            get { return eventProcessor; }
        }

        #region IBrowser Members

        /// <summary>
        /// Returns an empty string while no browser control exists, for example while playback is
        /// recreating it.
        /// </summary>
        public string CurrentUrl
        {
            get
            {
                if (wb != null)
                    return wb.LocationUrl;
                else
                    return string.Empty;
            }
        }

        public IHTMLElement ActiveElement
        {
            get { return wb.GetActiveElement(); }
        }

        public bool IsPlaybackMode
        {
            get { return isPlaybackMode; }
            // Re-registers the processor's events only when the value actually changes, so setting
            // the same mode twice costs nothing.
            private set
            {
                if (isPlaybackMode == value) return;
                isPlaybackMode = value;
                eventProcessor.ReregisterEvents();
            }
        }

        public Boolean CanGoBack
        {
            get { return wb.CanGoBack; }
        }

        public Boolean CanGoForward
        {
            get { return wb.CanGoForward; }
        }

        internal Boolean IsCapsLockActive
        {
            get
            {
                return IsKeyLocked(Keys.Capital);
            }
        }

        public Boolean IsAdvancedRecordingModeEnabled
        {
            // True only while both Ctrl and Shift are held at the moment of the read.
            get { return ((ModifierKeys & Keys.Control) != 0) && ((ModifierKeys & Keys.Shift) != 0); }
        }

        public IEnumerable<ElementIdentification> ClickAwareElements
        {
            get { return eventProcessor.ClickAwareElements; }
            set { eventProcessor.ClickAwareElements = value; }
        }

        public IEnumerable<ElementIdentification> PossibleClickAwareElements
        {
            get { return eventProcessor.PossibleClickAwareElements; }
            set { eventProcessor.PossibleClickAwareElements = value; }
        }

        public Boolean AllowMixedContent
        {
            get { return eventProcessor.AllowMixedContent; }
            set { eventProcessor.AllowMixedContent = value; }
        }

        public Boolean LastNavigationSuccessful { get; set; }

        public Int32 LastNavigationStatusCode { get; set; }

        public TimeSpan PageLoadDuration { get { return eventProcessor.PageLoadDuration; } }

        public void BeginPlayback()
        {
            this.BeginPlaybackInternal();
        }

        public void EndPlayback()
        {
            EndPlaybackInternal();
        }

        public void BeginNewActionPlayback()
        {
            eventProcessor.BeginNewActionPlayback();
        }

        /// <summary>
        /// Sets the processor's new-window flag before navigating so the flag is already in place
        /// for the navigation's events, then blocks in WaitForReady until the page completes.
        /// </summary>
        public void Navigate(String url, Boolean newWindow)
        {
            if (url == null) throw new ArgumentNullException("url");
            eventProcessor.SetNewWindowNavigation(newWindow);
            wb.Navigate(url);
            wb.Focus();
            WaitForReady();
        }

        public void Back()
        {
            wb.GoBack();
        }

        public void Forward()
        {
            wb.GoForward();
        }

        /// <summary>
        /// Polls every 200 ms until the browser is neither busy nor short of READYSTATE_COMPLETE,
        /// pumping the message queue each round so the browser's events can run on this thread; a
        /// COM error ends the wait and is only logged.
        /// </summary>
        public void WaitForReady()
        {
            try
            {
                while (wb == null || wb.Busy || wb.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
                {
                    // The loop condition is also true when the control is null, so this break is
                    // what stops the wait when the browser has been removed.
                    if (wb == null) break;
                    // Join on the current thread waits like a sleep for up to 200 ms; DoEvents
                    // then processes pending window messages.
                    Thread.CurrentThread.Join(200);
                    Application.DoEvents();
                }
            }
            catch (COMException exc)
            {
                log.Error("Error waiting for ready browser.", exc);
            }
        }

        public void LoadHtmlIntoBrowser(String html)
        {
            if (html == null) throw new ArgumentNullException("html");
            InternalBrowser.LoadHtmlIntoBrowser(html);
        }

        public IEnumerable<ActionBase> GetPendingActions()
        {
            return eventProcessor.GetPendingActions();
        }

        public void AddOneTimeAuthenticationDialogHandler(String username, String password, Boolean cancel)
        {
            eventProcessor.AddOneTimeAuthenticationDialogHandler(username, password, cancel);
        }

        public void AddOneTimeDialogHandler(int result)
        {
            eventProcessor.AddOneTimeDialogHandler(result);
        }

        public void AddPermanentSimpleDialogHandler()
        {
            eventProcessor.AddPermanentSimpleDialogHandler();
        }

        public void RemovePermanentSimpleDialogHandler()
        {
            eventProcessor.RemovePermanentSimpleDialogHandler();
        }

        public Boolean IsRequestPending
        {
            get { return eventProcessor.IsRequestPending; }
        }

        public DateTime LastRequestChange
        {
            get { return eventProcessor.LastRequestChange; }
        }

        public IEnumerable<BrowserRequest> GetPendingRequests()
        {
            return eventProcessor.GetPendingRequests();
        }

        public Stream GetPageScreenshotStream()
        {
            // Captures the rendered page as a 32-bit RGB PNG through the inner control.
            return wb.GetBrowserImageStream(PixelFormat.Format32bppRgb, System.Drawing.Imaging.ImageFormat.Png);
        }

        public FileDownloadDescription GetLastFileDownload()
        {
            return this.EventProcessor.LastFileDownload;
        }

        public Boolean WasFileDownload()
        {
            return this.EventProcessor.WasFileDownload;
        }

        public void SetFileDownload(Boolean doDownload, long? maxDownloadSize)
        {
            this.EventProcessor.SetFileDownload(doDownload, maxDownloadSize);
        }

        public Boolean IsFileDownloadPending
        {
            get { return this.EventProcessor.IsFileDownloadPending; }
        }

        public void CancelFileDownload()
        {
            this.EventProcessor.CancelFileDownload();
        }

        public PrivacyTemplate GetCookiesPrivacyTemplate(PrivacyType type)
        {
            return WinInet.GetCookiesPrivacyTemplate(type);
        }

        public void SetCookiesPrivacyTemplate(PrivacyTemplate template)
        {
            WinInet.SetCookiesPrivacyTemplate(template);
        }

        /// <summary>
        /// Clears the control's session cookies and then the persistent WinInet cookie store.
        /// </summary>
        public void ClearCookies()
        {
            wb.ClearSessionCookies();
            WinInet.ClearCookies();
        }

        public void ClearCache()
        {
            WinInet.ClearCache();
        }

        /// <summary>
        /// Detaches this control from the inner browser: the browser stops registering as a
        /// browser, the status-text handler is removed and the processor drops its events;
        /// RemoveWebBrowser calls this before disposing the control.
        /// </summary>
        public void Unregister()
        {
            wb.RegisterAsBrowser = false;
            wb.StatusTextChange -= wb_StatusTextChange;
            eventProcessor.UnregisterEvents();
        }

        public void OnFileUploadSelectionEnd(string fullname)
        {
            this.EventProcessor.OnFileUploadSelectionEnd(fullname);
        }

        public void OnCancelFileUploadSelection()
        {
            this.EventProcessor.OnCancelFileUploadSelection();
        }

        public void StartFileUploadDialogWatcher(string backupFullName)
        {
            this.EventProcessor.StartFileUploadDialogWatcher(backupFullName);
        }

        public void WaitUntilFileUploadDialogIsClosed()
        {
            this.EventProcessor.WaitUntilFileUploadDialogIsClosed();
        }

        public void PauseFileUploadBackup()
        {
            this.EventProcessor.PauseFileUploadBackup();
        }

        public void ContinueFileUploadBackup()
        {
            this.EventProcessor.ContinueFileUploadBackup();
        }

        public void StopFileUploadBackup()
        {
            this.EventProcessor.StopFileUploadBackup();
        }

        #endregion

        #region Internal members

        internal Keys GetModifierKeys()
        {
            return ModifierKeys;
        }

        internal List<IWebBrowser2> GetFrames(IWebBrowser2 browser)
        {
            if (browser == null) throw new ArgumentNullException("browser");
            return wb.GetFrames(browser);
        }

        /// <summary>
        /// True when the current document has any source text.
        /// </summary>
        internal Boolean VerifyDocumentSource()
        {
            return wb.DocumentSource.Length > 0;
        }

        /// <summary>
        /// Order matters: the mode is set first so that RegisterEvents inside AddWebBrowser runs
        /// with playback already on, then a fresh browser control replaces the old one, a permanent
        /// simple dialog handler is installed, and the processor is told a new page begins.
        /// </summary>
        private void BeginPlaybackInternal()
        {
            IsPlaybackMode = true;
            RemoveWebBrowser();
            AddWebBrowser();
            AddPermanentSimpleDialogHandler();
            EventProcessor.NewPage();
        }

        /// <summary>
        /// Reverses only the mode and the dialog handler; the browser control created for playback
        /// stays in place.
        /// </summary>
        private void EndPlaybackInternal()
        {
            IsPlaybackMode = false;
            RemovePermanentSimpleDialogHandler();
        }

        #endregion

        #region Private members

        /// <summary>
        /// Creates the inner control filling this control, registers the processor's events on it,
        /// sets the scripting object that page script can call, gives it focus, and subscribes
        /// status-text changes before enabling RegisterAsBrowser.
        /// </summary>
        private void AddWebBrowser()
        {
            log.Debug("Adding browser control.");

            wb = new cEXWB();
            wb.Dock = DockStyle.Fill;
            Controls.Add(wb);
            eventProcessor.RegisterEvents();
            wb.ObjectForScripting = new BrowserScriptingObject(this);
            wb.BringToFront();
            wb.SetFocus();
            wb.StatusTextChange += wb_StatusTextChange;
            wb.RegisterAsBrowser = true;
        }

        /// <summary>
        /// Does nothing if there is no live control. Failures during unregistering or disposing are
        /// logged, and the field is nulled in the finally block whatever happens, so the next
        /// AddWebBrowser always starts from a new control.
        /// </summary>
        private void RemoveWebBrowser()
        {
            log.Debug("Removing browser control.");
            if (wb != null && !wb.IsDisposed)
            {
                try
                {
                    try
                    {
                        Unregister();
                        Controls.Remove(wb);
                        wb.Dispose();
                    }
                    catch (Exception exc)
                    {
                        log.ErrorFormat("Unable to dispose browser control: {0}", exc);
                    }
                }
                finally
                {
                    wb = null;
                }
            }
        }

        IntPtr GetHandle()
        {
            return base.Handle;
        }

        /// <summary>
        /// Builds the description used to find the element again: tag type, attributes, DOM path,
        /// frame path, center coordinates and index among identical elements; returns null for a
        /// null element or when reading the element throws UnauthorizedAccessException.
        /// </summary>
        internal ElementIdentification GetElementIdentification(IHTMLElement element)
        {
            if (element == null) return null;

            // Element types whose inner HTML is stored as part of the identification; other types
            // are identified without their content.
            var getUpdatedSourceCodeElements = new[]
                {
                    ElementType.Link, ElementType.Button, ElementType.Div, ElementType.ListItem,
                    ElementType.Label, ElementType.Span, ElementType.SelectList, ElementType.Option
                };


            try
            {
                var identification = new ElementIdentification(element.tagName);
                if (getUpdatedSourceCodeElements.Contains(identification.ElementType))
                {
                    identification.InnerHtml = element.innerHTML;
                }

                identification.Attributes.AddRange(GetElementAttributes(element));
                // For checkboxes and radios the "value" attributes (the declared one and the live
                // value) are removed, so the identification does not depend on that value.
                if (identification.ElementType == ElementType.Checkbox || identification.ElementType == ElementType.RadioButton)
                {
                    identification.Attributes.RemoveAll(a => a.Name.Equals("value", StringComparison.OrdinalIgnoreCase));
                }
                identification.Location = GetElementDOMLocation(element);
                identification.FramesLocation = GetElementFramesLocation(element);
                identification.Coordinates = GetElementCoordinates(element);
                // Runs after the attributes are final, because the count compares other elements
                // against exactly this attribute list.
                identification.IndexInGroup = GetElementIndexInGroupOfSameElements(element, identification);
                return identification;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }

        
        /// <summary>
        /// Collects only attributes that are specified on the element. Returns null, not an empty
        /// list, when the element is not a DOM node; a node with no attribute collection still
        /// yields the input fix-ups below.
        /// </summary>
        private IEnumerable<ElementAttribute> GetElementAttributes(IHTMLElement element)
        {
            var node = element as IHTMLDOMNode;
            if (node == null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Element is not IHTMLDOMNode: {0}", element.outerHTML);
                }
                return null;
            }

            var attributes = new List<ElementAttribute>();

            if (node.attributes != null)
            {
                foreach (IHTMLDOMAttribute a in node.attributes)
                {
                    if (a.specified)
                    {
                        // An empty value is stored as the attribute's own name (disabled becomes
                        // disabled=disabled), except for style, which is read from the live
                        // style's cssText.
                        if (a.nodeValue == null || string.IsNullOrEmpty(a.nodeValue.ToString()))
                        {
                            if (a.nodeName.Equals("style", StringComparison.OrdinalIgnoreCase) && element.style != null) // style property is empty even though it contains style definition
                            {
                                attributes.Add(new ElementAttribute(a.nodeName, element.style.cssText));
                            }
                            else
                            {
                                attributes.Add(new ElementAttribute(a.nodeName, a.nodeName));
                            }
                        }
                        else
                        {
                            // some properties (e.g. wired events) are recorded as 'System.__ComObject'
                            // that is useless for us -> only add if it's not COM object
                            if (!a.nodeValue.GetType().FullName.Equals("System.__ComObject"))
                            {
                                attributes.Add(new ElementAttribute(a.nodeName, a.nodeValue.ToString()));
                            }
                        }
                    }
                }
            }
            else
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Element with null attribute collection: {0}", element.outerHTML);
                }
            }

            // fix input elements - necessary in case input element is empty
            var inputElement = element as IHTMLInputElement;
            if (inputElement != null)
            {
                // The live value is added in addition to any declared value attribute, so a
                // typed-in input is identified by what it currently holds.
                if (inputElement.value != null)
                {
                    attributes.Add(new ElementAttribute("value", inputElement.value));
                }

                // fix empty input type
                if (!attributes.Any(a => a.Name.Equals("type", StringComparison.OrdinalIgnoreCase)))
                {
                    log.Debug("Element is input element, but has not 'type' attribute specified. Trying to get type attribute.");
                    // try to get type attribute value by regex
                    var match = Regex.Match(element.outerHTML, @" type=""?(?<type>[a-z\-]+)""?");
                    if (match.Success)
                    {
                        var type = match.Groups["type"].Value;
                        log.DebugFormat("Type attribute for element is '{0}'.", type);
                        attributes.Add(new ElementAttribute("type", type));
                    }
                    else
                    {
                        log.Debug("Element has no type attribute, assuming it is of type 'text'.");
                    }
                }
            }

            return attributes;
        }

        /// <summary>
        /// Counts earlier elements in the document with the same tag whose attribute list equals
        /// the identification's attributes, ignoring value on checkboxes and radios as
        /// GetElementIdentification does. For example, if the element is the third of three buttons
        /// with identical attributes, the result is 2.
        /// </summary>
        private int GetElementIndexInGroupOfSameElements(IHTMLElement element, ElementIdentification identification)
        {
            using (log.Block("GetElementIndexInSameElements"))
            {
                var document = (element.document as IHTMLDocument3);
                var groupElements = document.getElementsByTagName(element.tagName);

                var numberOfIndentical = 0;
                // The list from getElementsByTagName is in document order, so stopping at the
                // element itself leaves only the elements before it counted.
                foreach (IHTMLElement e in groupElements)
                {
                    // when we met the element itself, we can stop
                    if (e == element) break;

                    var attributes = GetElementAttributes(e);

                    // fix input elements - necessary in case input element is empty
                    if (identification.ElementType == ElementType.Checkbox || identification.ElementType == ElementType.RadioButton)
                    {
                        attributes = attributes.Except(attributes.Where(a => a.Name.Equals("value", StringComparison.OrdinalIgnoreCase)));
                    }

                    // Lists of equal length where every attribute of the other element is found in
                    // the identification are counted as identical.
                    if (attributes.Count() == identification.Attributes.Count)
                    {
                        var areEqual = true;
                        foreach (var attribute in attributes)
                        {
                            if (!identification.Attributes.Any(a => a == attribute))
                            {
                                areEqual = false;
                                break;
                            }
                        }
                        if (areEqual)
                        {
                            numberOfIndentical += 1;
                        }
                    }
                }
                return numberOfIndentical;
            }
        }

        /// <summary>
        /// Walks from the element up to the root, adding each level innermost first as tag plus
        /// index among same-tag siblings; the root is added by tag name only.
        /// </summary>
        private ElementLocation GetElementDOMLocation(IHTMLElement element)
        {
            var location = new ElementLocation();
            for (var parentElement = element; parentElement != null; parentElement = parentElement.parentElement)
            {
                if (parentElement.parentElement == null)
                {
                    // no more parent elements, this is the "html" element
                    location.AddParent(parentElement.tagName);
                    break;
                }
                else
                {
                    var childIndex = GetChildIndex(parentElement, parentElement.parentElement);
                    // A level whose index cannot be found (-1) is left out of the path instead of
                    // being stored with a bad index.
                    if (childIndex != -1)
                    {
                        location.AddParent(parentElement.tagName, childIndex);
                    }
                }
            }
            return location;
        }

        /// <summary>
        /// The index counts only earlier siblings with the same tag name, ignoring case. For
        /// example, children [div, span, div] give the second div index 1; -1 means the element was
        /// not among the children.
        /// </summary>
        private int GetChildIndex(IHTMLElement element, IHTMLElement parentElement)
        {
            var children = (IHTMLElementCollection)parentElement.children;
            var index = 0;
            foreach (IHTMLElement child in children)
            {
                if (child.Equals(element))
                {
                    return index;
                }
                if (child.tagName.Equals(element.tagName, StringComparison.OrdinalIgnoreCase))
                {
                    index += 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Walks from the element's window up through its parent windows, adding one FRAME entry
        /// with its index per level, innermost first, and ending with TOP.
        /// </summary>
        private ElementLocation GetElementFramesLocation(IHTMLElement element)
        {
            var location = new ElementLocation();

            var currenDocument = element.document as IHTMLDocument2;
            // An element without an IHTMLDocument2 document gets an empty frame path.
            if (currenDocument == null) return location;

            for (var currentWin = currenDocument.parentWindow; currentWin != null; currentWin = currentWin.parent)
            {
                // The top window has no parent or is its own parent; this is what ends the walk.
                if (currentWin.parent == null || currentWin.parent == currentWin.self)
                {
                    location.AddParent("TOP");
                    break;
                }

                // The IHTMLWindow4 cast only tests the window; if it fails, the partial path is
                // cleared so the caller gets an empty location instead of an incomplete one.
                var win4 = currentWin as IHTMLWindow4;
                if (win4 == null)
                {
                    log.Error("Window that is not IHTMLWindow4 instance. Unable to get frames location.");
                    location.Clear();
                    break;
                }

                location.AddParent("FRAME", GetFrameIndex(currentWin, currentWin.parent));
            }

            return location;
        }

        /// <summary>
        /// Looks the frame up by position in the parent's frames collection and compares the
        /// windows' self references; returns -1 when no frame matches.
        /// </summary>
        private int GetFrameIndex(IHTMLWindow2 frame, IHTMLWindow2 parentWindow)
        {
            var framesCount = parentWindow.frames.length;
            var index = 0;
            for (var idx = 0; idx < framesCount; idx++, index++)
            {
                object i = idx;
                // item takes its index as a boxed object by reference, so the loop variable is
                // boxed for each call and read back afterwards.
                var frameWindow = parentWindow.frames.item(ref i) as IHTMLWindow2;
                if (frameWindow != null)
                {
                    if (frame.self == frameWindow.self)
                    {
                        return index;
                    }
                }
                idx = (int)i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the element's center in the coordinates that ElementToPoint uses, with integer
        /// halving: a point of (100, 50) with a size of 80 by 20 gives (140, 60).
        /// </summary>
        private ElementCoordinates GetElementCoordinates(IHTMLElement element)
        {
            var pt = wb.ElementToPoint(element);
            var coordinates = new ElementCoordinates();
            coordinates.X = pt.X + element.offsetWidth / 2;
            coordinates.Y = pt.Y + element.offsetHeight / 2;
            return coordinates;
        }

        #endregion

        #region EventProcessor Handlers

        /// <summary>
        /// Forwarding handlers: each re-raises the processor's event with this control as sender,
        /// so subscribers see the control instead of the processor; an event with no subscribers is
        /// skipped.
        /// </summary>
        void OnActionPerformed(object sender, EventArgs<ActionBase> e)
        {
            if (log.IsDebugEnabled)
            {
                // The action is logged only when debug logging is on.
                log.Debug(e.Object);
            }
            if (ActionPerformed != null)
                ActionPerformed(this, e);
        }

        void OnBrowserRequestUpdated(object sender, EventArgs<BrowserRequest> e)
        {
            if (BrowserRequestUpdated != null)
                BrowserRequestUpdated(this, e);
        }

        void OnNavigateError(object sender, EventArgs<Int32> e)
        {
            if (NavigateError != null)
                NavigateError(this, e);
        }

        void OnFileDownloadStart(object sender, EventArgs<FileDownloadDescription> e)
        {
            if (FileDownloadStart != null) FileDownloadStart(this, e);
        }

        void OnFileDownloadEnd(object sender, EventArgs<FileDownloadDescription> e)
        {
            if (FileDownloadEnd != null) FileDownloadEnd(this, e);
        }

        void OnFileDownloadProgress(object sender, EventArgs<Int32> e)
        {
            if (FileDownloadProgress != null) FileDownloadProgress(this, e);
        }

        void OnFileDownloadRequested(object sender, FileDownloadEventArgs args)
        {
            if (FileDownloadRequested != null) FileDownloadRequested(this, args);
        }

        void OnDialogDisplayed(object sender, DialogEventArgs args)
        {
            if (DialogDisplayed != null) DialogDisplayed(this, args);
        }

        void OnAuthenticationRequested(object sender, AuthenticateEventArgs args)
        {
            if (AuthenticationRequested != null) AuthenticationRequested(this, args);
        }

        void OnPageProcessingStart(object sender, System.EventArgs args)
        {
            if (PageProcessingStart != null) PageProcessingStart(this, args);
        }

        void OnPageProcessingEnd(object sender, System.EventArgs args)
        {
            if (PageProcessingEnd != null) PageProcessingEnd(this, args);
        }

        /// <summary>
        /// Turns the browser's key-down into a standard KeyEventArgs, adding the modifier keys held
        /// at this moment, and passes it through this control's own OnKeyDown so KeyDown
        /// subscribers see it; any Handled set by them is copied back to the browser's arguments.
        /// </summary>
        void OnWBKeyDown(object sender, WBKeyDownEventArgs args)
        {
            var proxyEventArgs = new KeyEventArgs(args.keycode | GetModifierKeys()) {
                Handled = args.handled
            };

            OnKeyDown(proxyEventArgs);
            args.handled = proxyEventArgs.Handled;
        }

        void OnNewWindow(object sender, NewWindowEventArgs args)
        {
            if (this.NewWindow != null)
                this.NewWindow(this, args);
        }

        void OnCloseWindow(object sender, EventArgs<String> args)
        {
            if (this.CloseWindow != null)
            {
                this.CloseWindow(this, args);
            }
        }

        /// <summary>
        /// Converts the inner control's status text into a string event raised with this control as
        /// sender.
        /// </summary>
        void wb_StatusTextChange(object sender, StatusTextChangeEventArgs e)
        {
            if (this.StatusTextChanged != null)
                this.StatusTextChanged(this, new EventArgs<String>(e.text));
        }

        void OnFileUploadSelectionStart(object sender, System.EventArgs args)
        {
            if (this.FileUploadSelectionStart != null) this.FileUploadSelectionStart(this, args);
        }

        void OnFileUploadSelectionEnd(object sender, EventArgs<FileUploadEventArgs> args)
        {
            if (this.FileUploadSelectionEnd != null) this.FileUploadSelectionEnd(this, args);
        }

        void OnFileUploadBackupStart(object sender, EventArgs<FileUploadDescription> args)
        {
            if (this.FileUploadBackupStart != null) this.FileUploadBackupStart(this, args);
        }

        void OnFileUploadBackupEnd(object sender, EventArgs<FileUploadDescription> args)
        {
            if (this.FileUploadBackupEnd != null) this.FileUploadBackupEnd(this, args);
        }

        void OnFileUploadBackupProgress(object sender, EventArgs<Int32> args)
        {
            if (this.FileUploadBackupProgress != null) this.FileUploadBackupProgress(this, args);
        }

        /// <summary>
        /// Focus given to this container is passed on to the inner browser, so keyboard input
        /// reaches the page.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            InternalBrowser.Focus();
        }
        #endregion
    }
}
