using System;

namespace ValteMex.SEUM.Common.Models
{
    /// <summary>
    /// A page screenshot taken by an agent together with the page's HTML.
    /// </summary>
    [Serializable]
    public class ScreenshotWithHtml
    {
        public byte[] Screenshot { get; set; }

        public string Html { get; set; }
    }
}
