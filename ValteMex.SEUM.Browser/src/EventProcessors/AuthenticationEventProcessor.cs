using System;
using mshtml;
using csExWB;
using ValteMex.Logging;
using ValteMex.SEUM.Common;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.DialogHandlers;
using ValteMex.SEUM.Common.Native;
using ValteMex.SEUM.Browser.Events;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// Processes authentication requests of the browser.
    /// </summary>
    internal class AuthenticationEventProcessor : IEventProcessor
    {
        #region Public events and delegate definitions
        /// <summary>
        /// Raised after every prompt this class answers, so the login or cancel is recorded.
        /// </summary>
        public event EventHandler<EventArgs<ActionBase>> ActionPerformed;
        public event EventHandler<ValteMex.SEUM.Browser.Events.AuthenticateEventArgs> AuthenticationRequested;
        #endregion Public events and delegate definitions

        #region Private fields

        private readonly Log log = new Log();

        /// <summary>
        /// Browser object containing this object as its part.
        /// </summary>
        private readonly SEUMWebBrowser browser;

        /// <summary>
        /// Parent class processing all event reprecsor childs, in particular, this class.
        /// </summary>
        private readonly EventProcessor parentProcessor;

        private AuthenticationDialogHandler authenticationDialogHandler;

        #endregion Private fields

        #region Constructors

        /// <summary>
        /// Constructor which initializes the object with the parent processor and the browser.
        /// </summary>
        /// <param name="parent">Parent processor to which the AuthenticationEventProcessor class belongs.</param>
        /// <param name="browser">SEUM browser object to which the AuthenticationEventProcessor class belongs.</param>
        public AuthenticationEventProcessor(EventProcessor parent, SEUMWebBrowser browser)
        {
            parentProcessor = parent;
            this.browser = browser;
        }

        #endregion Constructors

        #region Public methods implementing the IEventProcessor interface

        /// <summary>
        /// Registers the authentication event of the browser.
        /// </summary>
        public void RegisterEvents() 
        {
            browser.InternalBrowser.WBAuthenticate += new AuthenticateEventHandler(browser_WBAuthenticate);
        }

        /// <summary>
        /// Unregisters events.
        /// </summary>
        public void UnregisterEvents()
        {
            browser.InternalBrowser.WBAuthenticate -= new AuthenticateEventHandler(browser_WBAuthenticate);
        }

        /// <summary>
        /// Reregisters events.
        /// </summary>
        public void ReregisterEvents()
        {
            UnregisterEvents();
            RegisterEvents();
        }

        #endregion Public methods implementing the IEventProcessor interface

        #region Public methods

        /// <summary>
        /// Answers only the next prompt, then is cleared; a cancel flag ignores the credentials.
        /// </summary>
        public void AddOneTimeAuthenticationDialogHandler(string username, string password, bool cancel)
        {
            if (cancel) authenticationDialogHandler = new AuthenticationDialogHandler(true);
            else authenticationDialogHandler = new AuthenticationDialogHandler(username, password);
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// On action performed.
        /// </summary>
        /// <param name="action">An action that has been performed.</param>
        private void OnActionPerformed(ActionBase action)
        {
            if (ActionPerformed != null)
            {
                ActionPerformed(this, new EventArgs<ActionBase>(action));
            }
        }

        private void browser_WBAuthenticate(object sender, csExWB.AuthenticateEventArgs e)
        {
            // A one-time handler takes priority and suppresses both the request event and the
            // recorded step.
            if (authenticationDialogHandler != null)
            {
                if (authenticationDialogHandler.Cancel) 
                {
                    // A retvalue of 1 cancels the prompt and 0 supplies the credentials; the
                    // recorded step is built from this value.
                    e.retvalue = 1;
                }
                else
                {
                    e.username = authenticationDialogHandler.Username;
                    e.password = authenticationDialogHandler.Password;
                    e.retvalue = 0;
                }
                authenticationDialogHandler = null;
                e.handled = true;
                return;
            }

            // With no subscriber the default retvalue is kept as-is and the prompt is still marked
            // handled.
            if (AuthenticationRequested != null)
            {
                var eventArgs = new ValteMex.SEUM.Browser.Events.AuthenticateEventArgs();
                AuthenticationRequested(this, eventArgs);
                if (eventArgs.Confirm)
                {
                    e.username = eventArgs.Username;
                    e.password = eventArgs.Password;
                    e.retvalue = 0;
                }
                else
                {
                    e.retvalue = 1;
                }
            }
            e.handled = true;

            ActionAuthenticate action;
            if (e.retvalue == 0)
                action = new ActionAuthenticate(e.username, e.password);
            else
                action = new ActionAuthenticate(true);
            
            OnActionPerformed(action);
        }

        #endregion Private methods
    }
}
