/*
 * Converts both ways between a comma-separated "name=value" configuration string and a sequence of
 * ElementAttribute values. Parsing lowercases names and values, and formatting writes a null value
 * as empty text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using ValteMex.SEUM.Common.Element;

namespace ValteMex.SEUM.Player.WatiN.Configuration
{
	internal class StringToElementAttributesConverter : ConfigurationConverterBase
	{
		public override bool CanConvertFrom(ITypeDescriptorContext ctx, Type type)
		{
			return type == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			var strValue = value as string;

			// A null or non-string value gives an empty sequence instead of an error.
			if (strValue == null)
			{
				return Enumerable.Empty<ElementAttribute>();
			}

			var pairs = strValue.Split(',');
			var result = new List<ElementAttribute>(pairs.Length);

			foreach (var pair in pairs)
			{
				var pairChunks = pair.Split('=');

				// Pieces without '=' are skipped, and anything after a second '=' is dropped, so
				// "a=b=c" yields name "a" and value "b".
				if (pairChunks.Length >= 2)
				{
					result.Add(new ElementAttribute(pairChunks[0].ToLowerInvariant(), pairChunks[1].ToLowerInvariant()));
				}
			}

			return result;
		}

		public override bool CanConvertTo(ITypeDescriptorContext ctx, Type type)
		{
			return type == typeof(string);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType != typeof(string))
			{
				throw new NotSupportedException("Only conversion to string is supported.");
			}

			var attrs = value as IEnumerable<ElementAttribute>;

			if (attrs == null)
			{
				return string.Empty;
			}

			// Case is kept as stored here, so text read in as "ID=X" is written back as "id=x".
			return string.Join(",", attrs.Select(attr => string.Format("{0}={1}", attr.Name, attr.Value ?? string.Empty)).ToArray());
		}
	}
}
