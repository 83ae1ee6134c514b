// Stand-in for WatiN (WatiN.Core.IE): wraps the native browser object of the IE stand-in (what
// SEUMWebBrowser.NativeBrowser hands over), navigates it and waits for its document.
using System;
using System.Threading;
using System.Windows.Forms;
using csExWB;
using SHDocVw;
using WatiN.Core.Native;
using WatiN.Core.Native.InternetExplorer;

namespace WatiN.Core
{
    public class IE : DomContainer, IDisposable
    {
        private readonly WebBrowserObject webBrowser;

        /// <summary>Attaches to the browser and waits until a load in progress is complete.</summary>
        public IE(object nativeBrowser)
        {
            webBrowser = nativeBrowser as WebBrowserObject;
            if (webBrowser == null)
            {
                throw new ArgumentException("Not an IE browser object.", "nativeBrowser");
            }

            AutoClose = true;
            WaitForComplete();
        }

        /// <summary>The stand-in never owns the browser window, so disposing leaves it open either way.</summary>
        public bool AutoClose { get; set; }

        public object InternetExplorer
        {
            get { return webBrowser; }
        }

        public override INativeDocument NativeDocument
        {
            get { return new IEDocument((mshtml.IHTMLDocument2)webBrowser.Document); }
        }

        public override DomContainer DomContainer
        {
            get { return this; }
        }

        public void GoTo(Uri url)
        {
            GoToNoWait(url.ToString());
            WaitForComplete();
        }

        public void GoToNoWait(string url)
        {
            var control = webBrowser.Control;
            if (control.InvokeRequired)
            {
                control.Invoke(new MethodInvoker(() => control.Navigate(url)));
            }
            else
            {
                control.Navigate(url);
            }
        }

        /// <summary>Waits Settings.WaitForCompleteTimeOut seconds for the browser to be idle with its document complete (a browser that never loaded anything has nothing to wait for).</summary>
        private void WaitForComplete()
        {
            var end = DateTime.UtcNow.AddSeconds(Settings.WaitForCompleteTimeOut);
            while (webBrowser.Busy || (webBrowser.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE && webBrowser.ReadyState != tagREADYSTATE.READYSTATE_UNINITIALIZED))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new Exceptions.TimeoutException(string.Format("waiting {0} seconds for document state complete.", Settings.WaitForCompleteTimeOut));
                }

                if (webBrowser.Control.InvokeRequired)
                {
                    Thread.Sleep(50);
                }
                else
                {
                    Application.DoEvents();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
