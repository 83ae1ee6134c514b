// Stand-in for Internet Explorer's document object model (mshtml): a small DOM over a parse by
// HtmlAgilityPack. Elements keep their identity for the life of the document, form fields keep
// their live value, checked and selected state apart from their attributes as IE does, and
// events bubble from an element to the sinks (csExWB's HTMLElementEvents) of its ancestors.
// Script is not run: an inline handler's alert/confirm/window.close with a literal is handed to
// the control that shows the document (cEXWB.RunInlineHandler).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using csExWB;
using HtmlAgilityPack;

namespace mshtml
{
    internal interface IEventSink
    {
        void Raise(IHTMLEventObj e);
    }

    public class HTMLDocumentClass : IHTMLDocument2, IHTMLDocument3
    {
        private readonly Dictionary<HtmlNode, HTMLElementClass> map = new Dictionary<HtmlNode, HTMLElementClass>();
        private readonly List<HTMLElementClass> elements = new List<HTMLElementClass>();
        private readonly HtmlNode root;
        internal readonly List<WebBrowserObject> Frames = new List<WebBrowserObject>();

        public HTMLDocumentClass(WebBrowserObject browser, string url, string html)
        {
            Browser = browser;
            this.url = url;
            Source = html ?? string.Empty;
            var parsed = new HtmlDocument();
            parsed.LoadHtml(Source);
            if (parsed.DocumentNode.SelectSingleNode("//html") == null)
                parsed.LoadHtml("<html><body>" + Source + "</body></html>");
            root = parsed.DocumentNode;
            Index();
            documentElement = elements.First(e => e.Node.Name == "html");
            body = elements.FirstOrDefault(e => e.Node.Name == "body" || e.Node.Name == "frameset") ?? documentElement;
            activeElement = body;
            parentWindow = new HTMLWindow2Class(this);
        }

        public WebBrowserObject Browser { get; private set; }
        public string Source { get; private set; }
        /// <summary>All elements in document order.</summary>
        public IList<HTMLElementClass> Elements { get { return elements; } }

        public string url { get; private set; }
        public IHTMLElement documentElement { get; private set; }
        public IHTMLElement body { get; private set; }
        public IHTMLElement activeElement { get; internal set; }
        public IHTMLWindow2 parentWindow { get; private set; }

        public string title
        {
            get
            {
                var t = elements.FirstOrDefault(e => e.Node.Name == "title");
                return t == null ? string.Empty : t.innerText.Trim();
            }
        }

        public IHTMLElementCollection all { get { return new HTMLElementCollectionClass(elements); } }
        public IHTMLElementCollection scripts { get { return getElementsByTagName("script"); } }

        public IHTMLElementCollection links
        {
            get { return new HTMLElementCollectionClass(elements.Where(e => (e.Node.Name == "a" || e.Node.Name == "area") && e.Node.Attributes["href"] != null)); }
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return new HTMLElementCollectionClass(elements.Where(e => v == "*" || e.Node.Name.Equals(v, StringComparison.OrdinalIgnoreCase)));
        }

        public IHTMLElement elementFromPoint(int x, int y)
        {
            // The x argument is ignored and the element is picked by y alone, with the body
            // returned when nothing is found there, whereas IE hit-tests both coordinates.
            return Browser.Control.ElementAt(this, y) ?? body;
        }

        /// <summary>Wraps the elements in document order, keeping the wrappers of those already known.</summary>
        internal void Index()
        {
            elements.Clear();
            foreach (var node in root.Descendants().Where(n => n.NodeType == HtmlNodeType.Element))
            {
                HTMLElementClass element;
                if (!map.TryGetValue(node, out element))
                {
                    element = node.Name == "input" ? new HTMLInputElementClass(this, node)
                        : node.Name == "textarea" ? new HTMLTextAreaElementClass(this, node)
                        : node.Name == "select" ? new HTMLSelectElementClass(this, node)
                        : node.Name == "option" ? new HTMLOptionElementClass(this, node)
                        : new HTMLElementClass(this, node);
                    map[node] = element;
                }
                elements.Add(element);
            }
            foreach (var select in elements.OfType<HTMLSelectElementClass>()) select.SelectDefault();
        }

