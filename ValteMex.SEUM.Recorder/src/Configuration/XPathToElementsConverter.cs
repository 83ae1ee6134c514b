/*
 * Turns a comma-separated list of tag patterns from configuration into ElementIdentification
 * objects. Plain tokens become a tag name as written. Tokens with a bracket are parsed by a
 * regular expression into a tag name plus attribute name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Recorder.Configuration
{
    class XPathToElementsConverter : ConfigurationConverterBase
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
        {
            return type == typeof(String);
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, 
            System.Globalization.CultureInfo culture, object value)
        {
            // Non-string input gives an empty list.
            if (!(value is string))
                return System.Linq.Enumerable.Empty<ElementIdentification>();

            var strValue = (string)value;
            var tagDivider = new [] { ',' };
            var clickAwareTags = strValue.Split(tagDivider);

            // IgnorePatternWhitespace drops the layout whitespace in the pattern, which is why the
            // literal space in the unquoted-value class is escaped. Attributes may be joined only
            // by " or " with whitespace on both sides.
            var regex = new Regex(@"(?<tagName>[a-z\*]+)
                    \[
                    (?:
                        (?:\s+or\s+)?
                        (?:@(?<attributeName>[a-zA-Z_:][-a-zA-Z0-9_:.]*)(=(?<attributeValue>(?:'[^']+')|(?:[^\ \]]+)))?)
                    )+
                    \]",
                RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
            var identifications = new List<ElementIdentification>();

            foreach (string clickAwareTag in clickAwareTags)
            {
                if (clickAwareTag.IndexOf('[') != -1)
                {
                    var match = regex.Match(clickAwareTag);
                    // A bracketed token that does not match is dropped without a message.
                    if (match.Success)
                    {
                        var elementIdentification = new ElementIdentification(match.Groups["tagName"].Value);
                        
                        var attributesCount = match.Groups["attributeName"].Captures.Count;
                        var attributeName = match.Groups["attributeName"].Captures;
                        var attributeValue = match.Groups["attributeValue"].Captures;
                        for (int i = 0; i < attributesCount; i++)
                        {
                            // Names and values are paired by capture index, and surrounding single
                            // quotes are stripped, so @type='image' gives type and image.
                            elementIdentification.Attributes.Add(new ElementAttribute(attributeName[i].Value,
                                                                                      attributeValue[i].Value.Trim(new[] {'\''})));
                        }
                        identifications.Add(elementIdentification);
                    }
                }
                else
                {
                    // The token is not trimmed, so "img, div" yields " div" with its leading
                    // space.
                    identifications.Add(new ElementIdentification(clickAwareTag));
                }
            }

            return identifications;
        }
    }
}
