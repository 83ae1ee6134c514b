using System.Web;

namespace ValteMex.SEUM.Common.Helpers
{
    public static class HttpHelper
    {
        /// <summary>
        /// Text for a navigation's status code, such as "HTTP 404 Not Found".
        /// </summary>
        public static string StatusCodeToString(int statusCode)
        {
            string description = HttpWorkerRequest.GetStatusDescription(statusCode);
            return string.IsNullOrEmpty(description)
                ? string.Format("Navigation failed with status 0x{0:X8}", statusCode)
                : string.Format("HTTP {0} {1}", statusCode, description);
        }
    }
}
