/*
 * Signals that the licensed number of monitors has run out; it adds no state and hands either a
 * message and fault type or a wrapped licensing exception to its licensing base class.
 */
using System;
using ValteMex.Licensing.Framework;

namespace ValteMex.SEUM.Common.Exceptions
{
    [Serializable]
    public class OutOfLicensedMonitorsException : SEUMLicensingException
    {
        public OutOfLicensedMonitorsException() { }

        public OutOfLicensedMonitorsException(string message, SEUMFaultType faultType)
            : base(message, faultType) { }

        public OutOfLicensedMonitorsException(string msg, ValteMexLicensingException ex)
            : base(msg, ex) { }
    }
}
