/*
 * Pairs a recording with the time its playback started and disposes it on request. Dispose also
 * nulls the recording, so a second Dispose does nothing.
 */
using ValteMex.SEUM.Common.Helpers;
using System;
using ValteMex.SEUM.Common.Models;
namespace ValteMex.SEUM.Recorder
{
    public class PollingStatusCotainer : IDisposable
    {
        private int _status = -1; //-1 indicates that we didn't set it yet

        public PollingStatusCotainer(Recording recording, DateTime pollingTime)
        {
            Recording = recording;
            PollingTime = pollingTime;
        }

        public PollingStatus PollingStatus
        {
            get 
            {
                // The status is read from the recording once and cached, so later reads return the
                // same value. The first read after Dispose throws because Recording is null.
                if (_status == -1)
                {
                    _status = (int)Recording.PollingStatus;
                }

                return (PollingStatus)_status;
            }
        }

        public Recording Recording
        {
            get;
            private set;
        }

        public DateTime PollingTime
        {
            get;
            private set;
        }

        public void Dispose()
        {
            if (Recording != null)
            {
                Recording.Dispose();
            }
            Recording = null;
        }
    }
}
