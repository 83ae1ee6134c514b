/*
 * Holds one file download's URL, file name, byte counts and start and end times.
 */
using System;

namespace ValteMex.SEUM.Common
{
    public class FileDownloadDescription
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public long DownloadedSize { get; set; }
        public long FileSize { get; set; }
        public FileDownloadDescription()
        {
            // DateTime.MaxValue marks a time as not yet set; DownloadTime stays zero until both
            // are set, then e.g. start 10:00:00 and end 10:00:05 give 5 seconds.
            DownloadStart = DateTime.MaxValue;
            DownloadEnd = DateTime.MaxValue;
        }
        public DateTime DownloadStart { get; set; }
        public DateTime DownloadEnd { get; set; }
        public TimeSpan DownloadTime
        {
            get
            {
                return (DownloadStart != DateTime.MaxValue && DownloadEnd != DateTime.MaxValue) ? DownloadEnd - DownloadStart : TimeSpan.Zero;
            }
        }
    }
}
