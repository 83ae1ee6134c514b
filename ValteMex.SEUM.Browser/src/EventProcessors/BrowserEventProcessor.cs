/*
 * Turns low-level browser control events into recorded actions, request-tracking updates and error
 * notifications for a parent EventProcessor. RegisterEvents hooks navigation, refresh, URL-action
 * and protocol-handler events, and hooks the document-complete, refresh-end and document-changed
 * handlers only outside playback mode. A top-level BeforeNavigate2 restarts the shared
 * PageLoadStopwatch and clears the RequestsQueue. After that, protocol-handler events add,
 * redirect, finish or fail entries in the queue, and each change is raised through
 * BrowserRequestUpdated. NavigateComplete2 raises an ActionNavigate, and when the document title
 * is still empty it sends a second one from the next DocumentComplete that finds the main document
 * fully loaded.
 */
using System;
using System.Collections.Generic;
using ValteMex.Logging;
using csExWB;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using IfacesEnumsStructsClasses;
using Microsoft.Win32;
using StringComparison = System.StringComparison;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// Fires events for user actions
    /// </summary>
    internal class BrowserEventProcessor : IEventProcessor
    {
        private readonly SEUMWebBrowser browser;
        private readonly EventProcessor parentProcessor;
        private readonly Log log = new Log();

        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;

        public event EventHandler<EventArgs<BrowserRequest>> BrowserRequestUpdated;

        public event EventHandler<EventArgs<Int32>> NavigateError;

        public BrowserEventProcessor(EventProcessor parent, SEUMWebBrowser browser)
        {
            this.parentProcessor = parent;
            this.browser = browser;
            // One stopwatch serves the processor's whole lifetime and is handed to requestsQueue
            // on each Init, so request timestamps and PageLoadDuration share the same start time.
            stopwatch = new PageLoadStopwatch();
            requestsQueue = new RequestsQueue();
            // Mixed content is allowed by default; browser_ProcessUrlAction turns this flag into
            // the policy it answers.
            this.AllowMixedContent = true;
        }

        #region Public properties

        public Boolean AllowMixedContent { get; set; }

        /// <summary>
        /// Zero until some request has finished or failed since the last top-level navigation,
        /// because the stopwatch's end time is set only when RequestsQueue completes a request.
        /// </summary>
        public TimeSpan PageLoadDuration
        {
            get
            {
                return stopwatch.TotalDuration;
            }
        }

        #endregion

        public void RegisterEvents()
        {
            browser.InternalBrowser.BeforeNavigate2 += browser_BeforeNavigate2;
            browser.InternalBrowser.RefreshBegin += browser_RefreshBegin;
            browser.InternalBrowser.NavigateComplete2 += browser_NavigateComplete2;
            browser.InternalBrowser.ProcessUrlAction += browser_ProcessUrlAction;
            browser.InternalBrowser.NavigateError += browser_NavigateError;

            browser.InternalBrowser.ProtocolHandlerBeginTransaction += browser_ProtocolHandlerBeginTransaction;
            browser.InternalBrowser.ProtocolHandlerOnResponse += browser_ProtocolHandlerOnResponse;
            browser.InternalBrowser.ProtocolHandlerDataFullyAvailable += browser_ProtocolHandlerDataFullyAvailable;

            browser.InternalBrowser.ProtocolHandlerOperationFailed += browser_ProtocolHandlerOperationFailed;

            // In playback mode these three handlers are never attached, so the deferred navigation
            // action, the DocumentChanged dummy action and the AttachToEvents calls made from them
            // do not happen.
            if (!browser.IsPlaybackMode)
            {
                browser.InternalBrowser.DocumentComplete += browser_DocumentComplete;
                browser.InternalBrowser.RefreshEnd += browser_RefreshEnd;
                browser.InternalBrowser.WBOnDocumentChanged += browser_WBOnDocumentChanged;
            }
        }

        /// <summary>
        /// Detaches all handlers from RegisterEvents, including the three that are attached only
        /// outside playback mode.
        /// </summary>
        public void UnregisterEvents()
        {
            browser.InternalBrowser.BeforeNavigate2 -= browser_BeforeNavigate2;
            browser.InternalBrowser.RefreshBegin -= browser_RefreshBegin;
            browser.InternalBrowser.NavigateComplete2 -= browser_NavigateComplete2;
            browser.InternalBrowser.ProcessUrlAction -= browser_ProcessUrlAction;
            browser.InternalBrowser.NavigateError -= browser_NavigateError;
            browser.InternalBrowser.DocumentComplete -= browser_DocumentComplete;
            browser.InternalBrowser.RefreshEnd -= browser_RefreshEnd;
            browser.InternalBrowser.WBOnDocumentChanged -= browser_WBOnDocumentChanged;
            browser.InternalBrowser.ProtocolHandlerBeginTransaction -= browser_ProtocolHandlerBeginTransaction;
            browser.InternalBrowser.ProtocolHandlerOnResponse -= browser_ProtocolHandlerOnResponse;
            browser.InternalBrowser.ProtocolHandlerDataFullyAvailable -= browser_ProtocolHandlerDataFullyAvailable;
            browser.InternalBrowser.ProtocolHandlerOperationFailed -= browser_ProtocolHandlerOperationFailed;
        }

        /// <summary>
        /// Unregistering first keeps handlers from being attached twice, which would make each
        /// browser event be processed twice.
        /// </summary>
        public void ReregisterEvents()
        {
            UnregisterEvents();
            RegisterEvents();
        }

        #region Public members

        /// <summary>
        /// Covers only requests added since the queue's last Init, which runs on a top-level
        /// BeforeNavigate2 and on the retry path in browser_NavigateError.
        /// </summary>
        public Boolean IsRequestPending { get { return requestsQueue.IsRequestPending; } }

        public DateTime LastRequestChange { get { return requestsQueue.LastRequestChange; } }

        public IEnumerable<BrowserRequest> GetPendingRequests()
        {
            return requestsQueue.GetPendingRequests();
        }

        /// <summary>
        /// Sets if next url load is initiated by explicit navigation (actual change of URL) or it the page is already loaded in the browser (document complete or unknown).
        /// </summary>
        /// <param name="isExplicit"></param>
        public void SetExplicitNavigation(Boolean isExplicit)
        {
            this.isExplicitNavigation = isExplicit;
        }

        #endregion

        #region Event callers

        private void OnActionPerformed(ActionBase action)
        {
            if (ActionPerformed != null)
            {
                ActionPerformed(this, new EventArgs<ActionBase>(action));
            }
        }

        private void OnBrowserRequestUpdated(BrowserRequest request)
        {
            if (BrowserRequestUpdated != null)
            {
                BrowserRequestUpdated(this, new EventArgs<BrowserRequest>(request));
            }
        }

        private void OnNavigateError(Int32 errorCode)
        {
            if (NavigateError != null)
            {
                NavigateError(this, new EventArgs<Int32>(errorCode));
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Occurs before browser starts navigation.
        /// </summary>
        private void browser_BeforeNavigate2(object sender, BeforeNavigate2EventArgs e)
        {
            log.DebugFormat("{0} for URL: {1}, toplevel: {2}", "BeforeNavigate2", e.url, e.istoplevel);

            if (e.url.StartsWith("sw://"))
            {
                e.Cancel = true;
                OnActionPerformed(new ActionDummy(e.url));
                // The cancelled navigation leaves the loaded page, its state and requests as they are.
                return;
            }
            else if (e.url.StartsWith("javascript:"))
            {
                // Don't track Javascript navigation
                return;
            }
            parentProcessor.TryDelayedAction();
            // Status is reset to success with 200 before each tracked navigation;
            // browser_NavigateError overwrites it if the load then fails.
            browser.LastNavigationSuccessful = true;
            browser.LastNavigationStatusCode = 200;

            // New browsing session (top-level document)
            if (e.istoplevel)
            {
                // Restarts the stopwatch and clears pending and finished requests. Frame
                // navigations skip this step, so their requests add to the current page instead of
                // starting over.
                InitRequestsQueue();
            }
        }     

        private void browser_RefreshBegin(object sender)
        {
            // A refresh resets the navigation status as a navigation does, but it neither clears
            // the request queue nor restarts the stopwatch.
            log.VerboseFormat("{0} for URL: {1}", "RefreshBegin", browser.CurrentUrl);
            browser.LastNavigationSuccessful = true;
            browser.LastNavigationStatusCode = 200;
        }

        /// <summary>
        /// Occurs when navigation to URL completes.
        /// </summary>
        private void browser_NavigateComplete2(object sender, NavigateComplete2EventArgs e)
        {
            log.DebugFormat("{0} for URL: {1}, toplevel: {2}", "NavigateComplete2", e.url, e.istoplevel);

            // Top-level navigation (not in a frame) finished
            if (e.istoplevel)
            {
                // Example: if SetExplicitNavigation(true) was not called, a navigation that
                // follows a performed action which cannot cause navigation counts as explicit.
                // When the last action can cause navigation, or no action has been performed yet,
                // isExplicit is false.
                var isExplicit = isExplicitNavigation || (parentProcessor.AnyActionPerformed && !parentProcessor.LastActionCanCauseNavigation);

                OnActionPerformed(new ActionNavigate(browser.DocumentTitle, e.url, isExplicit));

                // With an empty title, the action just raised carries no title, so a second
                // ActionNavigate is raised from DocumentComplete once the main document is fully
                // loaded.
                fireNavigationOnDocumentComplete = String.IsNullOrEmpty(browser.DocumentTitle);

                parentProcessor.NewPage();
            }

            // Cleared for frame navigations too, so a frame that completes first uses up the flag
            // before the top-level NavigateComplete2 arrives.
            isExplicitNavigation = false;
        }

        /// <summary>
        /// Occurs when document inside of the browser finished loading.
        /// </summary>
        private void browser_DocumentComplete(object sender, DocumentCompleteEventArgs e)
        {
            log.DebugFormat("{0} for URL: {1}, toplevel: {2}", "DocumentComplete", e.url, e.istoplevel);

            // DocumentComplete events that arrive before the main document is fully loaded do
            // nothing. After that, every DocumentComplete, including one for a frame, attaches the
            // parent to the browser carried in the event args.
            if (browser.InternalBrowser.MainDocumentFullyLoaded)
            {
                if (fireNavigationOnDocumentComplete)
                {
                    // isExplicitNavigation was already cleared by NavigateComplete2 unless
                    // SetExplicitNavigation was called again in between.
                    var isExplicit = isExplicitNavigation || (parentProcessor.AnyActionPerformed && !parentProcessor.LastActionCanCauseNavigation);
                    // IsFromDocumentCompleteEvent marks this as the deferred second action for a
                    // top-level navigation whose title was empty in NavigateComplete2.
                    OnActionPerformed(new ActionNavigate(browser.DocumentTitle, e.url, isExplicit) { IsFromDocumentCompleteEvent = true });
                    // Reset so at most one deferred action follows each top-level
                    // NavigateComplete2 that asked for one.
                    fireNavigationOnDocumentComplete = false;
                }

                // The browser is cast with as, so an object that is not an IWebBrowser2 reaches
                // AttachToEvents as null.
                parentProcessor.AttachToEvents(e.browser as IWebBrowser2);
            }
        }

        private void browser_RefreshEnd(object sender)
        {
            log.VerboseFormat("{0} for URL: {1}", "RefreshEnd", browser.CurrentUrl);
            // RefreshEnd carries no browser object, so the parameterless AttachToEvents overload
            // is used.
            parentProcessor.AttachToEvents();
        }

        private void browser_WBOnDocumentChanged(object sender, System.EventArgs e)
        {
            // Each document change is reported as an ActionDummy named DocumentChanged before the
            // parent tries its delayed action.
            OnActionPerformed(new ActionDummy("DocumentChanged"));
            parentProcessor.TryDelayedAction();
        }

        private void browser_ProcessUrlAction(object sender, ProcessUrlActionEventArgs e)
        {
            // Only MIXED_CONTENT gets an answer; for every other URL action, handled is left
            // unset.
            switch (e.urlAction)
            {
                case URLACTION.MIXED_CONTENT:

                    // Let want to load HTTP content from HTTPS sites. This might change in future.
                    e.urlPolicy = AllowMixedContent ? URLPOLICY.ALLOW : URLPOLICY.DISALLOW;
                    e.handled = true;
                    break;
                default: break;
            }
        }

        private void browser_NavigateError(object sender, NavigateErrorEventArgs e)
        {
            log.WarnFormat("Navigate error: URL: {0}, StatusCode: {1}, TargetFrame: {2}", e.url, e.statuscode, e.targetframe);

            // This check ignores case, unlike the case-sensitive prefix checks in
            // browser_BeforeNavigate2.
            if (e.url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                log.Debug("Navigation error for javascript code. Ignoring.");
                return;
            }

            // If error happens somewhere in the middle of page load, ignore.
            if (e.browser != browser.InternalBrowser.WebbrowserObject)
            {
                log.Debug("Navigation error in frame of iframe. Ignoring.");
                return;
            }

            // For this status code the load is stopped, the queue and stopwatch are reset, the
            // page is refreshed, and listeners get NavigateError. LastNavigationStatusCode keeps
            // its earlier value.
            if (e.statuscode == -2146697208)
            {
                log.Debug("Refreshing to retry page load.");
                browser.InternalBrowser.Stop();
                InitRequestsQueue();
                // Force refresh (cached may have error page)
                browser.InternalBrowser.Refresh();
                OnNavigateError(e.statuscode);
            }
            else
            {
                // Any other status code is stored but not raised through NavigateError.
                browser.LastNavigationStatusCode = e.statuscode;
            }

            // Set on both paths, so the navigation counts as unsuccessful until a later
            // BeforeNavigate2 or RefreshBegin resets it.
            browser.LastNavigationSuccessful = false;
        }

        /// <summary>
        /// Occurs when download of HTTP/FTP data fails
        /// </summary>
        private void browser_ProtocolHandlerOperationFailed(object sender, ProtocolHandlerOperationFailedEventArgs e)
        {
            log.VerboseFormat("{0}: {1}", "OperationFailed", e.URL);
            // A URL missing from the pending set yields null, and that null is still passed to
            // BrowserRequestUpdated listeners.
            var request = requestsQueue.FailRequest(e.URL);
            OnBrowserRequestUpdated(request);
        }

        private void browser_ProtocolHandlerDataFullyAvailable(object sender, ProtocolHandlerDataFullyAvailableEventArgs e)
        {
            log.VerboseFormat("{0}: {1}", "DataFullyAvailable", e.URL);
            // Success and failure take the same route through the queue; only the timestamp set on
            // the request differs.
            var request = requestsQueue.FinishRequest(e.URL);
            OnBrowserRequestUpdated(request);
        }

        private void browser_ProtocolHandlerOnResponse(object sender, ProtocolHandlerOnResponseEventArgs e)
        {
            log.VerboseFormat("{0}: {1}", "OnResponse", e.URL);
            // Passing the redirect target lets the queue also file the request under that URL, so
            // the later finish or fail event can find it by either URL.
            var requestUpdated = requestsQueue.SetResponseForRequest(e.URL, e.RedirectedUrl);
            OnBrowserRequestUpdated(requestUpdated);
        }

        /// <summary>
        /// Occurs before request for each subresource of a page is made and at the beginning of each page request. Useful to track single requests, especially if onreadystatechange is not triggered.
        /// </summary>
        private void browser_ProtocolHandlerBeginTransaction(object sender, ProtocolHandlerBeginTransactionEventArgs e)
        {
            log.VerboseFormat("{0}: {1}", "BeginTransaction", e.URL);
            // A malformed URL yields null from the queue, which listeners still receive, and an
            // empty URL throws ArgumentException here.
            var requestUpdated = requestsQueue.AddPendingRequest(e.URL);
            OnBrowserRequestUpdated(requestUpdated);
        }

        #endregion

        #region Private methods and data

        /// <summary>
        /// Listeners first get a request whose URL is null as a reset signal. The stopwatch
        /// restarts before the queue receives it, so new requests record the new page's start time.
        /// </summary>
        private void InitRequestsQueue()
        {
            // Clear progress indicator to active after presumably authentication dialog
            OnBrowserRequestUpdated(new BrowserRequest() { URL = null });
            log.Debug("Clearing pending requests");
            stopwatch.Start();
            requestsQueue.Init(stopwatch);
        }

        /// <summary>
        /// Shared with requestsQueue, which reads its clock for timestamps and calls SetTime on
        /// each completed request.
        /// </summary>
        private readonly PageLoadStopwatch stopwatch;

        // Temporary members used to eliminate duplicate events In IE7
        private Boolean isExplicitNavigation;
        /// <summary>
        /// Set in NavigateComplete2 when the title was empty, and cleared once DocumentComplete
        /// raises the deferred action.
        /// </summary>
        private Boolean fireNavigationOnDocumentComplete;
        /// <summary>
        /// Created once in the constructor; InitRequestsQueue empties it rather than replacing it.
        /// </summary>
        private RequestsQueue requestsQueue;

        #endregion
    }
}
