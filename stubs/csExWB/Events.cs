// Stand-in for the csExWB control's event arguments and its HTML event sinks (HTMLElementEvents,
// HTMLSelectElementEvents), which relay Internet Explorer's DOM events: only the members the
// browser control (001) reads and writes.
using System;
using System.Windows.Forms;
using IfacesEnumsStructsClasses;
using mshtml;

namespace csExWB
{
    public delegate void RefreshBeginEventHandler(object sender);
    public delegate void RefreshEndEventHandler(object sender);
    public delegate void AuthenticateEventHandler(object sender, AuthenticateEventArgs e);
    public delegate void WBKeyDownEventHandler(object sender, WBKeyDownEventArgs e);

    public class StatusTextChangeEventArgs : System.EventArgs
    {
        public string text;
        public StatusTextChangeEventArgs(string text) { this.text = text; }
    }

    public class BeforeNavigate2EventArgs : System.EventArgs
    {
        public string url;
        public bool istoplevel;
        public bool Cancel;
        public BeforeNavigate2EventArgs(string url, bool istoplevel) { this.url = url; this.istoplevel = istoplevel; }
    }

    public class NavigateComplete2EventArgs : System.EventArgs
    {
        public string url;
        public bool istoplevel;
        public NavigateComplete2EventArgs(string url, bool istoplevel) { this.url = url; this.istoplevel = istoplevel; }
    }

    public class DocumentCompleteEventArgs : System.EventArgs
    {
        public string url;
        public bool istoplevel;
        public object browser;
        public DocumentCompleteEventArgs(string url, bool istoplevel, object browser) { this.url = url; this.istoplevel = istoplevel; this.browser = browser; }
    }

    public class ProcessUrlActionEventArgs : System.EventArgs
    {
        public string url;
        public URLACTION urlAction;
        public URLPOLICY urlPolicy;
        public bool handled;
    }

    public class NavigateErrorEventArgs : System.EventArgs
    {
        public string url;
        public int statuscode;
        public string targetframe;
        public object browser;
        public bool Cancel;
        public NavigateErrorEventArgs(string url, int statuscode, string targetframe, object browser)
        {
            this.url = url; this.statuscode = statuscode; this.targetframe = targetframe; this.browser = browser;
        }
    }

    public class ProtocolHandlerBeginTransactionEventArgs : System.EventArgs
    {
        public string URL;
        public ProtocolHandlerBeginTransactionEventArgs(string url) { URL = url; }
    }

    public class ProtocolHandlerOnResponseEventArgs : System.EventArgs
    {
        public string URL;
        public string RedirectedUrl;
        public ProtocolHandlerOnResponseEventArgs(string url, string redirectedUrl) { URL = url; RedirectedUrl = redirectedUrl; }
    }

    public class ProtocolHandlerDataFullyAvailableEventArgs : System.EventArgs
    {
        public string URL;
        public ProtocolHandlerDataFullyAvailableEventArgs(string url) { URL = url; }
    }

    public class ProtocolHandlerOperationFailedEventArgs : System.EventArgs
    {
        public string URL;
        public ProtocolHandlerOperationFailedEventArgs(string url) { URL = url; }
    }

    public class FileDownloadExEventArgs : System.EventArgs
    {
        public string m_URL;
        public string m_Filename;
        public string m_FileSize;
        public bool Cancel;
        public bool m_SendProgressEvents;
        public string m_PathToSave;
    }

    public class FileDownloadExProgressEventArgs : System.EventArgs
    {
        public string m_URL;
        public int m_Progress;
        public int m_ProgressMax;
        public bool Cancel;
    }

    public class FileDownloadExEndEventArgs : System.EventArgs
    {
        public string m_URL;
        public string m_SavedFileNamePath;
    }

    public class FileDownloadExDownloadFileFullyWrittenEventArgs : System.EventArgs
    {
        public string m_URL;
        public string m_SavedFileNamePath;
    }

    /// <summary>retvalue 0 retries the request with username and password, 1 cancels.</summary>
    public class AuthenticateEventArgs : System.EventArgs
    {
        public string username = string.Empty;
        public string password = string.Empty;
        public int retvalue = 1;
        public bool handled;
    }

