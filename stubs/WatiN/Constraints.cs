// Stand-in for WatiN (WatiN.Core): comparers, constraints and Find, matched against an element's attributes.
using System;
using WatiN.Core.Comparers;
using WatiN.Core.Constraints;

namespace WatiN.Core.Comparers
{
    public abstract class Comparer<T>
    {
        public abstract bool Compare(T value);
    }

    public class StringEqualsAndCaseInsensitiveComparer : Comparer<string>
    {
        private readonly string expected;

        public StringEqualsAndCaseInsensitiveComparer(string expected)
        {
            this.expected = expected;
        }

        public override bool Compare(string value)
        {
            return value != null && string.Equals(value, expected, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

namespace WatiN.Core.Constraints
{
    /// <summary>Anything whose attributes can be read by name, such as an Element.</summary>
    public interface IAttributeBag
    {
        string GetAttributeValue(string attributeName);
    }

    public class ConstraintContext
    {
    }

    public abstract class Constraint
    {
        public abstract bool Matches(IAttributeBag attributeBag, ConstraintContext context);

        /// <summary>
        /// Only And is offered here, and only inside this assembly; WatiN's own Constraint also
        /// lets callers combine constraints with public And and Or methods and with the &amp; and |
        /// operators.
        /// </summary>
        internal Constraint And(Constraint other)
        {
            return new PredicateConstraint<IAttributeBag>(bag => Matches(bag, new ConstraintContext()) && other.Matches(bag, new ConstraintContext()));
        }
    }

    public class AttributeConstraint : Constraint
    {
        private readonly string attributeName;
        private readonly Comparer<string> comparer;

        public AttributeConstraint(string attributeName, Comparer<string> comparer)
        {
            this.attributeName = attributeName;
            this.comparer = comparer;
        }

        public override bool Matches(IAttributeBag attributeBag, ConstraintContext context)
        {
            return comparer.Compare(attributeBag.GetAttributeValue(attributeName));
        }
    }

    public class PredicateConstraint<T> : Constraint where T : class
    {
        private readonly Predicate<T> predicate;

        public PredicateConstraint(Predicate<T> predicate)
        {
            this.predicate = predicate;
        }

        public override bool Matches(IAttributeBag attributeBag, ConstraintContext context)
        {
            var item = attributeBag as T;
            return item != null && predicate(item);
        }
    }
}

namespace WatiN.Core
{
    /// <summary>
    /// Only the overloads that take a Comparer&lt;string&gt; are here, whereas WatiN's Find also
    /// offers ones taking a plain string, a Regex or a predicate.
    /// </summary>
    public static class Find
    {
        public static Constraint Any
        {
            get { return new PredicateConstraint<IAttributeBag>(bag => true); }
        }

        public static Constraint By(string attributeName, Comparer<string> comparer)
        {
            return new AttributeConstraint(attributeName, comparer);
        }

        public static Constraint ById(Comparer<string> comparer) { return By("id", comparer); }

        public static Constraint ByName(Comparer<string> comparer) { return By("name", comparer); }

        public static Constraint ByClass(Comparer<string> comparer) { return By("class", comparer); }

        public static Constraint ByAlt(Comparer<string> comparer) { return By("alt", comparer); }

        public static Constraint ByFor(Comparer<string> comparer) { return By("for", comparer); }

        public static Constraint BySrc(Comparer<string> comparer) { return By("src", comparer); }

        public static Constraint ByText(Comparer<string> comparer) { return By("innertext", comparer); }

        public static Constraint ByTitle(Comparer<string> comparer) { return By("title", comparer); }

        public static Constraint ByUrl(Comparer<string> comparer) { return By("href", comparer); }

        public static Constraint ByValue(Comparer<string> comparer) { return By("value", comparer); }

        /// <summary>Matches the element's style text (the caller passes the attribute name "style").</summary>
        public static Constraint ByStyle(string styleAttributeName, Comparer<string> comparer) { return By(styleAttributeName, comparer); }
    }
}
