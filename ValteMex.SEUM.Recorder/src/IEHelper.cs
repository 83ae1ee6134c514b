using System;
using Microsoft.Win32;
using ValteMex.Logging;

namespace ValteMex.SEUM.Recorder
{
    /// <summary>
    /// Reads the installed Internet Explorer version where Windows records it.
    /// </summary>
    public static class IEHelper
    {
        private static readonly Log log = new Log();
        private const string IEKey = @"Software\Microsoft\Internet Explorer";
        private const int MinimalMajorVersion = 7;

        /// <summary>
        /// IE 10 and later keep their version in "svcVersion" ("Version" then reads 9.10...);
        /// older versions only in "Version". No version recorded means no supported IE.
        /// </summary>
        public static bool IsCurrentIEVersionSupported()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(IEKey))
            {
                if (key == null)
                {
                    log.Warn(@"HKLM\" + IEKey + " not found.");
                    return false;
                }

                var version = (key.GetValue("svcVersion") ?? key.GetValue("Version")) as string;
                int major;
                if (version == null || !int.TryParse(version.Split('.')[0], out major))
                {
                    log.WarnFormat("Unreadable Internet Explorer version '{0}'.", version);
                    return false;
                }

                log.InfoFormat("Internet Explorer version {0}.", version);
                return major >= MinimalMajorVersion;
            }
        }
    }
}
