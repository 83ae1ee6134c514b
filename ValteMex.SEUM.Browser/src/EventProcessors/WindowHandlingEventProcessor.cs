/*
 * Intercepts the browser control's window-opening and window-closing events and hands them to
 * listeners. Each handler first lets the parent processor try its delayed action, then raises
 * NewWindow or CloseWindow. For NewWindow3 and NewWindow2, the native browser of the
 * NewWindowBrowser that listeners leave in the event args is handed back to the control as the
 * target of the new window. HTML dialogs from WBEvaluteNewWindow and window closing are cancelled
 * instead, so no dialog opens and no window closes.
 */
using System;
using ValteMex.Logging;
using ValteMex.SEUM.Browser.Events;
using csExWB;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// Handles opening of new browser windows and closing of the browser window.
    /// </summary>
    internal class WindowHandlingEventProcessor : IEventProcessor
    {
        private readonly SEUMWebBrowser browser;
        private readonly EventProcessor parentProcessor;
        private readonly Log log = new Log();

        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;
        public event EventHandler<NewWindowEventArgs> NewWindow;
        public event EventHandler<EventArgs<String>> CloseWindow;

        public WindowHandlingEventProcessor(EventProcessor parent, SEUMWebBrowser browser)
        {
            this.parentProcessor = parent;
            this.browser = browser;
        }

        public void RegisterEvents()
        {
            browser.InternalBrowser.WindowClosing += browser_CloseWindow;
            browser.InternalBrowser.NewWindow3 += browser_NewWindow3;
            browser.InternalBrowser.NewWindow2 += browser_NewWindow2;
            browser.InternalBrowser.WBEvaluteNewWindow += browser_WBEvaluteNewWindow;
        }

        public void UnregisterEvents()
        {
            browser.InternalBrowser.WindowClosing -= browser_CloseWindow;
            browser.InternalBrowser.NewWindow3 -= browser_NewWindow3;
            browser.InternalBrowser.NewWindow2 -= browser_NewWindow2;
            browser.InternalBrowser.WBEvaluteNewWindow -= browser_WBEvaluteNewWindow;
        }

        public void ReregisterEvents()
        {
            UnregisterEvents();
            RegisterEvents();
        }

        /// <summary>
        /// Nothing to reset, because the processor keeps no per-page state apart from its handler
        /// subscriptions.
        /// </summary>
        public void Clear()
        {
        }

        /// <summary>
        /// Called by browser on when a new window is opened (window.open method was used).
        /// </summary>
        private void browser_WBEvaluteNewWindow(object sender, EvaluateNewWindowEventArgs e)
        {
            log.DebugFormat("New window (HTML dialog) opening for: {0}", e.url);
            parentProcessor.TryDelayedAction();

            // Notify anyone who cares
            NewWindowEventArgs eventArgs = new NewWindowEventArgs(e.url, true);
            // Here the args are flagged true for the dialog case. Any browser a listener sets is
            // not used, because the request is cancelled below.
            if (NewWindow != null)
            {
                NewWindow(this, eventArgs);
            }

            // Don't allow browser to open actual window
            e.Cancel = true;
        }

        private void browser_NewWindow3(object sender, NewWindow3EventArgs e)
        {
            log.DebugFormat("New window opening for: {0}", e.url);
            parentProcessor.TryDelayedAction();

            // Unlike NewWindow2, this event supplies the target URL. The control receives whatever
            // NewWindowBrowser holds after the listeners run.
            NewWindowEventArgs eventArgs = new NewWindowEventArgs(e.url);
            if (NewWindow != null)
            {
                NewWindow(this, eventArgs);
            }

            // Pass out new browser to which will new window open
            e.browser = eventArgs.NewWindowBrowser.NativeBrowser;
        }

        private void browser_NewWindow2(object sender, NewWindow2EventArgs e)
        {
            parentProcessor.TryDelayedAction();

            // The cast selects the String constructor overload for a null URL, because this event
            // supplies no URL.
            NewWindowEventArgs eventArgs = new NewWindowEventArgs((String)null);
            if (NewWindow != null)
            {
                NewWindow(this, eventArgs);
            }

            // Pass out new browser to which will new window open
            e.browser = eventArgs.NewWindowBrowser.NativeBrowser;
        }

        private void browser_CloseWindow(object sender, WindowClosingEventArgs e)
        {
            log.DebugFormat("Window is closing for URL: {0}", browser.CurrentUrl);
            parentProcessor.TryDelayedAction();

            // Override any attempt to programatically close browser window
            e.Cancel = true;

            if (CloseWindow != null)
            {
                // Reports the URL current when closing was requested; because closing is
                // cancelled, the browser keeps showing it.
                CloseWindow(this, new Common.EventArgs<String>(browser.CurrentUrl));
            }
        }
    }
}
