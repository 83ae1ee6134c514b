using System;
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Common.Exceptions
{
    /// <summary>
    /// Exception thrown if there is a non successfull response.  Used for signaling up to control new status codes and warnings 
    /// instead of the blunt generic 'Application Startup Error'
    /// </summary>
    public class NavigationException : PlayerException
    {
        /// <summary>
        /// The message comes from the HTTP status code, so a caller only has to supply the URL and
        /// the code.
        /// </summary>
        public NavigationException(string url, int statusCode) : this(HttpHelper.StatusCodeToString(statusCode), url, statusCode) { }

        /// <summary>
        /// Use this overload to give a custom message while still keeping the code and URL for the
        /// status logic further up.
        /// </summary>
        public NavigationException(string message, string url, int statusCode) : base(message)
        {
            StatusCode = statusCode;
            Url = url;
        }

        public int StatusCode { get; private set; }

        public string Url { get; private set; }
    }

    public class FileDownloadFailedException : PlayerException
    {
        public FileDownloadFailedException(string message) : base(message) { }
    }
}
