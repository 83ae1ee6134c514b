/*
 * Tracks the requests of one page load, keyed by URL without regard to case, and moves each from a
 * pending set to a finished set when its data arrives or its download fails. Init must run before
 * any request is added, because timestamps come from the stopwatch it supplies, and that stopwatch
 * gets a new end time whenever a request completes. A redirected request is stored under both its
 * original and its redirect URL, so later events for either URL find the same object. Both
 * dictionaries are read and changed only under syncRoot, and the update methods return copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.Logging;
using ValteMex.SEUM.Common;

namespace ValteMex.SEUM.Browser
{
    /// <summary>
    /// Collection of web request currently being downloaded or finished. Thread-safe.
    /// </summary>
    internal class RequestsQueue
    {
        private readonly object syncRoot = new Object();
        private readonly Dictionary<String, BrowserRequest> pendingBrowserRequests
            = new Dictionary<String, BrowserRequest>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<String, BrowserRequest> finishedBrowserRequests = new Dictionary<String, BrowserRequest>(StringComparer.OrdinalIgnoreCase);

        private static readonly Log log = new Log();
        /// <summary>
        /// Null until Init; every method that stamps a time reads it.
        /// </summary>
        private PageLoadStopwatch stopwatch;

        public void Init(PageLoadStopwatch stopwatch)
        {
            if (stopwatch == null)
            {
                throw new ArgumentNullException("stopwatch");
            }
            lock (syncRoot)
            {
                this.stopwatch = stopwatch;
                // Clear all previous requests
                pendingBrowserRequests.Clear();
                // Both collections are emptied so the new page starts with no earlier requests.
                finishedBrowserRequests.Clear();
            }
        }


        #region Public members

        public Boolean IsRequestPending
        {
            get
            {
                var isPending = false;
                lock (syncRoot)
                {
                    isPending = pendingBrowserRequests.Count > 0;
                }
                return isPending;
            }
        }

        public DateTime LastRequestChange
        {
            get
            {
                var lastChange = DateTime.MinValue;
                lock (syncRoot)
                {
                    if (pendingBrowserRequests.Count > 0)
                    {
                        // Example: pending requests last changed at 10:00:01 and 10:00:03 give
                        // 10:00:03. With none pending, the result is DateTime.MinValue.
                        lastChange = pendingBrowserRequests.Values.Select(r => r.LastChange).Max();
                    }
                }
                return lastChange;
            }
        }

        public IEnumerable<BrowserRequest> GetPendingRequests()
        {
            IEnumerable<BrowserRequest> requests = null;
            lock (syncRoot)
            {
                if (pendingBrowserRequests.Count > 0)
                    requests = pendingBrowserRequests.Values.ToArray();
                else
                    requests = Enumerable.Empty<BrowserRequest>();
            }
            return requests;
        }

        public BrowserRequest AddPendingRequest(String url)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url can't be empty.", "url");
            }

            // Only valid URLs accepted, since founding bad URLs stopped processing further requests
            if (!Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute))
            {
                // Relative URLs pass the check as well, because UriKind.RelativeOrAbsolute is
                // used.
                log.DebugFormat("Url for request is not valid URL: {0}", url);
                return null;
            }
            // PageLoadBeginTime is DateTime.MinValue if the stopwatch was never started.
            var browserRequest = new BrowserRequest
            {
                URL = url,
                OriginalURL = url,

                RequestBeginTime = stopwatch.CurrentTime,
                PageLoadBeginTime = stopwatch.StartTime,
            };

            lock (syncRoot)
            {
                // A second begin for the same URL, compared without case, replaces the earlier
                // pending entry. Unlike the other update methods, this one returns the stored
                // object rather than a copy.
                pendingBrowserRequests[browserRequest.URL] = browserRequest;
            }

            return browserRequest;
        }

        public BrowserRequest SetResponseForRequest(String url, String redirectedUrl)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url can't be empty.", "url");
            }

            // Because of redirects, the request can be found here by either its original or its
            // redirect URL.
            var browserRequest = GetPendingRequest(url, "OnResponse");

            // If redirected URL is returned, update browser request
            if (browserRequest != null)
            {
                browserRequest.ResponseTime = stopwatch.CurrentTime;
                if (!String.IsNullOrEmpty(redirectedUrl))
                {
                    lock (syncRoot)
                    {
                        // Example: a request added under URL A and redirected to B gets URL B and
                        // stays reachable under both A and B. B replaces any other request that
                        // was pending under B.
                        browserRequest.URL = redirectedUrl;
                        pendingBrowserRequests[browserRequest.URL] = browserRequest;
                    }
                }
            }

            // Return copy to prevent from updating item in another thread
            return browserRequest == null ? null : browserRequest.Copy();
        }

        public BrowserRequest FinishRequest(String url)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url can't be empty.", "url");
            }

            var browserRequest = GetPendingRequest(url, "DataFullyAvailable");

            if (browserRequest != null)
            {
                browserRequest.DataAvailableTime = stopwatch.CurrentTime;
                // Timestamp first, then the move to finished, so the copy returned below already
                // carries DataAvailableTime.
                FinishRequestInternal(browserRequest);
            }

            // Return copy to prevent from updating item in another thread
            return browserRequest == null ? null : browserRequest.Copy();
        }

        public BrowserRequest FailRequest(String url)
        {
            if (String.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url can't be empty.", "url");
            }

            var browserRequest = GetPendingRequest(url, "OperationFailed");

            if (browserRequest != null)
            {
                // Same path as FinishRequest, except that FailedTime is stamped instead of
                // DataAvailableTime.
                browserRequest.FailedTime = stopwatch.CurrentTime;
                FinishRequestInternal(browserRequest);
            }

            // Return copy to prevent from updating item in another thread
            return browserRequest == null ? null : browserRequest.Copy();
        }

        #endregion

        #region Private methods

        private void FinishRequestInternal(BrowserRequest request)
        {
            lock (syncRoot)
            {
                // Removes the entry under the request's current URL, which is the redirect URL if
                // it was redirected.
                pendingBrowserRequests.Remove(request.URL);
                // Remove by original url and every redirect url as well, since the request is stored under each of them when it was redirected.
                foreach (var key in pendingBrowserRequests.Where(p => p.Value == request).Select(p => p.Key).ToList())
                {
                    pendingBrowserRequests.Remove(key);
                }
                // Filed in the finished set by its final URL only; a later completion with the
                // same URL overwrites it.
                finishedBrowserRequests[request.URL] = request;
            }

            // The end time moves on every finish or fail, so TotalDuration runs to the latest
            // completion, not the first.
            stopwatch.SetTime();

            if (log.IsVerboseEnabled)
            {
                log.VerboseFormat(" - {0}", request);
            }
        }

        private BrowserRequest GetPendingRequest(String url, String eventName)
        {
            BrowserRequest request;
            lock (syncRoot)
            {
                // TryGetValue leaves request null when the URL is not pending, and the caller then
                // handles null.
                pendingBrowserRequests.TryGetValue(url, out request);
            }
            if (request == null)
            {
                log.DebugFormat("{0}: Pending requests collection doesn't contain request for: {1}", eventName, url);
            }
            return request;
        }

        #endregion

    }
}
