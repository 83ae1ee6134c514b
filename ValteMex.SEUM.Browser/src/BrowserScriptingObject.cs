/*
 * Lets script running in a hosted browser page tell the host which elements get event handlers
 * through attachEvent. The AttachEventHandlerSource script wraps the attachEvent function of each
 * element in the document and remembers wrapped elements in a page-global array, so later runs
 * skip them. Each wrapped call first hands the element and event name to window.external and then
 * calls the original function. On the host side, recordAttachEventCall maps five mouse event names
 * to event types and registers the element with the browser's event processor; other names are
 * ignored.
 */
using System.Runtime.InteropServices;

namespace ValteMex.SEUM.Browser
{
    /// <summary>
    /// Object to which scripts inside browser can call for outside world
    /// </summary>
    [ComVisible(true)]
    public class BrowserScriptingObject
    {
        /// <summary>
        /// The script only defines functions, and wrapping happens when __valtemex_utm_recordEvents
        /// runs. Because getElementsByTagName is read once per run, elements added to the page
        /// afterwards are covered only if the function runs again.
        /// </summary>
        public const string AttachEventHandlerSource = @"
var __valtemex_utm_overridenElements;

function __valtemex_utm_contains(a, obj) {
    var i = a.length;
    while (i--) {
        if (a[i] === obj) {
            return true;
        }
    }
    return false;
}

function __valtemex_utm_recordEvents() {
    if (!__valtemex_utm_overridenElements)
        __valtemex_utm_overridenElements = [];

    var elements = document.getElementsByTagName(""*"");
    for (var i = 0; i < elements.length; i++) {
        var element = elements[i];

        if (__valtemex_utm_contains(__valtemex_utm_overridenElements, element))
            continue;

        __valtemex_utm_overridenElements.push(element);

        var proxied = element.attachEvent;
        element.attachEvent = function (eventName, handler) {
            window.external.recordAttachEventCall(this, eventName);
            return proxied.apply(this, arguments);
        };
    }
};";

        /// <summary>
        /// Calls the recording function defined by AttachEventHandlerSource, so it must run in a
        /// page where that source has already been injected.
        /// </summary>
        public const string AttachEventHandlerInvoke = @"
if (__valtemex_utm_recordEvents);
    __valtemex_utm_recordEvents();";

        private SEUMWebBrowser browser;

        public BrowserScriptingObject(SEUMWebBrowser browser)
        {
            this.browser = browser;
        }

        /// <summary>
        /// Called when JavaScript is bound to DOM element using attachEvent (IE-only, due to the fact that W3C has addEventListener).
        /// </summary>
        /// <param name="element">Element to which event handler is to be registered.</param>
        /// <param name="eventName">Name of the event (click, ...).</param>
        public void recordAttachEventCall(mshtml.IHTMLElement element, string eventName)
        {
            // The name is lowercased first, so "onClick" and "ONCLICK" both map to Click. Names
            // without the "on" prefix, such as "click", reach the default branch and are ignored,
            // and a null eventName throws before the switch.
            switch (eventName.ToLowerInvariant())
            {
                case "onclick":
                    browser.EventProcessor.RegisterElement(element, EventProcessors.EventType.Click);
                    break;
                case "ondblclick":
                    browser.EventProcessor.RegisterElement(element, EventProcessors.EventType.DoubleClick);
                    break;
                case "onmousedown":
                    browser.EventProcessor.RegisterElement(element, EventProcessors.EventType.MouseDown);
                    break;
                case "onmouseup":
                    browser.EventProcessor.RegisterElement(element, EventProcessors.EventType.MouseUp);
                    break;
                case "onmouseover":
                    browser.EventProcessor.RegisterElement(element, EventProcessors.EventType.MouseOver);
                    break;
                default: break;
            }
        }

    }
}
