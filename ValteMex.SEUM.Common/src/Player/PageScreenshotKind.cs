namespace ValteMex.SEUM.Common.Player
{
    public enum PageScreenshotKind
    {
        /// <summary>
        /// The page's state on start / before playing the current action
        /// </summary>
        Before,

        /// <summary>
        /// The page's state at the end / after playing the current action
        /// </summary>
        After,

        /// <summary>
        /// These kinds follow After and take values 2 to 4. Append new kinds after them to keep the
        /// existing numbers.
        /// </summary>
        Failed,
        Obsolete,
        ReadyToDelete
    }
}
