/*
 * Process-wide singleton that reads the product license through the licensing framework and caches
 * it for two minutes under a lock, so the many property reads behind one check reuse a single
 * load. Most properties throw a licensing exception when no license is available; GetLicense
 * itself swallows errors, logs them and returns null. HasValidLicense rejects licenses of an older
 * major version whose maintenance has lapsed.
 */
using System;
using System.Diagnostics;
using ValteMex.Licensing.Framework;
using ValteMex.Logging;
using ValteMex.SEUM.Common.Exceptions;

namespace ValteMex.SEUM.Common
{
	public sealed class Licensing : ILicensing
	{
		private const long CacheTimeoutInSeconds = 2 * 60;
		private readonly object _syncRoot = new object();
		private readonly ValteMex.Licensing.Framework.LicenseManager _manager;

		/// <summary>
		/// Starts at DateTime.MinValue so the first GetLicense call always finds the cache stale
		/// and loads.
		/// </summary>
		private DateTime _licenseLoadTime = DateTime.MinValue;
		private IProductLicense _cachedLicense = null;

		private static readonly Log log = new Log();
		private static readonly ILicensing _instance = new Licensing();

		private Licensing()
		{
			try
			{
				_manager = new ValteMex.Licensing.Framework.LicenseManager();
			}
			catch (Exception e)
			{
				log.Error("Unable to create LicenseManager object.", e);
				// With no manager, the later load throws inside the public GetLicense, which logs
				// it and returns null.
				_manager = null;
			}
		}

		public static ILicensing Instance
		{
			get { return _instance; }
		}

		#region ILicensing Members

		public IProductLicense GetLicense()
		{
			try
			{
				return GetLicense(LicenseInfo.ApplicationName, LicenseInfo.Version, false);
			}
			catch (Exception ex)
			{
				// Because the load failed before the timestamp was updated, the next call tries
				// again instead of using the cache.
				log.Error("Unable to get license.", ex);
				return null;
			}
		}

		private IProductLicense GetLicense(string applicationName, Version version, bool interactive)
		{
			lock (_syncRoot)
			{
				TimeSpan timeSinceLastLoad = DateTime.Now - _licenseLoadTime;
				// Within 120 seconds of the last successful load the stored result is returned,
				// even when that result is null.
				if (timeSinceLastLoad.TotalSeconds < CacheTimeoutInSeconds)
				{
					return _cachedLicense;
				}

				log.Debug("Cached License Information Expired.  Loading new License Information.");

				_cachedLicense = _manager.GetLicense(applicationName, version, interactive, BuildInfo.BuildTime);
				_licenseLoadTime = DateTime.Now;
				return _cachedLicense;
			}
		}

		public bool HasValidLicense
		{
			get
			{
				var license = GetLicense();

				return license != null && !IsOldExpiredMaintenanceLicense(license);
			}
		}

		public bool IsOldExpiredMaintenance
		{
			get
			{
				return IsOldExpiredMaintenanceLicense(GetLicense());
			}
		}

		/// <summary>
		/// There are customers who wants to use 5.3 license with 5.4 version. We don't want
		/// to treat it as invalid in such case. Only thing that is invalid is that they will not
		/// get any fixes provided in later version of product.
		/// </summary>
		/// <param name="license"></param>
		/// <returns></returns>
		public static bool IsOldExpiredMaintenanceLicense(IProductLicense license)
		{
			// Subtracting the character '0' turns the leading digit of the product version into
			// its number, which is compared with the running build's major version; both an older
			// major version and a past maintenance date are needed.
			var build = license.ProductVersion[0];
			var buildNumber = build - '0';
			return buildNumber < BuildInfo.Version.Major && license.MaintenanceExpiration < DateTime.Now;
		}

		public bool IsEvaluationOrTempKey
		{
			get
			{
				IProductLicense license = GetLicense();
				if (license == null)
				{
					throw new SEUMLicensingException("License is expired or not available");
				}

				// && binds tighter than ||, so evaluation and trial keys always count, while
				// temporary keys count only when they carry a real expiration date.
				return license.LicenseType == LicenseType.Evaluation ||
					   license.LicenseType == LicenseType.Trial ||
					   license.LicenseType == LicenseType.Temporary && license.Expiration != DateTime.MaxValue;
			}
		}

		public bool IsEvaluation
		{
			get
			{
				IProductLicense license = GetLicense();
				if (license == null)
				{
					throw new SEUMLicensingException("License is expired or not available");
				}

				return license.LicenseType == LicenseType.Evaluation ||
					   license.LicenseType == LicenseType.Trial;
			}
		}

		public int TimeRemaining
		{
			get
			{
				IProductLicense license = GetLicense();
				if (license == null)
				{
					throw new SEUMLicensingException("License is expired or not available");
				}

				return license.ExpirationDaysLeft;
			}
		}

		public bool Expired
		{
			get
			{
				// Zero days left counts as expired; keys that are not evaluation or temporary
				// never expire here.
				return IsEvaluationOrTempKey && !(TimeRemaining > 0);
			}
		}

		public ulong GetFeature(string featureName)
		{
			IProductLicense license = GetLicense();
			if (license == null)
			{
				throw new SEUMLicensingException("License is expired or not available");
			}

			var feature = license.GetFeature(featureName);

			return feature.Available;
		}

		public int LicenseLimit
		{
			get
			{
				return (int) GetFeature("Core.FeatureManager.MaxElementCount.SEUM.MaxTransactions");
			}
			// The limit comes only from the license feature, so the setter always throws.
			set { throw new InvalidOperationException("License limit could be set only internally via LicenseManger"); }
		}

		#endregion
	}
}
