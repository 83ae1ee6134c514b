// Stand-in for WatiN (WatiN.Core): the exceptions that the player (003) catches.
using System;

namespace WatiN.Core.Exceptions
{
    public class WatiNException : Exception
    {
        public WatiNException(string message) : base(message) { }

        public WatiNException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Thrown when waiting for the browser or a document takes longer than the timeout.</summary>
    public class TimeoutException : WatiNException
    {
        public TimeoutException(string value) : base("Timeout while " + value) { }
    }

    /// <summary>Thrown by SelectList.Select/SelectByValue when no option matches.</summary>
    public class SelectListItemNotFoundException : WatiNException
    {
        public SelectListItemNotFoundException(string value) : base("No item was found in the selectlist matching constraint: " + value) { }
    }
}
