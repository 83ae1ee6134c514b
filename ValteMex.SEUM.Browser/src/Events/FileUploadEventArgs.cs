/*
 * Event data with a full name, a file name and a long size for a file upload.
 */
using System;

namespace ValteMex.SEUM.Browser.Events
{
    public class FileUploadEventArgs: EventArgs
    {
        public string FullName { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
    }
}
