/*
 * Encrypts or decrypts a named section of the running executable's configuration file. The string
 * overloads open that file and look up the section, then defer to the overloads taking a
 * Configuration and a section, which do the protection work.
 */
using System;
using System.Configuration;

namespace ValteMex.SEUM.Common.Helpers
{
	public class ConfigurationHelper
	{
		#region Methods
		public static void EncryptConfigSection(string sectionKey)
		{
			if (string.IsNullOrEmpty(sectionKey))
			{
				throw new ArgumentException("sectionKey");
			}

			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			ConfigurationSection section = config.GetSection(sectionKey);
			EncryptConfigSection(config, section);
		}

		public static void EncryptConfigSection(Configuration config, ConfigurationSection section)
		{
			if (config == null)
			{
				throw new ArgumentException("config");
			}

			if (section == null)
			{
				throw new ArgumentException("section");
			}

			if (section != null && !section.ElementInformation.IsLocked)
			{
				// Uses the Windows data protection provider; ForceSave with a Full save writes the
				// whole protected section back to disk, and locked sections are skipped without
				// error.
				section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
				section.SectionInformation.ForceSave = true;
				config.Save(ConfigurationSaveMode.Full);
			}
		}

		public static void DecryptConfigSection(string sectionKey)
		{
			if (string.IsNullOrEmpty(sectionKey))
			{
				throw new ArgumentException("sectionKey");
			}

			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			ConfigurationSection section = config.GetSection(sectionKey);
			DecryptConfigSection(config, section);
		}

		public static void DecryptConfigSection(Configuration config, ConfigurationSection section)
		{
			if (config == null)
			{
				throw new ArgumentException("config");
			}

			if (section == null)
			{
				throw new ArgumentException("section");
			}
			
			if (section != null && section.SectionInformation.IsProtected 
				&& !section.ElementInformation.IsLocked)
			{
				// Decrypts only the loaded section in memory; nothing is saved, and unprotected or
				// locked sections are left as they are.
				section.SectionInformation.UnprotectSection();
			}
		}
		#endregion
	
	}
}
