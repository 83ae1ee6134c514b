/*
 * Converts in both directions between a comma-separated configuration attribute and a sequence of
 * strings, for properties that name it as their TypeConverter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
namespace ValteMex.SEUM.Player.WatiN.Configuration
{
    internal class StringCollectionConverter : ConfigurationConverterBase
    {
        public override bool CanConvertFrom(ITypeDescriptorContext ctx, Type type)
        {
            return type == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var valueAsString = value as string;

            if (valueAsString == null)
            {
                return Enumerable.Empty<string>();
            }

            // Parts are neither trimmed nor dropped when empty: "a,,b" gives "a", "", "b", and ""
            // gives a single empty string.
            return valueAsString.Split(new[] { ',' });
        }

        public override bool CanConvertTo(ITypeDescriptorContext ctx, Type type)
        {
            return type == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context,
            CultureInfo culture, object value, Type destinationType)
        {
            var valueAsStringCollection = value as IEnumerable<string>;

            // Null, or a value that is not a string sequence, writes an empty attribute; otherwise
            // ["a","b"] becomes "a,b".
            if (valueAsStringCollection == null)
            {
                return String.Empty;
            }

            return String.Join(",", valueAsStringCollection.ToArray());
        }
    }
}
