// Stand-in for WatiN (WatiN.Core): elements of a page and what a person does to them, acted out on
// the IE stand-in's DOM through IEElement.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using mshtml;
using WatiN.Core.Constraints;
using WatiN.Core.Exceptions;
using WatiN.Core.Native;
using WatiN.Core.Native.InternetExplorer;

namespace WatiN.Core
{
    public class Element : IAttributeBag
    {
        private readonly ElementFinder elementFinder;
        private INativeElement nativeElement;

        public Element(DomContainer domContainer, INativeElement nativeElement)
        {
            DomContainer = domContainer;
            this.nativeElement = nativeElement;
        }

        public Element(DomContainer domContainer, ElementFinder elementFinder)
        {
            DomContainer = domContainer;
            this.elementFinder = elementFinder;
        }

        public DomContainer DomContainer { get; private set; }

        /// <summary>The native element; one given by a finder is looked up on first use. Null when the finder finds none.</summary>
        public INativeElement NativeElement
        {
            get
            {
                if (nativeElement == null && elementFinder != null)
                {
                    var found = elementFinder.FindFirst();
                    nativeElement = found != null ? found.NativeElement : null;
                }

                return nativeElement;
            }
        }

        internal IEElement IEElement
        {
            get
            {
                var element = NativeElement as IEElement;
                // When no element is found, this stub throws a plain WatiNException at once; WatiN
                // instead waits up to its exists timeout for the element to appear, then throws
                // its ElementNotFoundException.
                if (element == null)
                {
                    throw new WatiNException("Element not found or not an IE element.");
                }

                return element;
            }
        }

        public string TagName
        {
            get { return NativeElement.TagName; }
        }

        public string InnerHtml
        {
            get { return IEElement.AsHtmlElement.innerHTML; }
        }

        public string OuterHtml
        {
            get { return IEElement.AsHtmlElement.outerHTML; }
        }

        public string Text
        {
            get { return IEElement.AsHtmlElement.innerText; }
        }

        public Style Style
        {
            get { return new Style(IEElement.GetAttributeValue("style")); }
        }

        public Element Parent
        {
            get
            {
                var parent = IEElement.AsHtmlElement.parentElement;
                return parent == null ? null : ElementFactory.CreateElement(DomContainer, new IEElement(parent));
            }
        }

        public string GetAttributeValue(string attributeName)
        {
            return NativeElement.GetAttributeValue(attributeName);
        }

        public void SetAttributeValue(string attributeName, string value)
        {
            IEElement.SetAttributeValue(attributeName, value);
        }

        public void FireEventNoWait(string eventName)
        {
            FireEventNoWait(eventName, null);
        }

        public void FireEventNoWait(string eventName, NameValueCollection eventProperties)
        {
            new IEFireEventHandler(IEElement).FireEvent(eventName, eventProperties);
        }

        /// <summary>A person's click: the element's click handlers, then its default action (follow, submit, tick, pick).</summary>
        public void ClickNoWait()
        {
            // WatiN's ClickNoWait returns without waiting for the click to be handled. Here it
            // returns only once the element's click() has run, because IEElement.Click calls the
            // control directly or through Control.Invoke, and both are synchronous.
            IEElement.Click();
        }

        public void DoubleClick()
        {
            // WatiN's DoubleClick, MouseDown and MouseUp fire the event and then wait for the page
            // to complete. This stub fires them through FireEventNoWait and does not wait.
            FireEventNoWait("ondblclick");
        }

        public void MouseDown()
        {
            FireEventNoWait("onmousedown");
        }

        public void MouseUp()
        {
            FireEventNoWait("onmouseup");
        }

        /// <summary>The stand-in draws no highlight colour, so the element's style stays as the page set it.</summary>
        public void Highlight(bool doHighlight)
        {
        }

        public override bool Equals(object obj)
        {
            var other = obj as Element;
            return other != null && NativeElement != null && NativeElement.Equals(other.NativeElement);
        }

