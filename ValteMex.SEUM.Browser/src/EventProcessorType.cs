using System;

namespace ValteMex.SEUM.Browser
{
    /// <summary>
    /// The event processors a <see cref="SEUMWebBrowser"/> creates, one flag each.
    /// </summary>
    [Flags]
    public enum EventProcessorType
    {
        UserInput = 1,
        BrowserEvents = 2,
        FileDownload = 4,
        Authentication = 8,
        Dialogs = 16,
        WindowHandling = 32,
        FileUpload = 64
    }
}
