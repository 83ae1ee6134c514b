namespace ValteMex.SEUM.Common
{
	public enum SEUMBusinessLayerErrorType
	{
		/// <summary>
		/// Explicit numbers keep each value fixed if members are reordered. Zero doubles as the
		/// default.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// This type of error is returned when the business logic layer does not have a service instance
		/// against which it can perform the requested logic.
		/// </summary>
		NoEndpoint = 1,

		CryptoError = 2,

		/// <summary>
		/// This type of error is returned when the SEUM license validator is unable to validate the license.
		/// </summary>
		LicenseError = 3,

		/// <summary>
		/// This type of error is returned when the if the sw job engine is unavailable.
		/// </summary>
		JobEngineError = 4,
	}
}
