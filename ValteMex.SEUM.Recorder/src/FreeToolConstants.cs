/*
 * Reads two tuning values from application settings, logging any failure and falling back to
 * defaults.
 */
using System;
namespace ValteMex.SEUM.Recorder
{
    public class FreeToolConstants
    {
        public static int MaxStatusCount
        {
            get {
                try
                {
                    return Properties.Settings.Default.MaximumStatusCount;
                }
                catch (Exception e)
                {
                    LogHelper.Instance.Debug("Can't retreive maximum status count", e);
                }

                // Fallback cap of 5 entries, used by PollingEngine to bound its status history.
                return 5;
            }
        }

        public static ulong Interval
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.MinimumLoopInterval;
                }
                catch (Exception e)
                {
                    LogHelper.Instance.Debug("Can't retreive minimum polling interval", e);
                }

                // Fallback of 60. PollingEngine treats this interval as the number of seconds
                // between playback starts.
                return 60;
            }
        }
    }
}
