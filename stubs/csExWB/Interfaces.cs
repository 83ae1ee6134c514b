// Stand-in for Internet Explorer's COM interfaces as the csExWB control exposes them (the
// IfacesEnumsStructsClasses, SHDocVw and mshtml interop namespaces): only the members that the
// browser control (001), the player (003) and the WatiN stand-in use. The classes behind them are
// in Dom.cs and WebBrowserObject.cs.
using System.Collections;

namespace IfacesEnumsStructsClasses
{
    public interface IWebBrowser2
    {
        object Document { get; }
    }

    public enum tagREADYSTATE
    {
        READYSTATE_UNINITIALIZED = 0,
        READYSTATE_LOADING = 1,
        READYSTATE_LOADED = 2,
        READYSTATE_INTERACTIVE = 3,
        READYSTATE_COMPLETE = 4
    }

    public enum URLACTION
    {
        /// <summary>
        /// Only this one action code is defined, whereas urlmon's URLACTION set has many more
        /// codes.
        /// </summary>
        MIXED_CONTENT = 0x1609
    }

    public enum URLPOLICY
    {
        ALLOW = 0x00,
        QUERY = 0x01,
        DISALLOW = 0x03
    }
}

namespace SHDocVw
{
    public interface IWebBrowser2
    {
        string LocationURL { get; }
        object Document { get; }
        bool Busy { get; }
        tagREADYSTATE ReadyState { get; }
    }

    public interface InternetExplorer : IWebBrowser2
    {
    }

    public enum tagREADYSTATE
    {
        READYSTATE_UNINITIALIZED = 0,
        READYSTATE_LOADING = 1,
        READYSTATE_LOADED = 2,
        READYSTATE_INTERACTIVE = 3,
        READYSTATE_COMPLETE = 4
    }
}

namespace mshtml
{
    public interface IHTMLElement
    {
        string tagName { get; }
        string innerHTML { get; set; }
        string outerHTML { get; }
        string innerText { get; }
        IHTMLStyle style { get; }
        object document { get; }
        IHTMLElement parentElement { get; }
        object children { get; }
        int offsetWidth { get; }
        int offsetHeight { get; }
        object getAttribute(string strAttributeName, int lFlags = 0);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
        void click();
        object onclick { get; }
        object ondblclick { get; }
        object onmouseover { get; }
        object onmousedown { get; }
        object onmouseup { get; }
    }

    public interface IHTMLStyle
    {
        string cssText { get; set; }
        string border { get; set; }
    }

    public interface IHTMLDOMNode
    {
        IHTMLAttributeCollection attributes { get; }
    }

    public interface IHTMLAttributeCollection : IEnumerable
    {
        int length { get; }
    }

    public interface IHTMLDOMAttribute
    {
        bool specified { get; }
        string nodeName { get; }
        object nodeValue { get; }
    }

    public interface IHTMLElementCollection : IEnumerable
    {
        int length { get; }
        object item(object name = null, object index = null);
    }

    public interface IHTMLDocument2
    {
        IHTMLWindow2 parentWindow { get; }
        IHTMLElementCollection all { get; }
        IHTMLElementCollection scripts { get; }
        IHTMLElementCollection links { get; }
        IHTMLElement body { get; }
        IHTMLElement activeElement { get; }
        string title { get; }
        string url { get; }
        IHTMLElement elementFromPoint(int x, int y);
    }

    public interface IHTMLDocument3
    {
        IHTMLElement documentElement { get; }
        IHTMLElementCollection getElementsByTagName(string v);
    }

    public interface IHTMLWindow2
    {
        IHTMLWindow2 parent { get; }
        IHTMLWindow2 self { get; }
        FramesCollection frames { get; }
        IHTMLDocument2 document { get; }
    }

    /// <summary>
    /// Empty here, whereas IE's IHTMLWindow4 has createPopup and frameElement.
    /// </summary>
    public interface IHTMLWindow4
    {
    }

    public interface FramesCollection
    {
        int length { get; }
        object item(ref object pvarIndex);
    }

    public interface IHTMLInputElement
    {
        string value { get; set; }
        bool @checked { get; set; }
    }

    public interface IHTMLInputFileElement
    {
        string value { get; set; }
    }

    public interface IHTMLTextAreaElement
    {
        string value { get; set; }
    }

    public interface IHTMLSelectElement
    {
        bool multiple { get; }
        int length { get; }
        int selectedIndex { get; set; }
        object item(object name, object index);
    }

    public interface IHTMLOptionElement
    {
        bool selected { get; set; }
        string value { get; }
        string text { get; }
    }

    public interface IHTMLEventObj
    {
        string type { get; }
        IHTMLElement srcElement { get; }
        IHTMLElement toElement { get; }
    }
}