        internal HTMLElementClass Wrap(HtmlNode node)
        {
            HTMLElementClass element;
            return node != null && map.TryGetValue(node, out element) ? element : null;
        }
    }

    /// <summary>The window of a document; as in IE, it is also its own frames collection.</summary>
    public class HTMLWindow2Class : IHTMLWindow2, IHTMLWindow4, FramesCollection
    {
        private readonly HTMLDocumentClass doc;

        internal HTMLWindow2Class(HTMLDocumentClass doc) { this.doc = doc; }

        public IHTMLDocument2 document { get { return doc; } }
        public IHTMLWindow2 self { get { return this; } }
        public FramesCollection frames { get { return this; } }
        public int length { get { return doc.Frames.Count; } }

        /// <summary>The top window is its own parent.</summary>
        public IHTMLWindow2 parent
        {
            get
            {
                var parentBrowser = doc.Browser.Parent;
                return parentBrowser == null || parentBrowser.HtmlDocument == null ? this : parentBrowser.HtmlDocument.parentWindow;
            }
        }

        public object item(ref object pvarIndex)
        {
            // Only a numeric position is accepted, and a frame name here fails in the conversion,
            // whereas IE's frames collection also looks a frame up by name.
            var index = Convert.ToInt32(pvarIndex);
            var frame = index >= 0 && index < doc.Frames.Count ? doc.Frames[index].HtmlDocument : null;
            return frame == null ? null : frame.parentWindow;
        }
    }

    public class HTMLElementClass : IHTMLElement, IHTMLDOMNode
    {
        private static readonly string[] BooleanAttributes = { "disabled", "readonly", "multiple" };
        private HTMLStyleClass styleObject;
        internal readonly List<IEventSink> Sinks = new List<IEventSink>();

        internal HTMLElementClass(HTMLDocumentClass doc, HtmlNode node)
        {
            Document = doc;
            Node = node;
        }

        public HTMLDocumentClass Document { get; private set; }
        public HtmlNode Node { get; private set; }

        public string tagName { get { return Node.Name.ToUpperInvariant(); } }
        public string innerHTML
        {
            get { return Node.InnerHtml; }
            set
            {
                Node.InnerHtml = value;
                Document.Index();
                Document.Browser.Control.Relayout();
            }
        }
        public string outerHTML { get { return Node.OuterHtml; } }
        public string innerText { get { return HtmlEntity.DeEntitize(Node.InnerText); } }
        public IHTMLStyle style { get { return styleObject ?? (styleObject = new HTMLStyleClass(Node)); } }
        public object document { get { return Document; } }
        public IHTMLElement parentElement { get { return Document.Wrap(Node.ParentNode); } }
        public object children { get { return new HTMLElementCollectionClass(Node.ChildNodes.Select(Document.Wrap).Where(e => e != null)); } }
        public int offsetWidth { get { return Document.Browser.Control.Bounds(this).Width; } }
        public int offsetHeight { get { return Document.Browser.Control.Bounds(this).Height; } }
        public IHTMLAttributeCollection attributes { get { return new HTMLAttributeCollectionClass(Node); } }

        public object onclick { get { return Handler("onclick"); } }
        public object ondblclick { get { return Handler("ondblclick"); } }
        public object onmouseover { get { return Handler("onmouseover"); } }
        public object onmousedown { get { return Handler("onmousedown"); } }
        public object onmouseup { get { return Handler("onmouseup"); } }

        /// <summary>As in IE 7, boolean attributes come back as bool and live state wins over the attribute.</summary>
        public virtual object getAttribute(string strAttributeName, int lFlags = 0)
        {
            // lFlags is ignored, so names always match without regard to case, whereas IE uses
            // these flags to choose case-sensitive matching and to return a value as a string.
            var name = strAttributeName.ToLowerInvariant() == "classname" ? "class" : strAttributeName.ToLowerInvariant();
            if (BooleanAttributes.Contains(name)) return Node.Attributes[name] != null;
            var attribute = Node.Attributes[name];
            return attribute == null ? null : HtmlEntity.DeEntitize(attribute.Value);
        }

