using System;
using ValteMex.SEUM.Common.Actions;

namespace ValteMex.SEUM.Common.Exceptions
{
    /// <summary>
    /// Thrown during playback when an action fails; it keeps the action, and the reason as the
    /// inner exception.
    /// </summary>
    public class ActionFailedException : PlayerException
    {
        public ActionFailedException(ActionBase action, Exception innerException)
            : base(innerException != null ? innerException.Message : null, innerException)
        {
            this.Action = action;
        }

        public ActionBase Action { get; private set; }
    }
}
