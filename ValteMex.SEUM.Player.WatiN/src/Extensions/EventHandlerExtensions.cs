using System;
using System.ComponentModel;
using ValteMex.Logging;

namespace ValteMex.SEUM.Player.WatiN.Extensions
{
    public static class EventHandlerExtensions
    {
        static readonly Log log = new Log();

        public static void RaiseWithSenderUIMainThreadSafe<T, C>(this EventHandler<T> eventHandler, C sender, T e)
            where T : EventArgs
            where C : ISynchronizeInvoke
        {
            try
            {
                // Local copy so the null check and the call use the same delegate even if the
                // field changes meanwhile.
                EventHandler<T> handler = eventHandler;

                if (handler != null)
                {
                    // Invoke blocks until the handler has run on the sender's thread.
                    if (sender.InvokeRequired)
                    {
                        // We are on some other thread than UI thread so we have to use Invoke
                        sender.Invoke(new EventHandler<T>(eventHandler.Invoke), new object[] { sender, e });
                    }
                    else
                    {
                        // We are on UI thread so we can just raise the event
                        handler(sender, e);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged and swallowed, so callers never see them.
                log.Warn("Error raising event on UI thread.", ex);
                log.Warn(Environment.StackTrace);
            }
        }
    }
}
