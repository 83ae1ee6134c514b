/*
 * Turns a comma-separated attribute string into a sequence of trimmed strings; only reading from a
 * string is overridden here.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;

namespace ValteMex.SEUM.Player.WatiN.Configuration
{
    internal class StringToStringCollectionConverter : ConfigurationConverterBase
    {
        public override bool CanConvertFrom(ITypeDescriptorContext ctx, Type type)
        {
            return type == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            var valueAsString = value as string;

            if (valueAsString == null)
            {
                return System.Linq.Enumerable.Empty<string>();
            }

            string[] valueAsArray = valueAsString.Split(new[] { ',' });

            // Select is deferred, so trimming runs when the result is enumerated; " a , b" yields
            // "a" and "b".
            return valueAsArray.Select(s => s.Trim());
        }
    }
}
