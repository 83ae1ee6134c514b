/*
 * Exception type under SEUMException whose constructors all chain to the (message, innerException)
 * form, so the parameterless one passes null for both.
 */
using System;

namespace ValteMex.SEUM.Common.Exceptions
{
    public class SEUMJobEngineException : SEUMException
    {
        #region Constructors

        public SEUMJobEngineException()
            : this(null)
        { }

        public SEUMJobEngineException(string message)
            : this(message, null)
        { }

        public SEUMJobEngineException(string message, Exception innerException)
            : base(message, innerException)
        { }

        #endregion
    }
}
