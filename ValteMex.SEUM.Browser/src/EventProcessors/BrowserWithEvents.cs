using System;
using csExWB;
using mshtml;
using IfacesEnumsStructsClasses;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    /// <summary>
    /// A Browser wrapper that contains references of WebBrowser, whose events were initiated through its property,
    /// and csExWB. This allows one to be sure that its events are not set duplicatedly. 
    /// </summary>
    /// <remarks>The essence is in the fact that every WebBrowser (browser alone and each frame of) 
    /// has its corresponding IWebBrowser2 object in csExWB.
    /// Thus, the Events property initializes when a new instance of BrowserWithEvents is created.
    /// These events must be disconnected when a document is unloaded.</remarks>
    internal class BrowserWithEvents : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the BrowserWithEvents class.
        /// </summary>
        /// <param name="browser">An object that represents browser.</param>
        public BrowserWithEvents(IWebBrowser2 browser)
        {
            // The browser reference is kept so GetHashCode can follow it, which lets one wrapper
            // stand for each IWebBrowser2 object and keeps events from being connected twice.
            Browser = browser;
            EventsObject = new HTMLElementEvents();

            // A browser whose document is not yet an IHTMLDocument3 gets an events object that is
            // connected to nothing, and Dispose still calls disconnect on it.
            var document = browser.Document as IHTMLDocument3;
            if (document != null)
            {
                // Events are attached to the root element only, once per wrapper; Dispose must run
                // when the document unloads, or the handlers stay connected.
                EventsObject.ConnectToHtmlElementEvents(document.documentElement);
            }
        }

        /// <summary>
        /// Gets associating browser.
        /// </summary>
        public IWebBrowser2 Browser { get; private set; }
        /// <summary>
        /// Gets attribute object.
        /// </summary>
        public HTMLElementEvents EventsObject { get; private set; }

        /// <summary>
        /// Returns hash code of actual browser.
        /// </summary>
        /// <returns>If Browser is null, base.GetHashCode is returned. Otherwise, Browser.GetHashCode is returned.</returns>
        public override int GetHashCode()
        {
            // Equals is not overridden, so two wrappers of one browser hash alike but still
            // compare as different objects.
            if (Browser == null)
            {
                return base.GetHashCode();
            }
            else
            {
                return Browser.GetHashCode();
            }
        }

        /// <summary>
        /// Disconnects from element defined in this class constructor.
        /// </summary>
        public void Dispose()
        {
            // The true argument is passed as-is to DisconnectHtmlElementEvents.
            EventsObject.DisconnectHtmlElementEvents(true);
        }
    }
}
