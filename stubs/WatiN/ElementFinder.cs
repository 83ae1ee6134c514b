// Stand-in for WatiN (WatiN.Core): finders and collections that find elements in a document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WatiN.Core.Constraints;
using WatiN.Core.Native;

namespace WatiN.Core
{
    /// <summary>A tag name and, for input elements, the input type an element must have.</summary>
    public class ElementTag
    {
        public ElementTag(string tagName, string inputType)
        {
            TagName = tagName;
            InputType = inputType;
        }

        public string TagName { get; private set; }

        public string InputType { get; private set; }

        public static ElementTag FromNativeElement(INativeElement nativeElement)
        {
            return new ElementTag(nativeElement.TagName, InputTypeOf(nativeElement));
        }

        /// <summary>An input's type, "text" when it has none; null for other tags.</summary>
        internal static string InputTypeOf(INativeElement nativeElement)
        {
            if (!"input".Equals(nativeElement.TagName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return nativeElement.GetAttributeValue("type") ?? "text";
        }

        internal bool IsMatch(INativeElement nativeElement)
        {
            return string.Equals(TagName, nativeElement.TagName, StringComparison.OrdinalIgnoreCase)
                   && (InputType == null || string.Equals(InputType, InputTypeOf(nativeElement), StringComparison.OrdinalIgnoreCase));
        }
    }

    public abstract class ElementFinder
    {
        private readonly Constraint findBy;

        protected ElementFinder(IList<ElementTag> elementTags, Constraint findBy)
        {
            ElementTags = elementTags;
            this.findBy = findBy;
        }

        public IList<ElementTag> ElementTags { get; private set; }

        /// <summary>The constraint elements must match; Find.Any when none was given.</summary>
        public Constraint Constraint
        {
            get { return findBy ?? Find.Any; }
        }

        public IEnumerable<Element> FindAll()
        {
            return FindAllImpl();
        }

        public Element FindFirst()
        {
            return FindAll().FirstOrDefault();
        }

        public ElementFinder Filter(Constraint findBy)
        {
            return FilterImpl(findBy);
        }

        protected abstract ElementFinder FilterImpl(Constraint findBy);

        protected abstract IEnumerable<Element> FindAllImpl();
    }

    public class ElementCollection : IEnumerable<Element>
    {
        private readonly DomContainer domContainer;
        private readonly ElementFinder finder;
        private List<Element> elements;

        public ElementCollection(DomContainer domContainer, ElementFinder finder)
        {
            this.domContainer = domContainer;
            this.finder = finder;
        }

        /// <summary>Found on first use and kept, as WatiN does.</summary>
        private List<Element> Elements
        {
            get { return elements ?? (elements = finder.FindAll().ToList()); }
        }

        public int Count
        {
            get { return Elements.Count; }
        }

        public Element this[int index]
        {
            get { return Elements[index]; }
        }

        public ElementCollection Filter(Constraint findBy)
        {
            return new ElementCollection(domContainer, finder.Filter(findBy));
        }

        public ElementCollection Filter(Predicate<Element> predicate)
        {
            return Filter(new PredicateConstraint<Element>(predicate));
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return Elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace WatiN.Core.Native
{
    /// <summary>Finds, among the native elements a factory gives, those with one of the tags that match the constraint.</summary>
    public class NativeElementFinder : ElementFinder
    {
        private readonly Func<INativeElementCollection> factory;
        private readonly DomContainer domContainer;

        public NativeElementFinder(Func<INativeElementCollection> factory, DomContainer domContainer, IList<ElementTag> elementTags, Constraint findBy)
            : base(elementTags, findBy)
        {
            this.factory = factory;
            this.domContainer = domContainer;
        }

        protected override ElementFinder FilterImpl(Constraint findBy)
        {
            return new NativeElementFinder(factory, domContainer, ElementTags, Constraint.And(findBy));
        }

        protected override IEnumerable<Element> FindAllImpl()
        {
            return factory().GetElements()
                .Where(native => ElementTags == null || ElementTags.Any(tag => tag.IsMatch(native)))
                .Select(native => ElementFactory.CreateElement(domContainer, native))
                .Where(element => Constraint.Matches(element, new ConstraintContext()));
        }
    }
}
