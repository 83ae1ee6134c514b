/*
 * Stores the timestamps of one browser request and works out millisecond durations, a status and
 * the latest event time from whichever of them are set. Each duration needs both of its endpoints,
 * and gives 0 if either is missing, so partly timed requests can still be read and printed. Copy
 * and Clone return a new instance with the same URLs and timestamps.
 */
using System;

namespace ValteMex.SEUM.Common
{
    public class BrowserRequest : ICloneable
    {
		public string URL { get; set; }
        public string OriginalURL { get; set; }
        public DateTime? PageLoadBeginTime { get; set; }
        public DateTime? RequestBeginTime { get; set; }
        public DateTime? ResponseTime { get; set; }
        public DateTime? DataAvailableTime { get; set; }
        public DateTime? FailedTime { get; set; }

        public int RequestBeginDelay
        {
            get
            {
                // For example, a page load starting at 10:00:00.000 and a request starting at
                // 10:00:00.250 give 250; the cast to int drops any fraction of a millisecond.
                if (PageLoadBeginTime.HasValue && RequestBeginTime.HasValue)
                    return (int)(RequestBeginTime.Value - PageLoadBeginTime.Value).TotalMilliseconds;
                return 0;
            }
        }

        public int ResponseDuration
        {
            get
            {
                if (ResponseTime.HasValue && RequestBeginTime.HasValue)
                    return (int)(ResponseTime.Value - RequestBeginTime.Value).TotalMilliseconds;
                return 0;
            }
        }

        public int DataAvailableDuration
        {
            get
            {
                if (ResponseTime.HasValue && DataAvailableTime.HasValue)
                    return (int)(DataAvailableTime.Value - ResponseTime.Value).TotalMilliseconds;
                return 0;
            }
        }

        public int TotalDuration
        {
            get
            {
                // A completed request is measured up to DataAvailableTime; only when that is
                // missing is a failed request measured up to FailedTime; with neither, or no
                // RequestBeginTime, the result is 0.
                if (DataAvailableTime.HasValue && RequestBeginTime.HasValue)
                    return (int)(DataAvailableTime.Value - RequestBeginTime.Value).TotalMilliseconds;
                if (FailedTime.HasValue && RequestBeginTime.HasValue)
                    return (int)(FailedTime.Value - RequestBeginTime.Value).TotalMilliseconds;
                return 0;
            }
        }

        public DateTime LastChange
        {
            get
            {
                // Later stages are checked first, so the most advanced recorded event wins, and
                // FailedTime wins even over DataAvailableTime; PageLoadBeginTime is never used, so
                // a request with only that set yields DateTime.MinValue.
                if (FailedTime.HasValue)
                    return FailedTime.Value;
                if (DataAvailableTime.HasValue)
                    return DataAvailableTime.Value;
                if (ResponseTime.HasValue)
                    return ResponseTime.Value;
                if (RequestBeginTime.HasValue)
                    return RequestBeginTime.Value;
                return DateTime.MinValue;
            }
        }

        public string Status
        {
            get
            {
                // A request with both a failure time and a data time reads "Failed/Cached",
                // because the failure check runs first.
                if (FailedTime.HasValue) return "Failed/Cached";
                if (DataAvailableTime.HasValue) return "Completed";
                return "Pending";
            }
        }
        
        public override string ToString()
        {
            // The relative time is shown in seconds, so a RequestBeginDelay of 250 prints as
            // "+0.250 s"; timestamps that are null print as empty text.
            return string.Format("RelativeTime: +{0:0.000} s, Response: {1} ms, DataAvailable: {2} ms, Total: {3} ms, URL: {4}, PageLoadBeginTime: {5:HH:mm:ss:fff}, RequestBeginTime: {6:HH:mm:ss:fff}, ResponseTime: {7:HH:mm:ss:fff}, DataAvailableTime: {8:HH:mm:ss:fff}, FailedTime: {9:HH:mm:ss:fff}",
                RequestBeginDelay / 1000.0, ResponseDuration, DataAvailableDuration, TotalDuration, URL, PageLoadBeginTime, RequestBeginTime, ResponseTime, DataAvailableTime, FailedTime);
        }

        public BrowserRequest Copy()
        {
            return new BrowserRequest
                       {
                           DataAvailableTime = DataAvailableTime,
                           FailedTime = FailedTime,
                           OriginalURL = OriginalURL,
                           PageLoadBeginTime = PageLoadBeginTime,
                           RequestBeginTime = RequestBeginTime,
                           ResponseTime = ResponseTime,
                           URL = URL
                       };
        }

        /// <summary>
        /// Calls Copy, so ICloneable callers get the same result as direct Copy callers.
        /// </summary>
        public object Clone()
        {
            return Copy();
        }
    }
}
