/*
 * Persists an ElementIdentification as an <element> XML node and reads it back. ToXML writes the
 * tag name, the location and frames location as "/tag:index" paths, the group index, "x,y"
 * coordinates, the HTML-encoded inner HTML and an <attributes> list. FromXML reverses each step,
 * requiring only the element name and tagName and leaving missing optional parts at
 * ElementIdentification defaults. GetLocation and GetLocationString convert between
 * ElementLocation and the path form, so both locations round-trip through the same format.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security;

using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Common.XMLPersistence
{
    public class ElementIdentification2XML
    {
        public const string ElementElementName = "element";

        public const string AttributesElementName = "attributes";

        public const string AttributeElementName = "attribute";

        public const string InnerHtmlElementName = "innerHtml";

        /*
         * <element> attributes
         */

        public const string TagNameAttributeName = "tagName";

        public const string LocationAttributeName = "location";

        public const string FramesLocationAttributeName = "framesLocation";

        public const string CoordinatesAttributeName = "coordinates";

        /*
         * <attribute> attributes
         */

        public const string NameAttributeName = "name";

        public const string ValueAttributeName = "value";

        /// <summary>
        /// Written and read on the &lt;element&gt; node itself, as the group index.
        /// </summary>
        public const string IndexAttributeName = "index";

        /*
         * XMLElementIdentification <-> XML convertors
         */

        public static XElement ToXML(ElementIdentification elementIdentification)
        {
            // TagName and each attribute name must be non-null, since XAttribute rejects a null
            // value; only attribute values fall back to an empty string. Coordinates X=10, Y=20
            // become "10,20", and XElement escapes the already HTML-encoded inner HTML once more
            // when written.
            XElement elementElement = new XElement(ElementElementName,
                // General
                new XAttribute(TagNameAttributeName, elementIdentification.TagName),
                new XAttribute(LocationAttributeName, GetLocationString(elementIdentification.Location)),
                new XAttribute(FramesLocationAttributeName, GetLocationString(elementIdentification.FramesLocation)),
                new XAttribute(IndexAttributeName, elementIdentification.IndexInGroup),
                new XAttribute(CoordinatesAttributeName, string.Format("{0},{1}", elementIdentification.Coordinates.X, elementIdentification.Coordinates.Y)),
                new XElement(InnerHtmlElementName, WebUtility.HtmlEncode(elementIdentification.InnerHtml)),
                // Attributes
                new XElement(AttributesElementName,
                    from attribute in elementIdentification.Attributes
                    select new XElement(AttributeElementName,
                        new XAttribute(NameAttributeName, attribute.Name),
                        new XAttribute(ValueAttributeName, attribute.Value ?? string.Empty))));

            return elementElement;
        }

        public static ElementIdentification FromXML(XElement elementElement)
        {
            // Compares against a name with no namespace, so an <element> inside an XML namespace
            // is rejected too.
            if (elementElement.Name != ElementElementName)
            {
                throw new XmlSyntaxException(string.Format("Element for element identification has wrong name: {0}", elementElement.Name));
            }

            if (elementElement.Attribute(TagNameAttributeName) == null)
            {
                throw new XmlSyntaxException(string.Format("Missing attribute \"{0}\" on <{1}> element", TagNameAttributeName, ElementElementName));
            }

            var eid = new ElementIdentification();

            eid.TagName = (string) elementElement.Attribute(TagNameAttributeName);

            if (elementElement.Attribute(LocationAttributeName) != null)
            {
                eid.Location = GetLocation((string)elementElement.Attribute(LocationAttributeName));
            }

            if (elementElement.Attribute(FramesLocationAttributeName) != null)
            {
                eid.FramesLocation = GetLocation((string)elementElement.Attribute(FramesLocationAttributeName));
            }

            // Index
            if (elementElement.Attribute(IndexAttributeName) != null)
            {
                // The int cast throws FormatException for a non-numeric index, unlike the
                // coordinates below, which fall back to 0.
                eid.IndexInGroup = (int) elementElement.Attribute(IndexAttributeName);
            }

            // Coordinates
            if (elementElement.Attribute(CoordinatesAttributeName) != null)
            {
                // Only exactly two comma parts are used: "5,abc" gives X=5, Y=0 through TryParse,
                // while "5" or "1,2,3" leaves Coordinates untouched.
                var coordinates = elementElement.Attribute(CoordinatesAttributeName).Value.Split(',');

                if (coordinates.Length == 2)
                {
                    int x;
                    int y;
                    int.TryParse(coordinates[0], out x);
                    int.TryParse(coordinates[1], out y);

                    eid.Coordinates = new ElementCoordinates {X = x, Y = y};
                }
            }

            // InnerHtml
            if (elementElement.Element(InnerHtmlElementName) != null)
            {
                // HtmlDecode undoes the HtmlEncode applied in ToXML.
                eid.InnerHtml = WebUtility.HtmlDecode(elementElement.Element(InnerHtmlElementName).Value);
            }

            // Attributes
            if (elementElement.Element(AttributesElementName) != null)
            {
                // Only children named attribute are read; each needs both name and value, though
                // an empty value passes, which is what ToXML writes for a null value.
                foreach (XElement attributeElement in elementElement.Element(AttributesElementName).Elements(AttributeElementName))
                {
                    if (attributeElement.Attribute(NameAttributeName) == null)
                    {
                        throw new XmlSyntaxException(string.Format("Missing attribute \"{0}\" on <{1}> element", NameAttributeName, AttributeElementName));
                    }

                    if (attributeElement.Attribute(ValueAttributeName) == null)
                    {
                        throw new XmlSyntaxException(string.Format("Missing attribute \"{0}\" on <{1}> element", ValueAttributeName, AttributeElementName));
                    }

                    eid.Attributes.Add(new ElementAttribute(
                            (string) attributeElement.Attribute(NameAttributeName),
                            (string) attributeElement.Attribute(ValueAttributeName)));
                }
            }

            return eid;
        }

        // Location string: /html:0/head:0/title:0
        private static ElementLocation GetLocation(string locationStr)
        {
            // Null or empty input yields an empty location, which is also what GetLocationString
            // writes for a location with no steps.
            var location = new ElementLocation();

            if (string.IsNullOrEmpty(locationStr))
            {
                return location;
            }

            // Remove the first empty element
            foreach (string pair in locationStr.Split('/').Skip(1))
            {
                // For "/html:0/head:0/title:0" the split gives "", "html:0", "head:0", "title:0"
                // and the leading "" is skipped, so the string must begin with '/' or its first
                // step is lost.
                var tag_index = pair.Split(':');

                int index = 0;
                // A step without ':' or with a non-numeric index gets index 0, so "/div" adds
                // ("div", 0).
                if (tag_index.Length > 1)
                {
                    int.TryParse(tag_index[1], out index);
                }

                location.AddChild(tag_index[0], index);
            }

            return location;
        }

        private static string GetLocationString(ElementLocation location)
        {
            // Writes each step as "/tag:index" in enumeration order, so html at 0 followed by body
            // at 1 gives "/html:0/body:1".
            var builder = new StringBuilder();

            foreach (ElementLocationStep step in location)
            {
                builder.AppendFormat("/{0}:{1}", step.TagName, step.Index);
            }

            return builder.ToString();
        }
    }
}
