/*
 * Exception type for privacy-settings errors; the parameterless and message-only constructors
 * chain to the full one with a null message and inner exception.
 */
using System;

namespace ValteMex.SEUM.Common.Exceptions
{
    public class PrivacySettingsException : SEUMException
    {
        public PrivacySettingsException()
            : this(null)
        {
        }

        public PrivacySettingsException(string message)
            : this(message, null)
        {
        }

        public PrivacySettingsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
