// Stand-in for the maker's ValteMex.Licensing.Framework, which can't be had. It always refuses:
// LicenseManager.GetLicense finds no licence and returns null, whatever it is asked.
using System;
using System.Runtime.Serialization;

namespace ValteMex.Licensing.Framework
{
    public enum LicenseType
    {
        Commercial,
        Evaluation,
        Trial,
        Temporary
    }

    public enum ErrorCode
    {
        NoError,
        LicenseNotFound
    }

    public interface ILicenseFeature
    {
        ulong Available { get; }
    }

    public interface IProductLicense
    {
        string ProductVersion { get; }
        DateTime MaintenanceExpiration { get; }
        LicenseType LicenseType { get; }
        DateTime Expiration { get; }
        int ExpirationDaysLeft { get; }
        ILicenseFeature GetFeature(string name);
    }

    [Serializable]
    public class ValteMexLicensingException : Exception
    {
        public ErrorCode ErrorCode { get; protected set; }

        public ValteMexLicensingException() { }
        public ValteMexLicensingException(string message) : base(message) { }
        public ValteMexLicensingException(string message, Exception inner) : base(message, inner) { }
        protected ValteMexLicensingException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public static string GetDescription(ErrorCode code)
        {
            return code == ErrorCode.LicenseNotFound ? "No license was found." : string.Empty;
        }
    }

    public class LicenseManager
    {
        /// <summary>No licence is installed on this machine: always null.</summary>
        public IProductLicense GetLicense(string applicationName, Version version, bool interactive, DateTime buildTime)
        {
            return null;
        }
    }
}
