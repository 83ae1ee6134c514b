/*
 * Player exception that carries the navigate action it relates to, alongside an optional message
 * and the underlying cause; the shorter constructor passes a null message.
 */
using System;
using ValteMex.SEUM.Common.Actions;

namespace ValteMex.SEUM.Common.Exceptions
{
    public class WrongLocationUrlException : PlayerException
    {
        public WrongLocationUrlException(ActionNavigate navigationAction, Exception innerException)
            : this(null, navigationAction, innerException)
        { }

        public WrongLocationUrlException(string message, ActionNavigate navigationAction, Exception innerException)
            : base(message, innerException)
        {
            this.Action = navigationAction;
        }

        public ActionNavigate Action { get; private set; }
    }
}
