// Stand-in for WatiN (WatiN.Core.Native and .Native.InternetExplorer): the native element, element
// collection and document over the IE stand-in's DOM (csExWB's mshtml classes). Reads go straight
// to the DOM; anything a person does (click, focus, events, picking an option) runs on the browser
// control's thread, as the control requires.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using csExWB;
using mshtml;

namespace WatiN.Core.Native
{
    public interface INativeElement
    {
        string TagName { get; }

        INativeElementCollection Children { get; }

        bool IsElementReferenceStillValid();

        string GetAttributeValue(string attributeName);
    }

    public interface INativeElementCollection
    {
        IEnumerable<INativeElement> GetElements();

        IEnumerable<INativeElement> GetElementsByTag(string tagName);

        IEnumerable<INativeElement> GetElementsById(string id);
    }

    public interface INativeDocument
    {
        INativeElement Body { get; }
    }
}

namespace WatiN.Core.Native.InternetExplorer
{
    public class IEElement : INativeElement
    {
        private readonly HTMLElementClass htmlElement;

        public IEElement(object element)
        {
            htmlElement = (HTMLElementClass)element;
        }

        public IHTMLElement AsHtmlElement
        {
            get { return htmlElement; }
        }

        public string TagName
        {
            get { return htmlElement.tagName; }
        }

        public INativeElementCollection Children
        {
            get { return new IEElementCollection((IHTMLElementCollection)htmlElement.children); }
        }

        /// <summary>False once its frame or window shows another document.</summary>
        public bool IsElementReferenceStillValid()
        {
            return htmlElement.Document.Browser.HtmlDocument == htmlElement.Document;
        }

        /// <summary>The attribute as text (style as its css text, "innertext" as the element's text); null when missing.</summary>
        public string GetAttributeValue(string attributeName)
        {
            switch (attributeName.ToLowerInvariant())
            {
                case "style":
                    return htmlElement.style.cssText;
                case "innertext":
                    return htmlElement.innerText;
            }

            var value = htmlElement.getAttribute(attributeName, 0);
            return value == null || value is DBNull ? null : value.ToString();
        }

        public void SetAttributeValue(string attributeName, string value)
        {
            htmlElement.setAttribute(attributeName, value, 0);
        }

        public void SetFocus()
        {
            OnControlThread(control => control.FocusElement(htmlElement));
        }

        /// <summary>The element's click(): click event and default action.</summary>
        internal void Click()
        {
            OnControlThread(control => htmlElement.click());
        }

        internal void Select()
        {
            OnControlThread(control => control.SelectOption((IHTMLOptionElement)htmlElement));
        }

        internal string Value
        {
            get
            {
                var area = htmlElement as IHTMLTextAreaElement;
                return area != null ? area.value : ((IHTMLInputElement)htmlElement).value;
            }
            set
            {
                var area = htmlElement as IHTMLTextAreaElement;
                OnControlThread(control =>
                {
                    if (area != null) area.value = value;
                    else ((IHTMLInputElement)htmlElement).value = value;
                    control.Invalidate();
                });
            }
        }

        internal bool Checked
        {
            get { return ((IHTMLInputElement)htmlElement).@checked; }
        }

        internal bool Selected
        {
            get { return ((IHTMLOptionElement)htmlElement).selected; }
        }

        internal void FireEvent(string eventName)
        {
            var type = eventName.StartsWith("on", StringComparison.OrdinalIgnoreCase) ? eventName.Substring(2) : eventName;
            OnControlThread(control => htmlElement.FireEvent(type.ToLowerInvariant()));
        }

        private void OnControlThread(Action<cEXWB> action)
        {
            var control = htmlElement.Document.Browser.Control;
            if (control.InvokeRequired)
            {
                control.Invoke(new MethodInvoker(() => action(control)));
            }
            else
            {
                action(control);
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as IEElement;
            return other != null && other.htmlElement == htmlElement;
        }

        public override int GetHashCode()
        {
            return htmlElement.GetHashCode();
        }
    }

    /// <summary>Raises an event on the element in the IE stand-in (its inline handler and the connected sinks).</summary>
    public class IEFireEventHandler
    {
        private readonly IEElement element;

        public IEFireEventHandler(IEElement element)
        {
            this.element = element;
        }

        /// <summary>The stand-in's event object carries no key or button values, so eventProperties go unused.</summary>
        public void FireEvent(string eventName, NameValueCollection eventProperties)
        {
            element.FireEvent(eventName);
        }
    }

    internal class IEElementCollection : INativeElementCollection
    {
        private readonly List<INativeElement> elements;

        public IEElementCollection(IHTMLElementCollection collection)
        {
            elements = collection.Cast<object>().Select(element => (INativeElement)new IEElement(element)).ToList();
        }

        public IEnumerable<INativeElement> GetElements()
        {
            return elements;
        }

        public IEnumerable<INativeElement> GetElementsByTag(string tagName)
        {
            return elements.Where(e => e.TagName.Equals(tagName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<INativeElement> GetElementsById(string id)
        {
            return elements.Where(e => id.Equals(e.GetAttributeValue("id")));
        }
    }

    public class IEDocument : INativeDocument
    {
        public IEDocument(IHTMLDocument2 htmlDocument)
        {
            HtmlDocument = htmlDocument;
        }

        public IHTMLDocument2 HtmlDocument { get; private set; }

        public INativeElement Body
        {
            get { return HtmlDocument.body == null ? null : new IEElement(HtmlDocument.body); }
        }

        public string Url
        {
            get { return HtmlDocument.url; }
        }

        /// <summary>The name of the frame showing the document (empty for the top document).</summary>
        public string Name
        {
            get { return ((HTMLDocumentClass)HtmlDocument).Browser.Name; }
        }

        public INativeElementCollection AllElements
        {
            get { return new IEElementCollection(HtmlDocument.all); }
        }

        /// <summary>The documents of the frames that have loaded one.</summary>
        public IEnumerable<IEDocument> Frames
        {
            get
            {
                var frames = HtmlDocument.parentWindow.frames;
                for (int i = 0; i < frames.length; i++)
                {
                    object index = i;
                    var window = frames.item(ref index) as IHTMLWindow2;
                    if (window != null && window.document != null)
                    {
                        yield return new IEDocument(window.document);
                    }
                }
            }
        }
    }
}
