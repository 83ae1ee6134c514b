/*
 * Checks that the supplied licensing state allows the product to run and throws a licensing fault
 * otherwise. It first logs a summary of the license, then, for evaluation or temporary keys,
 * rejects an expired one, and finally rejects any license that is not valid. Licensing exceptions
 * from the framework are rethrown in the product's own exception type.
 */
using System;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Exceptions;
using ValteMex.Licensing.Framework;
using System.Text;

namespace ValteMex.SEUM.Common
{
	public sealed class LicenseHelper
	{
		private static readonly Log log = new Log();

		public static void ValidateLicense(ILicensing licensing, LicensedModule module)
		{
			try
			{
				DumpLicenseInforation();

				// Expiry is checked only for evaluation, trial or temporary keys; the remaining
				// days are logged only when debug logging is on.
				if (licensing.IsEvaluationOrTempKey)
				{
					if(log.IsDebugEnabled)
						log.DebugFormat("License has {0} days left before it expires.", licensing.TimeRemaining);

					if(licensing.Expired)
						throw new SEUMLicensingException("Evaluation time expired", SEUMFaultType.License);
				}

				log.Debug("Validating license now.");

				if (!licensing.HasValidLicense)
				{
					// An invalid license gets a specific message when its maintenance lapsed for
					// an older major version, otherwise a generic one.
					var msg = licensing.IsOldExpiredMaintenance ? 
						string.Format("License belongs to older SEUM version and maintenance period is expired. It cannot be used with SEUM version {0}.", BuildInfo.Version.Major) :
						"Product license is invalid.";
					throw new SEUMLicensingException(msg, SEUMFaultType.License);
				}

				log.Debug("ValidateLicense completed.");
			}
			catch (ValteMexLicensingException swlex)
			{
				throw SEUMLicensingException.FromValteMexLicensingException(swlex);
			}
		}

		private static void DumpLicenseInforation()
		{
			if (log.IsInfoEnabled)
			{
				StringBuilder msg = new StringBuilder();
				ILicensing licensing = LicenseManager.Instance.Licensing;

				msg.AppendFormat("Has Valid License: {0}\r\n", licensing.HasValidLicense);
				msg.AppendFormat("Time Remaining: {0}\r\n", licensing.TimeRemaining);
				msg.AppendFormat("Is Eval: {0}\r\n", licensing.IsEvaluationOrTempKey);
				msg.AppendFormat("LicenseLimit: {0}\r\n", licensing.LicenseLimit);

				log.Info("License Information:\r\n" + msg);
			}
		}
	}
}
