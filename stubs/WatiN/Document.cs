// Stand-in for WatiN (WatiN.Core): documents (the browser's page and its frames) and the IE wrapper
// around the IE stand-in's native browser object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WatiN.Core.Exceptions;
using WatiN.Core.Native;
using WatiN.Core.Native.InternetExplorer;

namespace WatiN.Core
{
    public abstract class Document
    {
        public abstract INativeDocument NativeDocument { get; }

        public abstract DomContainer DomContainer { get; }

        internal IEDocument IEDocument
        {
            get { return (IEDocument)NativeDocument; }
        }

        public string Url
        {
            get { return IEDocument.Url; }
        }

        public Uri Uri
        {
            get { return new Uri(Url); }
        }

        public Element Body
        {
            get
            {
                var body = NativeDocument.Body;
                return body == null ? null : new Element(DomContainer, body);
            }
        }

        /// <summary>The html of the whole document (the body's parent).</summary>
        public string Html
        {
            get
            {
                var body = Body;
                return body == null ? null : body.Parent.OuterHtml;
            }
        }

        /// <summary>The text of the body.</summary>
        public string Text
        {
            get
            {
                var body = Body;
                return body == null ? null : body.Text;
            }
        }

        public FrameCollection Frames
        {
            get { return new FrameCollection(DomContainer, IEDocument.Frames); }
        }

        /// <summary>Elements with the tag and, for inputs, one of the types (null types filter nothing).</summary>
        public ElementCollection ElementsWithTag(string tagName, params string[] inputTypes)
        {
            var types = (inputTypes ?? new string[0]).Where(type => type != null).ToList();
            var tags = types.Count == 0
                ? new List<ElementTag> { new ElementTag(tagName, null) }
                : types.Select(type => new ElementTag(tagName, type)).ToList();
            var document = IEDocument;
            return new ElementCollection(DomContainer, new NativeElementFinder(() => document.AllElements, DomContainer, tags, null));
        }
    }

    public abstract class DomContainer : Document
    {
    }

    public class Frame : Document
    {
        private readonly DomContainer domContainer;
        private readonly IEDocument frameDocument;

        internal Frame(DomContainer domContainer, IEDocument frameDocument)
        {
            this.domContainer = domContainer;
            this.frameDocument = frameDocument;
        }

        public string Name
        {
            get { return frameDocument.Name; }
        }

        public override INativeDocument NativeDocument
        {
            get { return frameDocument; }
        }

        public override DomContainer DomContainer
        {
            get { return domContainer; }
        }
    }

    public class FrameCollection : IEnumerable<Frame>
    {
        private readonly List<Frame> frames;

        internal FrameCollection(DomContainer domContainer, IEnumerable<IEDocument> frameDocuments)
        {
            frames = frameDocuments.Select(document => new Frame(domContainer, document)).ToList();
        }

        public int Count
        {
            get { return frames.Count; }
        }

        public Frame this[int index]
        {
            get { return frames[index]; }
        }

        public IEnumerator<Frame> GetEnumerator()
        {
            return frames.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
