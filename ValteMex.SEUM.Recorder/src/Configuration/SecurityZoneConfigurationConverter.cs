/*
 * Turns a configuration string into a list of SecurityZone objects, one for each "zoneId(...)"
 * group, each filled with its action:policy pairs in the order they are written. A null or
 * non-string value gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;
using ValteMex.SEUM.Common.IESecurity;

namespace ValteMex.SEUM.Recorder.Configuration
{
    /// <summary>
    /// Reads zones written as "zoneId(action:policy,action:policy,...)", one after another, for
    /// example "3(1200:0,1A10:1)2(1400:0)". Actions are the names of the zone's registry values.
    /// </summary>
    class SecurityZoneConfigurationConverter : ConfigurationConverterBase
    {
        /// <summary>
        /// The policies group takes every character up to the first closing parenthesis. Text
        /// between groups that does not match is skipped, because Matches returns only the matching
        /// spans.
        /// </summary>
        private static readonly Regex zoneRegex = new Regex(@"\s*(?<zone>\d+)\s*\((?<policies>[^)]*)\)");

        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext ctx, Type type)
        {
            return type == typeof(String);
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context,
            CultureInfo culture, object value)
        {
            var zones = new List<SecurityZone>();
            var strValue = value as string;
            if (strValue == null)
                return zones;

            foreach (Match match in zoneRegex.Matches(strValue))
            {
                var zone = new SecurityZone(int.Parse(match.Groups["zone"].Value, CultureInfo.InvariantCulture));
                // Empty entries from doubled or trailing commas are dropped, so "1200:0,,1A10:1,"
                // gives two policies. Each remaining entry must be written as action:policy with a
                // decimal policy value, or parsing throws.
                foreach (var policy in match.Groups["policies"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = policy.Split(':');
                    zone.AddPolicy(parts[0].Trim(), int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture));
                }
                zones.Add(zone);
            }
            return zones;
        }
    }
}