        public virtual void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1)
        {
            // The attribute name is always lowercased and lFlags ignored, whereas IE with flag 1
            // keeps the name's case and matches it case-sensitively.
            Node.SetAttributeValue(strAttributeName.ToLowerInvariant(), Convert.ToString(AttributeValue));
        }

        /// <summary>The element's click: its click event and default action, without mouse events.</summary>
        public void click()
        {
            Document.Browser.Control.Activate(this);
        }

        /// <summary>
        /// Runs the element's inline handler for the event and bubbles the event to the connected
        /// sinks. False when the inline handler cancels the default action.
        /// </summary>
        public bool FireEvent(string type, IHTMLElement toElement = null)
        {
            var code = Node.GetAttributeValue("on" + type, null);
            var proceed = code == null || Document.Browser.Control.RunInlineHandler(HtmlEntity.DeEntitize(code));
            var e = new HTMLEventObjClass(type, this, toElement);
            for (var current = this; current != null; current = (HTMLElementClass)current.parentElement)
            {
                foreach (var sink in current.Sinks.ToArray()) sink.Raise(e);
            }
            return proceed;
        }

        private object Handler(string name)
        {
            var code = Node.GetAttributeValue(name, null);
            return code == null ? DBNull.Value : (object)code;
        }
    }

    public class HTMLInputElementClass : HTMLElementClass, IHTMLInputElement, IHTMLInputFileElement
    {
        internal HTMLInputElementClass(HTMLDocumentClass doc, HtmlNode node) : base(doc, node)
        {
            var initial = node.GetAttributeValue("value", null);
            value = initial != null ? HtmlEntity.DeEntitize(initial) : Type == "checkbox" || Type == "radio" ? "on" : string.Empty;
            @checked = node.Attributes["checked"] != null;
        }

        public string value { get; set; }
        public bool @checked { get; set; }
        public string Type { get { return Node.GetAttributeValue("type", "text").ToLowerInvariant(); } }

        public override object getAttribute(string strAttributeName, int lFlags = 0)
        {
            switch (strAttributeName.ToLowerInvariant())
            {
                case "value": return value;
                case "checked": return @checked;
                default: return base.getAttribute(strAttributeName, lFlags);
            }
        }

        public override void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1)
        {
            base.setAttribute(strAttributeName, AttributeValue, lFlags);
            if (strAttributeName.Equals("value", StringComparison.OrdinalIgnoreCase)) value = Convert.ToString(AttributeValue);
        }
    }

    public class HTMLTextAreaElementClass : HTMLElementClass, IHTMLTextAreaElement
    {
        internal HTMLTextAreaElementClass(HTMLDocumentClass doc, HtmlNode node) : base(doc, node)
        {
            value = HtmlEntity.DeEntitize(node.InnerText);
        }

        public string value { get; set; }
    }

    public class HTMLSelectElementClass : HTMLElementClass, IHTMLSelectElement
    {
        internal HTMLSelectElementClass(HTMLDocumentClass doc, HtmlNode node) : base(doc, node)
        {
        }

        public IList<HTMLOptionElementClass> Options
        {
            get { return Document.Elements.OfType<HTMLOptionElementClass>().Where(o => o.Select == this).ToList(); }
        }

        public bool multiple { get { return Node.Attributes["multiple"] != null; } }
        public int length { get { return Options.Count; } }

        public int selectedIndex
        {
            get { return Options.ToList().FindIndex(o => o.selected); }
            set
            {
                var options = Options;
                for (var i = 0; i < options.Count; i++) options[i].selected = i == value;
            }
        }

        public object item(object name, object index)
        {
            // Only a numeric position is accepted, and an option name here fails in the
            // conversion, whereas IE's select.item also looks an option up by name or id.
            var i = Convert.ToInt32(name ?? index);
            var options = Options;
            return i >= 0 && i < options.Count ? options[i] : null;
        }

        /// <summary>A single-choice list with nothing marked selected shows its first option.</summary>
        internal void SelectDefault()
        {
            if (!multiple && selectedIndex < 0 && length > 0) selectedIndex = 0;
        }
    }

    public class HTMLOptionElementClass : HTMLElementClass, IHTMLOptionElement
    {
        internal HTMLOptionElementClass(HTMLDocumentClass doc, HtmlNode node) : base(doc, node)
        {
            selected = node.Attributes["selected"] != null;
        }

        public bool selected { get; set; }
        public HTMLSelectElementClass Select { get { return Document.Wrap(Node.Ancestors("select").FirstOrDefault()) as HTMLSelectElementClass; } }
        public string text { get { return Regex.Replace(innerText, @"\s+", " ").Trim(); } }

        public string value
        {
            get
            {
                var attribute = Node.GetAttributeValue("value", null);
                return attribute == null ? text : HtmlEntity.DeEntitize(attribute);
            }
        }

        public override object getAttribute(string strAttributeName, int lFlags = 0)
        {
            return strAttributeName.Equals("selected", StringComparison.OrdinalIgnoreCase) ? selected : base.getAttribute(strAttributeName, lFlags);
        }
    }

    public class HTMLStyleClass : IHTMLStyle
    {
        private readonly HtmlNode node;

        internal HTMLStyleClass(HtmlNode node) { this.node = node; }

        public string cssText
        {
            get { return HtmlEntity.DeEntitize(node.GetAttributeValue("style", string.Empty)); }
            set { node.SetAttributeValue("style", value); }
        }

        public string border
        {
            get
            {
                var match = Regex.Match(cssText, @"(?:^|;)\s*border\s*:\s*([^;]*)", RegexOptions.IgnoreCase);
                return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
            }
            set
            {
                var rest = Regex.Replace(cssText, @"(?:^|;)\s*border\s*:[^;]*", string.Empty, RegexOptions.IgnoreCase).Trim(' ', ';');
                cssText = string.IsNullOrEmpty(value) ? rest : (rest.Length > 0 ? rest + "; " : string.Empty) + "border: " + value;
            }
        }
    }

    public class HTMLElementCollectionClass : IHTMLElementCollection
    {
        private readonly List<IHTMLElement> list;

        /// <summary>
        /// The elements are copied into a list when the collection is built, so later changes to
        /// the document do not show in it, unlike IE's collections, which are live.
        /// </summary>
        public HTMLElementCollectionClass(IEnumerable<IHTMLElement> elements) { list = elements.ToList(); }

        public int length { get { return list.Count; } }

        /// <summary>By position, or by id or name.</summary>
        public object item(object name = null, object index = null)
        {
            var key = name ?? index;
            if (key is int) return (int)key >= 0 && (int)key < list.Count ? list[(int)key] : null;
            // Only the first element with a matching id or name is returned, and index is ignored
            // when a name is given, whereas IE returns a collection when several elements match
            // and uses index to pick one of them.
            return list.FirstOrDefault(e => Equals(e.getAttribute("id"), key) || Equals(e.getAttribute("name"), key));
        }

        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class HTMLAttributeCollectionClass : IHTMLAttributeCollection
    {
        private readonly List<IHTMLDOMAttribute> list;

        internal HTMLAttributeCollectionClass(HtmlNode node)
        {
            // Only the attributes present on the node are listed, whereas IE lists every attribute
            // the element supports, including those that are not set.
            list = node.Attributes.Select(a => (IHTMLDOMAttribute)new HTMLDOMAttributeClass(a.Name, HtmlEntity.DeEntitize(a.Value))).ToList();
        }

        public int length { get { return list.Count; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class HTMLDOMAttributeClass : IHTMLDOMAttribute
    {
        internal HTMLDOMAttributeClass(string name, string value) { nodeName = name; nodeValue = value ?? string.Empty; }

        /// <summary>
        /// Always true, since only set attributes are listed here, whereas IE gives false for the
        /// attributes that the page did not set.
        /// </summary>
        public bool specified { get { return true; } }
        public string nodeName { get; private set; }
        public object nodeValue { get; private set; }
    }

    public class HTMLEventObjClass : IHTMLEventObj
    {
        internal HTMLEventObjClass(string type, IHTMLElement srcElement, IHTMLElement toElement)
        {
            this.type = type;
            this.srcElement = srcElement;
            this.toElement = toElement;
        }

        public string type { get; private set; }
        public IHTMLElement srcElement { get; private set; }
        public IHTMLElement toElement { get; private set; }
    }
}
