/*
 * Static build metadata: a fixed name, a fixed timestamp parsed without an offset (so its Kind is
 * Unspecified), and the executing assembly's version, read once.
 */
using System;
using System.Reflection;

namespace ValteMex {
    class BuildInfo {
        public static readonly string ApplicationName = "SEUM";
        public static readonly DateTime BuildTime = DateTime.Parse("1976-07-30T00:00:00",null, System.Globalization.DateTimeStyles.RoundtripKind);
        public static readonly System.Version Version = Assembly.GetExecutingAssembly().GetName().Version;
    }
}
