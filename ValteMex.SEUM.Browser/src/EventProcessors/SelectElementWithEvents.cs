/*
 * Couples an HTML select element with an event sink that is connected in the constructor and
 * disconnected in Dispose. Equality, the == and != operators and the hash code all depend only on
 * Element. Two wrappers around the same element therefore count as one in sets and dictionaries,
 * and Element must not be null when hashing.
 */
using System;
using csExWB;
using mshtml;

namespace ValteMex.SEUM.Browser.EventProcessors
{
    internal class SelectElementWithEvents : IDisposable
    {
        public SelectElementWithEvents(IHTMLSelectElement element)
        {
            this.Element = element;

            EventsObject = new HTMLSelectElementEvents();
            EventsObject.ConnectToHtmlSelectElementEvents(Element);
        }

        public IHTMLSelectElement Element
        {
            get;
            set;
        }

        public HTMLSelectElementEvents EventsObject
        {
            get;
            set;
        }

        public void Dispose()
        {
            EventsObject.DisconnectHtmlSelectElementEvents();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return Equals(obj as SelectElementWithEvents);
        }

        public bool Equals(SelectElementWithEvents e)
        {
            // Casting null selects the custom operator, which handles null through ReferenceEquals
            // and object casts, so this check doesn't recurse.
            if (e == (SelectElementWithEvents)null)
            {
                return false;
            }
            // Interface references compare by reference, so this is true only for the same element
            // object.
            return Element == e.Element;
        }

        public override int GetHashCode()
        {
            return Element.GetHashCode();
        }

        public static bool operator ==(SelectElementWithEvents a, SelectElementWithEvents b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(SelectElementWithEvents a, SelectElementWithEvents b)
        {
            return !(a == b);
        }
    }
}
