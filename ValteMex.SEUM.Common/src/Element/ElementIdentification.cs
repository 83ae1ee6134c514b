using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValteMex.SEUM.Common.Element
{
    /// <summary>
    /// class is a mirror for the JavaScript Element object
    /// </summary>
    public class ElementIdentification
    {
        public ElementIdentification()
        {
            InnerHtml = string.Empty;
            Attributes = new List<ElementAttribute>();
            Location = new ElementLocation();
            FramesLocation = new ElementLocation();
            Coordinates = new ElementCoordinates();
        }

        public ElementIdentification(string tagName) : this()
        {
            TagName = tagName;
        }

        /// <summary>
        /// type of the element represented by the given tag (as in &lt;input&gt;)
        /// </summary>
        /// <value>The type of the element.</value>
        public string TagName { get; set; }

        /// <summary>
        /// Type of the input tag. Only input tags can have some type attribute
        /// </summary>
        public string InputType
        {
            get
            {
                if (!"input".Equals(TagName, StringComparison.OrdinalIgnoreCase))
                {
                    // we return null for other input types than input
                    return null;
                }

                // An input with no type attribute defaults to "text", the same as HTML.
                var typeAttribute = Attributes.FirstOrDefault(a => a.Name.Equals("type", StringComparison.OrdinalIgnoreCase));
                // by default input tags without type have type = text
                return typeAttribute == null ? "text" : typeAttribute.Value;
            }
        }

        /// <summary>
        /// list of identification attributes for the element
        /// </summary>
        /// <value>The element attributes list.</value>
        public List<ElementAttribute> Attributes { get; private set; }

        /// <summary>
        /// hierarchical path of the element in the document
        /// </summary>
        /// <value>The location.</value>
        public ElementLocation Location { get; set; }

        /// <summary>
        /// hierarchical path of the frames which represents this element (including frames)
        /// </summary>
        /// <value>The frames location.</value>
        public ElementLocation FramesLocation { get; set; }

        /// <summary>
        /// coordinates of the element
        /// </summary>
        /// <value>The location of the element in XY format.</value>
        public ElementCoordinates Coordinates { get; set; }

        /// <summary>
        /// index of the element in the step
        /// </summary>
        /// <value>The index in group.</value>
        public int IndexInGroup { get; set; }

        /// <summary>
        /// inner html of the element
        /// </summary>
        /// <value>The inner HTML.</value>
        public string InnerHtml { get; set; }

        public ElementType ElementType
        {
            get
            {
                // Types that are not listed map to TextField for inputs (which includes "text",
                // "email" and a missing type) and to Unknown for other tags.
                var type = ElementType.Unknown;
                if (TagName.Equals("input", StringComparison.OrdinalIgnoreCase))
                {
                    // Type values are compared in lower case, so "Submit" and "submit" both map to
                    // Button.
                    var input = Attributes.Where(a => a.Name.Equals("type", StringComparison.OrdinalIgnoreCase)).Select(a => a.Value.ToLowerInvariant()).FirstOrDefault();
                    switch (input)
                    {
                        case "button":
                            type = ElementType.Button;
                            break;
                        case "submit":
                            type = ElementType.Button;
                            break;
                        case "reset":
                            type = ElementType.Button;
                            break;
                        case "radio":
                            type = ElementType.RadioButton;
                            break;
                        case "checkbox":
                            type = ElementType.Checkbox;
                            break;
                        case "file":
                            type = ElementType.FileUploadField;
                            break;
                        case "image":
                            type = ElementType.Image;
                            break;
                        case "password":
                            type = ElementType.PasswordField;
                            break;
                        default:
                            // for <input> without type attribute
                            type = ElementType.TextField;
                            break;
                    }
                }
                else
                {
                    switch (TagName.ToLowerInvariant())
                    {
                        case "select":
                            type = ElementType.SelectList;
                            break;
                        case "option":
                            type = ElementType.Option;
                            break;
                        case "span":
                            type = ElementType.Span;
                            break;
                        case "div":
                            type = ElementType.Div;
                            break;
                        case "a":
                            type = ElementType.Link;
                            break;
                        case "li":
                            type = ElementType.ListItem;
                            break;
                        case "img":
                            type = ElementType.Image;
                            break;
                        case "form":
                            type = ElementType.Form;
                            break;
                        case "iframe":
                        case "frame":
                            type = ElementType.Frame;
                            break;
                        case "p":
                            type = ElementType.Paragraph;
                            break;
                        case "table":
                            type = ElementType.Table;
                            break;
                        case "tbody":
                            type = ElementType.TableBody;
                            break;
                        case "tr":
                            type = ElementType.TableRow;
                            break;
                        case "td":
                            type = ElementType.TableCell;
                            break;
                        case "textarea":
                            type = ElementType.TextField;
                            break;
                        case "body":
                            type = ElementType.Body;
                            break;
                        case "button":
                            type = ElementType.Button;
                            break;
                        // "*" stands for a wildcard tag that matches any element.
                        case "*":
                            type = ElementType.Any;
                            break;
                        default:
                            type = ElementType.Unknown;
                            break;
                    }
                }

                return type;
            }
        }

        public string Description 
        {
            get
            {
                if(ElementType == ElementType.Unknown)
                {
                    return string.Format("<{0}>", TagName);
                }
                else
                {
                    // Splits the enum name into lower-case words; for example, SelectList becomes
                    // "select list" and FileUploadField becomes "file upload field".
                    return Regex.Replace(ElementType.ToString(), "([a-z])([A-Z])", "$1 $2").ToLower();
                }
            }
        }

        #region Object overrides

        public override string ToString()
        {
            // Inner HTML is cut to 50 characters plus "..." to keep log output short.
            return string.Format("<{0} {1} LOC={2} FRAMESLOC={3} COORDS={4}>{5}</{0}>",
                                TagName,
                                string.Join(" ", Attributes.Select(a => a.ToString()).ToArray()),
                                Location,
                                FramesLocation,
                                Coordinates,
                                string.IsNullOrEmpty(InnerHtml) ? string.Empty : InnerHtml.Length > 50 ? InnerHtml.Substring(0, 50) + "..." : InnerHtml
                );
        }

        /// <summary>
        /// For .NET equality checking
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return Equals(obj as ElementIdentification);
        }

        /// <summary>
        /// For .NET equality checking
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public bool Equals(ElementIdentification e)
        {
            // If parameter is null return false
            if ((object)e == null)
            {
                return false;
            }

            // Attributes must match in the same order; the same set in a different order counts as
            // unequal.
            if (Attributes.Count != e.Attributes.Count)
            {
                return false;
            }

            for (int i = 0; i < Attributes.Count; i++)
            {
                // Uses the ElementAttribute inequality operator, which may be reference-based
                // unless that type overloads it.
                if (Attributes[i] != e.Attributes[i])
                {
                    return false;
                }
            }

            // Coordinates take part in equality, so the same element at a different position
            // counts as unequal.
            return (TagName == e.TagName
                && InputType == e.InputType
                && InnerHtml == e.InnerHtml
                && Location == e.Location
                && FramesLocation == e.FramesLocation
                && Coordinates == e.Coordinates);
        }

        public override int GetHashCode()
        {
            var inputType = InputType;
            // Attributes are hashed by value, as Equals compares them.
            return (TagName ?? string.Empty).GetHashCode() ^ (inputType == null ? 0 : inputType.GetHashCode()) ^ InnerHtml.GetHashCode() ^ Location.GetHashCode() ^ FramesLocation.GetHashCode() ^ Attributes.Aggregate(0, (hash, a) => hash ^ a.GetHashCode());
        }

        public static bool operator ==(ElementIdentification a, ElementIdentification b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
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

        public static bool operator !=(ElementIdentification a, ElementIdentification b)
        {
            return !(a == b);
        }

        #endregion
    }
}
