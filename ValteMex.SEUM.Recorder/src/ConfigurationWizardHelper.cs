/*
 * Blocks the calling thread until a named event opened from another process is signaled.
 * WaitForConfigurationWizard polls for the event every 2 seconds for up to 600 seconds, then waits
 * on it with no timeout. It returns false only if the event never appears in that window.
 */
using System;
using System.Threading;
using ValteMex.Logging;

namespace ValteMex.SEUM.Recorder
{
    internal static class ConfigurationWizardHelper
    {
        private static readonly Log _log = new Log();
        private const string waitHandleName = "SEUMCWPluginWaitHandle";
        private const int waitForStartOfConfigurationWizardLoop = 2000;
        /// <summary>
        /// 600*1000 ms is ten minutes; with 2000 ms sleeps that is roughly 300 lookups.
        /// </summary>
        private const int waitForStartOfConfigurationWizardMax = 600*1000;

        private static EventWaitHandle GetConfigurationWizardWaitHandle()
        {
            try
            {
                return EventWaitHandle.OpenExisting(waitHandleName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // A missing handle is reported as null so the polling loop can simply retry.
                return null;
            }
        }
        
        public static bool WaitForConfigurationWizard()
        {
            var start = DateTime.UtcNow;
            _log.Debug("Trying to find SEUM CW wait handle.");
            var handle = GetConfigurationWizardWaitHandle();
            while (handle == null)
            {
                if((DateTime.UtcNow - start).TotalMilliseconds >= waitForStartOfConfigurationWizardMax)
                {
                    return false;
                }
                Thread.Sleep(waitForStartOfConfigurationWizardLoop);
                handle = GetConfigurationWizardWaitHandle();
            }

            try
            {
                _log.Debug("SEUM CW wait handle found, waiting for exit of CW.");
                // WaitOne has no timeout, so this returns only once the event is signaled; an
                // exception is logged and still counts as finished.
                handle.WaitOne();
            }
            catch (Exception ex)
            {
                _log.Error("An unexpected error occured during waiting for exit of CW.", ex);
            }
            handle.Close();
            _log.Debug("CW finished.");

            return true;
        }
    }
}
