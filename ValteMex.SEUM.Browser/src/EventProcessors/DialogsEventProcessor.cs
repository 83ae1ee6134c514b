/*
 * Routes message boxes and security problems raised by the wrapped browser control. Dialogs whose
 * buttons are only OK are either suppressed while auto-handling is on or passed to DialogDisplayed
 * subscribers. Other dialogs take a stored one-time result if there is one; otherwise they take
 * the subscriber's answer, which is then reported through ActionPerformed as an
 * ActionHandleDialog. Nothing is handled until RegisterEvents has subscribed the handlers, and
 * every message it receives is marked handled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ValteMex.Logging;
using ValteMex.SEUM.Browser.Events;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.DialogHandlers;

namespace ValteMex.SEUM.Browser.EventProcessors
{
	internal class DialogsEventProcessor : IEventProcessor
	{
		private readonly SEUMWebBrowser browser;
		private readonly EventProcessor parentProcessor;
		/// <summary>
		/// Holds at most one pending result: a later AddOneTimeDialogHandler call replaces an
		/// unused earlier one, and it is cleared once a dialog with more than an OK button consumes
		/// it.
		/// </summary>
		private GeneralDialogHandler dialogHandler;
		/// <summary>
		/// When true, OK-only dialogs are dropped without raising DialogDisplayed.
		/// </summary>
		private bool autohandleSimpleDialogs;

		private readonly Log log = new Log();

		public event EventHandler<Common.EventArgs<ActionBase>> ActionPerformed;
		public event EventHandler<DialogEventArgs> DialogDisplayed;

		public DialogsEventProcessor(EventProcessor parent, SEUMWebBrowser browser)
		{
			parentProcessor = parent;
			this.browser = browser;
		}

		public void RegisterEvents()
		{
			browser.InternalBrowser.WBDocHostShowUIShowMessage += browser_WBDocHostShowUIShowMessage;
			browser.InternalBrowser.WBSecurityProblem += browser_WBSecurityProblem;
		}

		public void UnregisterEvents()
		{
			browser.InternalBrowser.WBDocHostShowUIShowMessage -= browser_WBDocHostShowUIShowMessage;
			browser.InternalBrowser.WBSecurityProblem -= browser_WBSecurityProblem;
		}

		public void ReregisterEvents()
		{
			// Unsubscribing first keeps a single existing subscription from being doubled.
			UnregisterEvents();
			RegisterEvents();
		}

		public void AddOneTimeDialogHandler(int result)
		{
			dialogHandler = new GeneralDialogHandler(result);
			log.DebugFormat("Adding one time dialog handler with result '{0}'", result);
		}

		public void AddPermanentSimpleDialogHandler()
		{
			autohandleSimpleDialogs = true;
			log.Debug("Adding permanent simple dialog handler");
		}

		public void RemovePermanentSimpleDialogHandler()
		{
			autohandleSimpleDialogs = false;
			log.Debug("Removing permanent simple dialog handler");
		}

		private void OnActionPerformed(ActionBase action)
		{
			if (ActionPerformed != null)
			{
				ActionPerformed(this, new Common.EventArgs<ActionBase>(action));
			}
		}

		private int UserHandleDialog(string caption, string text, int type)
		{
			if (DialogDisplayed != null)
			{
				var e = new DialogEventArgs { Caption = caption, Text = text, Type = type };

				// Invoke runs the handlers on the browser's thread and waits for them, so e.Result
				// is filled in before it is read below.
				if (browser.InvokeRequired)
				{
					browser.Invoke(DialogDisplayed, new object[] { this, e });
				}
				else
				{
					DialogDisplayed(this, e);
				}


				return e.Result;
			}

			// With no subscriber, the dialog is answered as OK.
			return (int)DialogResult.OK;
		}

		private void browser_WBDocHostShowUIShowMessage(object sender, csExWB.DocHostShowUIShowMessageEventArgs e)
		{
			// A type with none of the BTN_NOT_ONLY_OK bits set is a simple dialog: its result is
			// never assigned and no action is reported for it.
			if ((e.type & MessageBoxConstants.BTN_NOT_ONLY_OK) == 0)
			{
				if (autohandleSimpleDialogs)
				{
					//we don't want any simple dialogs to be shown here
				}
				else
				{
					UserHandleDialog(e.caption, e.text, e.type);
				}
			}
			else
			{
				if (dialogHandler != null)
				{
					// A stored one-time result answers this dialog and is then discarded, and no
					// ActionPerformed is raised for it.
					e.result = dialogHandler.Result;
					dialogHandler = null;
				}
				else
				{
					e.result = UserHandleDialog(e.caption, e.text, e.type);

					// The action is flagged when the dialog is the before-unload kind.
					OnActionPerformed(new ActionHandleDialog(e.result, e.type == MessageBoxConstants.ONBEFOREUNLOAD_DIALOG));
				}
			}

			// Set in every branch, including simple dialogs that are suppressed.
			e.handled = true;
		}

		private void browser_WBSecurityProblem(object sender, csExWB.SecurityProblemEventArgs e)
		{
			// A certificate with an untrusted issuer, a wrong name, a failed revocation check or out
			// of its dates is not accepted silently: S_FALSE lets the browser warn the user.
			if (e.problem == 12045 || e.problem == 12038 || e.problem == 12057 || e.problem == 12037)
			{
				e.retvalue = 1;
			}
			else
			{
				e.retvalue = unchecked((int)0x80010109);
			}

			e.handled = true;
		}
	}
}
