// Stand-in for Internet Explorer's native browser object (the IWebBrowser2 / InternetExplorer COM
// object that csExWB's WebbrowserObject hands out): one for the control's top document and one
// per frame.
using mshtml;

namespace csExWB
{
    public class WebBrowserObject : IfacesEnumsStructsClasses.IWebBrowser2, SHDocVw.InternetExplorer
    {
        internal WebBrowserObject(cEXWB control, WebBrowserObject parent, string name)
        {
            Control = control;
            Parent = parent;
            Name = name ?? string.Empty;
            LocationURL = string.Empty;
        }

        /// <summary>The control showing this browser's document (for a frame, the control of the top document).</summary>
        public cEXWB Control { get; private set; }
        /// <summary>The browser of the document holding this frame; null for the top browser.</summary>
        public WebBrowserObject Parent { get; private set; }
        /// <summary>The frame's name attribute.</summary>
        public string Name { get; private set; }
        /// <summary>The frame or iframe element showing this frame; null for the top browser.</summary>
        public HTMLElementClass FrameElement { get; internal set; }
        public HTMLDocumentClass HtmlDocument { get; internal set; }
        public object Document { get { return HtmlDocument; } }
        public string LocationURL { get; internal set; }
        public bool Busy { get { return Parent == null && Control.Busy; } }

        public SHDocVw.tagREADYSTATE ReadyState
        {
            get
            {
                if (Parent == null) return (SHDocVw.tagREADYSTATE)Control.ReadyState;
                return HtmlDocument == null ? SHDocVw.tagREADYSTATE.READYSTATE_LOADING : SHDocVw.tagREADYSTATE.READYSTATE_COMPLETE;
            }
        }
    }
}
