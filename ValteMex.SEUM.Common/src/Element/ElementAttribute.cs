using System;

namespace ValteMex.SEUM.Common.Element
{
    public class ElementAttribute
    {
        public ElementAttribute()
        {
        }

        public ElementAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return string.Format("{0}=\"{1}\"", Name, Value);
        }

        /// <summary>
        /// Returns false for null or for any object that is not an ElementAttribute, then compares
        /// field by field.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to ElementAttribute return false.
            return Equals(obj as ElementAttribute);
        }

        /// <summary>
        /// The cast to object makes the null test skip the overloaded == operator, which would
        /// otherwise call back into Equals.
        /// </summary>
        public bool Equals(ElementAttribute e)
        {
            // If parameter is null return false:
            if ((object)e == null)
            {
                return false;
            }

            // Return true if the fields match:
            return
                Name == e.Name &&
                Value == e.Value;
        }

        /// <summary>
        /// Null fields hash as empty strings so that equal instances hash equally. Both fields are
        /// settable, so keep them unchanged while an instance is a set member or dictionary key.
        /// </summary>
        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode() ^ (Value ?? string.Empty).GetHashCode();
        }

        /// <summary>
        /// ReferenceEquals covers both-null and same-instance without recursing into this operator.
        /// </summary>
        public static bool operator ==(ElementAttribute a, ElementAttribute b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.Equals(b);
        }

        public static bool operator !=(ElementAttribute a, ElementAttribute b)
        {
            return !(a == b);
        }
    }
}
