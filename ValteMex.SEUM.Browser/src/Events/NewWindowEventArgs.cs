/*
 * Carries the URL of a window the browser is opening and whether that window is an HTML dialog. A
 * handler can set the browser instance that will host the new window.
 */
using System;
using ValteMex.SEUM.Common;

namespace ValteMex.SEUM.Browser.Events
{
	public class NewWindowEventArgs : EventArgs
	{
		/// <summary>
		/// IsHtmlDialog defaults to false here.
		/// </summary>
		public NewWindowEventArgs(string url)
		{
			Url = url;
			IsHtmlDialog = false;
		}

		public NewWindowEventArgs(string url, bool isHtmlDialog)
		{
			Url = url;
			IsHtmlDialog = isHtmlDialog;
		}

		public string Url { get; set; }
		public IBrowser NewWindowBrowser { get; set; }
		public bool IsHtmlDialog { get; set; }
	}
}
