using System;

namespace ValteMex.SEUM.Common
{
    /// <summary>
    /// This class contains gets license and version informations from shared assembly info.
    /// </summary>
    public static class LicenseInfo
    {
        public static readonly Version Version;

        /// <summary>
        /// Version information suitable for display in UI - nice to look at in comparison with assembly version, contains
        /// also information about build
        /// </summary>
        public static readonly string VersionDisplayString;

        
        /// <summary>
        /// The name of the main module assembly.
        /// </summary>
        public static readonly string ApplicationName;

        /// <summary>
        /// The build time of the main module assembly.
        /// </summary>
        public static readonly DateTime BuildTime;

        static LicenseInfo()
        {
            // BuildInfo values are copied once, when the type is first used.
            LicenseInfo.ApplicationName = BuildInfo.ApplicationName;
            LicenseInfo.Version = BuildInfo.Version;
            // Four components, e.g. 2.1.0.345. This throws if the version has fewer than four
            // parts.
            VersionDisplayString = LicenseInfo.Version.ToString(4);
            LicenseInfo.BuildTime = BuildInfo.BuildTime;
        }
    }
}
