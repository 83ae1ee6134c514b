// Setup of the Internet Explorer stand-in (stubs/csExWB): records the IE version where Windows
// keeps it (HKLM\Software\Microsoft\Internet Explorer, svcVersion), as IE's installer does, so the
// recorder's IE version check finds the stand-in installed. Under Mono the registry is a file
// store (/etc/mono/registry, or MONO_REGISTRY_PATH).
using Microsoft.Win32;

namespace csExWB.Setup
{
    public static class Program
    {
        public const string Version = "11.0.9600.0";

        public static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer"))
            {
                key.SetValue("svcVersion", Version);
            }
        }
    }
}
