/*
 * Holds fixed application facts: a name, a parsed build time, and the executing assembly's
 * version, read once at type initialization.
 */
using System;
using System.Reflection;

namespace ValteMex
{
    internal class BuildInfo
    {
        public static readonly string ApplicationName = "SEUM";

        public static readonly DateTime BuildTime = DateTime.Parse("1976-07-30T00:00:00", null, System.Globalization.DateTimeStyles.RoundtripKind);
        public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;
    }
}
