/*
 * Holds one file download's data as settable properties: name, size, URL, a size limit, a relation
 * for the name and the size, and flags named for confirming and downloading.
 */
using System;
using ValteMex.SEUM.Common;

namespace ValteMex.SEUM.Browser.Events
{
    public class FileDownloadEventArgs : EventArgs
    {
        public bool Confirmed { get; set; }
        public bool DownloadFile { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public bool UseFileName { get; set; }
        public bool UseFileSize { get; set; }
        /// <summary>
        /// Sizes are long, so values past 2 GB fit.
        /// </summary>
        public long MaxDownloadSize { get; set; }
        public bool UseMaxDownloadSize { get; set; }
        public FileAttributeRelation FileNameRelation { get; set; }
        public FileAttributeRelation FileSizeRelation { get; set; }
        public string Url { get; set; }
    }
}