    /// <summary>type holds the MessageBox flags of alert (MB_ICONWARNING) or confirm (MB_OKCANCEL | MB_ICONQUESTION).</summary>
    public class DocHostShowUIShowMessageEventArgs : System.EventArgs
    {
        public int type;
        public string caption;
        public string text;
        public int result = 1;
        public bool handled;
    }

    public class SecurityProblemEventArgs : System.EventArgs
    {
        public int problem;
        public int retvalue;
        public bool handled;
    }

    public class WindowClosingEventArgs : System.EventArgs
    {
        public bool Cancel;
    }

    /// <summary>The subscriber hands back the new window's browser object in browser.</summary>
    public class NewWindow3EventArgs : System.EventArgs
    {
        public string url;
        public object browser;
        public bool Cancel;
    }

    public class NewWindow2EventArgs : System.EventArgs
    {
        public object browser;
        public bool Cancel;
    }

    public class EvaluateNewWindowEventArgs : System.EventArgs
    {
        public string url;
        public bool Cancel;
    }

    public class WBKeyDownEventArgs : System.EventArgs
    {
        public Keys keycode;
        public bool handled;
        public WBKeyDownEventArgs(Keys keycode) { this.keycode = keycode; }
    }

    public class WBKeyUpEventArgs : System.EventArgs
    {
        public Keys keycode;
        public bool handled;
        public WBKeyUpEventArgs(Keys keycode) { this.keycode = keycode; }
    }

    public class HTMLMouseEventArgs : System.EventArgs
    {
        public IHTMLElement SrcElement;
        public bool Handled;
        public HTMLMouseEventArgs(IHTMLElement srcElement) { SrcElement = srcElement; }
    }

    public class HTMLElementEventArgs : System.EventArgs
    {
        public IHTMLEventObj EventObj;
        public HTMLElementEventArgs(IHTMLEventObj eventObj) { EventObj = eventObj; }
    }

    public class HTMLSelectElementEventArgs : System.EventArgs
    {
        public IHTMLEventObj EventObj;
        public HTMLSelectElementEventArgs(IHTMLEventObj eventObj) { EventObj = eventObj; }
    }

    /// <summary>
    /// Sink connected to one element: it hears the element's events and those bubbling up from
    /// its descendants.
    /// </summary>
    public class HTMLElementEvents : IEventSink
    {
        private HTMLElementClass element;

        public event EventHandler<HTMLElementEventArgs> elemonclick;
        public event EventHandler<HTMLElementEventArgs> elemonfocusout;

        public void ConnectToHtmlElementEvents(IHTMLElement htmlElement)
        {
            element = (HTMLElementClass)htmlElement;
            element.Sinks.Add(this);
        }

        /// <summary>The stand-in runs no script, so there are no page handlers to restore.</summary>
        public void DisconnectHtmlElementEvents(bool restoreHandlers)
        {
            if (element != null) element.Sinks.Remove(this);
            element = null;
        }

        void IEventSink.Raise(IHTMLEventObj e)
        {
            // Only click and focusout reach a subscriber and every other event type that bubbles
            // here is dropped, whereas IE's element event interface carries many more events, such
            // as dblclick and mouse events.
            var handler = e.type == "click" ? elemonclick : e.type == "focusout" ? elemonfocusout : null;
            if (handler != null) handler(this, new HTMLElementEventArgs(e));
        }
    }

    public class HTMLSelectElementEvents : IEventSink
    {
        private HTMLElementClass element;

        public event EventHandler<HTMLSelectElementEventArgs> selectonchange;

        public void ConnectToHtmlSelectElementEvents(IHTMLSelectElement selectElement)
        {
            element = (HTMLElementClass)selectElement;
            element.Sinks.Add(this);
        }

        public void DisconnectHtmlSelectElementEvents()
        {
            if (element != null) element.Sinks.Remove(this);
            element = null;
        }

        void IEventSink.Raise(IHTMLEventObj e)
        {
            if (e.type == "change" && e.srcElement == element && selectonchange != null)
                selectonchange(this, new HTMLSelectElementEventArgs(e));
        }
    }
}
