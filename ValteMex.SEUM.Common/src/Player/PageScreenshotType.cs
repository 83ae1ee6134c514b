namespace ValteMex.SEUM.Common.Player
{
    /// <summary>Image types supported by the screenshot generator</summary>
    public enum PageScreenshotType
    {
        /// <summary>
        /// PNG is 0, so an unset value means PNG.
        /// </summary>
        PNG,
        TIFF
    }
}
