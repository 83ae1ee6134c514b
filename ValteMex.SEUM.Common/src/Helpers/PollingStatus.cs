namespace ValteMex.SEUM.Common.Helpers
{
    using ValteMex.SEUM.Common.Models;

    /// <summary>
    /// Polling status values.
    /// </summary>
    public enum PollingStatus
    {
        /// <summary>
        /// Undefined status.
        /// </summary>
        Undefined = 0,
        
        /// <summary>
        /// Pollingstatus is thesholds
        /// </summary>
        Thesholds_Calculated = 1,

        /// <summary>
        /// Pollingstatus is OK
        /// </summary>
        OK = 2,

        /// <summary>
        /// Pollingstatus is critical
        /// </summary>
        Critical = 4,

        /// <summary>
        /// Pollingstatus is warning
        /// </summary>
        Warning = 8,

        /// <summary>
        /// Pollingstatus is Failed
        /// </summary>
        Failed = 16
    }
}
