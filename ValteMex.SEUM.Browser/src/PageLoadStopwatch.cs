/*
 * Records when a page load began and when its latest request completed, and reports the span
 * between them. Times are UTC and every read and write goes through one lock, so callers on
 * different threads see a consistent pair. Start begins a new measurement and clears the end, and
 * each SetTime moves the end to the current time.
 */
using System;

namespace ValteMex.SEUM.Browser
{
    /// <summary>
    /// Helper class encapsulating functionality needed to keep track of page loaded time.
    /// </summary>
    internal class PageLoadStopwatch
    {
        private readonly object syncRoot = new Object();

        private DateTime? pageLoadBegin;
        private DateTime? pageLoadEnd;

        #region Metods

        public void Start()
        {
            lock (syncRoot)
            {
                pageLoadBegin = CurrentTime;
                // Clearing the end keeps TotalDuration at zero until the first SetTime of the new
                // load.
                pageLoadEnd = null;
            }
        }

        public void SetTime()
        {
            lock (syncRoot)
            {
                pageLoadEnd = CurrentTime;
            }
        }

        #endregion


        #region Properties

        public TimeSpan TotalDuration
        {
            get
            {
                TimeSpan duration;
                lock (syncRoot)
                {
                    // Example: a Start at 10:00:00.000 and a latest SetTime at 10:00:02.500 give
                    // 2.5 seconds. Before Start, or before any SetTime, the result is zero.
                    if (pageLoadBegin != null && pageLoadEnd != null)
                        duration = pageLoadEnd.Value - pageLoadBegin.Value;
                    else
                        duration = TimeSpan.Zero;
                }
                return duration;
            }
        }

        public DateTime StartTime
        {
            get
            {
                DateTime startTime;
                lock (syncRoot)
                {
                    // DateTime.MinValue stands for a stopwatch that was never started.
                    startTime = pageLoadBegin == null ? DateTime.MinValue : pageLoadBegin.Value;
                }
                return startTime;
            }
        }

        public DateTime CurrentTime
        {
            get
            {
                return DateTime.UtcNow;
            }
        }

        #endregion

    }
}
