/*
 * Licensing exception carrying a fault type. The message-only constructor sets it to License and
 * the (message, faultType) constructor to the given value. The other constructors leave it at the
 * enum default.
 */
using System;
using ValteMex.Licensing.Framework;
using ValteMex.Orion.Common;

namespace ValteMex.SEUM.Common.Exceptions
{
    [Serializable]
    public class SEUMLicensingException : ValteMexLicensingException
    {

        public SEUMFaultType FaultType { get; set; }

        public SEUMLicensingException() { }

        public SEUMLicensingException(string message)
            : this(message, SEUMFaultType.License)
        {
        }

        public SEUMLicensingException(string message, SEUMFaultType faultType)
            : base(message)
        {
            FaultType = faultType;
        }

        public SEUMLicensingException(string msg, ValteMexLicensingException ex) : base(msg, ex)
        {
        }

        /// <summary>
        /// Appends the error code's description to the wrapped exception's message unless the code
        /// is NoError. Example: message "Expired" with NoError gives "Expired. " with a trailing
        /// space.
        /// </summary>
        public static SEUMLicensingException FromValteMexLicensingException(ValteMexLicensingException ex)
        {
            var msg = String.Format("{0}. {1}", ex.Message, ex.ErrorCode == ErrorCode.NoError ? String.Empty : GetDescription(ex.ErrorCode));
            return new SEUMLicensingException(msg, ex);
        }
    }
}