        public override int GetHashCode()
        {
            return NativeElement != null ? NativeElement.GetHashCode() : 0;
        }
    }

    public class Style
    {
        public Style(string cssText)
        {
            CssText = cssText;
        }

        public string CssText { get; private set; }
    }

    public class TextField : Element
    {
        public TextField(DomContainer domContainer, INativeElement nativeElement) : base(domContainer, nativeElement) { }

        public TextField(DomContainer domContainer, ElementFinder elementFinder) : base(domContainer, elementFinder) { }

        public new string Text
        {
            get { return Value; }
        }

        public string Value
        {
            get { return IEElement.Value; }
            set { IEElement.Value = value; }
        }
    }

    public class CheckBox : Element
    {
        public CheckBox(DomContainer domContainer, INativeElement nativeElement) : base(domContainer, nativeElement) { }

        public CheckBox(DomContainer domContainer, ElementFinder elementFinder) : base(domContainer, elementFinder) { }

        /// <summary>Setting a different state clicks the box, as a person would.</summary>
        public bool Checked
        {
            get { return IEElement.Checked; }
            set
            {
                if (Checked != value)
                {
                    ClickNoWait();
                }
            }
        }
    }

    public class Option : Element
    {
        public Option(DomContainer domContainer, INativeElement nativeElement) : base(domContainer, nativeElement) { }

        public Option(DomContainer domContainer, ElementFinder elementFinder) : base(domContainer, elementFinder) { }
    }

    public class SelectList : Element
    {
        public SelectList(DomContainer domContainer, INativeElement nativeElement) : base(domContainer, nativeElement) { }

        public SelectList(DomContainer domContainer, ElementFinder elementFinder) : base(domContainer, elementFinder) { }

        public IEnumerable<Option> Options
        {
            get { return NativeElement.Children.GetElementsByTag("option").Select(native => new Option(DomContainer, native)).ToList(); }
        }

        /// <summary>Picks the options whose text matches, as a person would (only the first in a single-choice list).</summary>
        public void Select(Regex text)
        {
            SelectMatching(text, option => option.text);
        }

        public void SelectByValue(Regex value)
        {
            SelectMatching(value, option => option.value);
        }

        private void SelectMatching(Regex regex, Func<IHTMLOptionElement, string> part)
        {
            var matching = Options.Where(option => regex.IsMatch(part((IHTMLOptionElement)option.IEElement.AsHtmlElement) ?? string.Empty)).ToList();
            if (matching.Count == 0)
            {
                throw new SelectListItemNotFoundException(regex.ToString());
            }

            bool multiple = ((IHTMLSelectElement)IEElement.AsHtmlElement).multiple;
            foreach (var option in multiple ? matching.Where(option => !option.IEElement.Selected) : matching.Take(1))
            {
                option.IEElement.Select();
            }
        }
    }

    public static class ElementFactory
    {
        private static readonly string[] TextInputTypes = { "text", "password", "hidden" };

        /// <summary>The typed element WatiN gives for the native element's tag and input type.</summary>
        public static Element CreateElement(DomContainer domContainer, INativeElement nativeElement)
        {
            switch (nativeElement.TagName.ToLowerInvariant())
            {
                case "textarea":
                    return new TextField(domContainer, nativeElement);
                case "select":
                    return new SelectList(domContainer, nativeElement);
                case "option":
                    return new Option(domContainer, nativeElement);
                case "input":
                    string type = ElementTag.InputTypeOf(nativeElement).ToLowerInvariant();
                    if (type == "checkbox")
                    {
                        return new CheckBox(domContainer, nativeElement);
                    }

                    return TextInputTypes.Contains(type) ? new TextField(domContainer, nativeElement) : new Element(domContainer, nativeElement);
                default:
                    return new Element(domContainer, nativeElement);
            }
        }
    }
}
