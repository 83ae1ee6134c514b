/*
 * Reads and writes product settings under the local machine registry hive, logging failures as
 * warnings instead of throwing.
 */
using System;
using Microsoft.Win32;
using System.Text;
using ValteMex.Logging;

namespace ValteMex.SEUM.Common.Helpers
{
	public class RegistryHelper
	{
		#region Members
		private static readonly Log log = new Log();
		#endregion

		#region Constructor
		private RegistryHelper()
		{
		}
		#endregion

		#region Methods

		public static bool IsPoller()
		{
			bool result;
			try
			{
				using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValteMex\Orion\SEUM\Settings"))
				{
					// True only when the settings key exists and its Type value equals POLLER
					// ignoring case; a missing Type reads as empty and gives false.
					result = (registryKey != null) && ("POLLER".Equals(registryKey.GetValue("Type", string.Empty).ToString(), StringComparison.InvariantCultureIgnoreCase));

				}
			}
			catch (Exception ex)
			{
				RegistryHelper.log.Warn("Was unable to determine machine type due to error.", ex);
				result = false;
			}
			return result;
		}

		public static void AddLicenseInfoToRegValue(StringBuilder sb)
		{
			try
			{
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValteMex\Orion\SEUM", true);
				if (regKey == null)
				{
					regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValteMex\Orion\SEUM");
				}
				// The builder is stored through its text form; the key is created when absent, and
				// any failure is only logged.
				regKey.SetValue("License", sb);
			}
			catch (Exception ex)
			{
				RegistryHelper.log.Warn("Was unable to add value to Registry.", ex);
			}
		}
		#endregion


	}
}
