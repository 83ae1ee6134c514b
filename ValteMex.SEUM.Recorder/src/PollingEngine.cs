/*
 * Runs a playback repeatedly at a fixed interval from a background thread. The thread waits on
 * _pollingSync until Interval seconds have passed since the last playback started, calls
 * Play(true), which hands off to the callback, and then exits. The caller reports the outcome
 * through PlayingResponse, which stores it in a capped history and either starts a new thread or
 * wakes the old one. Changing Interval or IsPollingEnabled pulses the monitor so a waiting thread
 * re-checks at once, and Reset drops history and timing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValteMex.SEUM.Common.Helpers;

namespace ValteMex.SEUM.Recorder
{
    public class PollingEngine
    {
        private static PollingEngine _pollingEngine;
        private bool _isPollingEnabled;
        private bool _isPlayingInProgress;
        private Func<bool, bool> _playingCallback; //parameter tels if message should be supressed. Return value - if playing activated
        private Thread _pollingThread;

        private object _pollingSync = new object();
        /// <summary>
        /// Start time of the last playback. MinValue means none has run yet, which makes the loop
        /// play at once.
        /// </summary>
        private DateTime _latestTime = DateTime.MinValue;
        private List<PollingStatusCotainer> _states = new List<PollingStatusCotainer>();
        private ulong _interval = FreeToolConstants.Interval;

        /// <summary>
        /// Only the first call's callback is kept. Later calls return the existing engine and
        /// ignore their argument.
        /// </summary>
        public static PollingEngine GetInstance(Func<bool, bool> playingCallback)
        {
            if (_pollingEngine == null)
            {
                _pollingEngine = new PollingEngine(playingCallback);
            }

            return _pollingEngine;
        }

        private PollingEngine(Func<bool, bool> playingCallback)
        {
            _playingCallback = playingCallback;
        }

        public bool IsPollingEnabled
        {
            get { return _isPollingEnabled; }
            set
            {
                _isPollingEnabled = value;
                if (_isPollingEnabled)
                {
                    // A new thread checks the state by itself, but an existing one may be inside
                    // Wait and needs the pulse.
                    if (!StartPollingThread())
                    {
                        lock (_pollingSync)
                        {
                            Monitor.Pulse(_pollingSync);
                        }
                    }
                    
                }
                else
                {
                    // Wakes a waiting thread so it sees the flag is off and leaves its loop.
                    lock (_pollingSync)
                    {
                        Monitor.Pulse(_pollingSync);
                    }
                }
            }
        }

        public int PlaybackCount
        {
            get;
            private set;
        }

        public ulong Interval
        {
            get { return _interval; }
            set
            {
                _interval = value;
                lock (_pollingSync)
                {
                    Monitor.Pulse(_pollingSync);
                }
            }
        }

        public DateTime LastPlayed
        {
            get { return _latestTime; }
            set { _latestTime = value; }
        }

        /// <summary>
        /// Formats the entry as the name, a newline, then the polling time. With no history, Last()
        /// throws InvalidOperationException.
        /// </summary>
        public KeyValuePair<string, PollingStatus> GetLastItemDisplayView()
        {
            PollingStatusCotainer lastItem = _states.Last();
            return new KeyValuePair<string, PollingStatus>(string.Format("{0}\n{1}", lastItem.Recording.Name, lastItem.PollingTime.ToString(System.Globalization.CultureInfo.CurrentCulture)), lastItem.PollingStatus);
        }

        public Common.Models.Recording GetActiveState(int index)
        {
            if (_states == null || _states.Count <= index)
            {
                return null;
            }

            return _states[index].Recording;
        }

        public void AddStatus(Common.Models.Recording recording, Action<Common.Models.Recording> unregisterEvent)
        {
            // Keeps at most MaxStatusCount entries. With a cap of 5 and 5 stored, the oldest is
            // handed to unregisterEvent, disposed and dropped before the new one is added.
            if (_states.Count >= FreeToolConstants.MaxStatusCount)
            {
                if (unregisterEvent != null)
                {
                    unregisterEvent(_states[0].Recording);
                }
                
                _states[0].Dispose();
                _states.RemoveAt(0);
            }

            // Stamped with _latestTime, the start of the playback, not the time the result
            // arrived.
            _states.Add(new PollingStatusCotainer(recording, _latestTime));    
        }

        public void Play(bool supressMessages)
        {
            // Timing and the count change only if the callback reports that playback actually
            // began. Measuring from the start makes the interval run start to start.
            bool isStarted = _playingCallback(supressMessages);
            if (isStarted)
            {
                _latestTime = DateTime.Now;
                _isPlayingInProgress = true;
                LogHelper.Instance.Debug(string.Format("Playback # {0} started", PlaybackCount + 1));
                PlaybackCount++;
            }
        }

        public void PlayingResponse(Common.Models.Recording recording, Action<Common.Models.Recording> unregisterEvent)
        {
            if (recording != null)
            {
                AddStatus(recording, unregisterEvent);
                LogHelper.Instance.Debug(string.Format("Playback # {0} finished. Result: {1}", PlaybackCount, recording.PollingStatus));
            }
            // Cleared even for a null recording, so the loop can still schedule the next playback.
            _isPlayingInProgress = false;

            if (!StartPollingThread())
            {
                lock (_pollingSync)
                {
                    Monitor.Pulse(_pollingSync);
                }
            }
        }

        private bool StartPollingThread()
        {
            if (_pollingThread == null ||  !_pollingThread.IsAlive)
            {
                _pollingThread = new Thread(PollingLoop);
                // A background thread does not keep the process alive on exit.
                _pollingThread.IsBackground = true;
                _pollingThread.Start();
                return true;
            }

            return false;
        }

        private void PollingLoop()
        {
            while (_isPollingEnabled)
            {
                try
                {
                    var totalSecs = (DateTime.Now - _latestTime).TotalSeconds;
                    if (_isPollingEnabled && (totalSecs >= Interval || _latestTime == DateTime.MinValue) && !_isPlayingInProgress)
                    {
                        Play(true);
                        // Each thread plays at most once and ends, and PlayingResponse starts the
                        // next wait.
                        break;
                    }

                    // For example, Interval 60 with 45 seconds elapsed waits 15000 ms. A negative
                    // remainder becomes 0, and the millisecond count is capped at Int32.MaxValue
                    // because Monitor.Wait takes an int.
                    double remainingSeconds = _latestTime == DateTime.MinValue ? Interval : Interval - totalSecs;
                    remainingSeconds = remainingSeconds < 0 ? 0 : remainingSeconds;
                    var wholeTimeout = (int)(remainingSeconds * 1000 > Int32.MaxValue ? Int32.MaxValue : remainingSeconds * 1000);
                    
                    lock (_pollingSync)
                    {
                        Monitor.Wait(_pollingSync, wholeTimeout);
                    }
                }

                catch (Exception e)
                {
                    // The error is logged, and the loop goes round again while polling stays
                    // enabled.
                    LogHelper.Instance.Debug("Polling loop failed", e);
                }
            }
        }

        /// <summary>
        /// Disposes and clears history and timing and aborts any running loop so the next enable starts from a
        /// fresh first playback.
        /// </summary>
        public void Reset()
        {
            _states.ForEach(state => state.Dispose());
            _states.Clear();
            _isPlayingInProgress = false;
            _latestTime = DateTime.MinValue;
            AbortPollingThread();
            PlaybackCount = 0;
            // Nulling the thread makes the next StartPollingThread create a fresh one.
            _pollingThread = null;
        }

        private void AbortPollingThread()
        {
            try
            {
                if (_pollingThread != null && _pollingThread.IsAlive)
                {
                    _pollingThread.Abort();
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.Debug("Aborted polling thread", e);
            }
            
        }
    }
}
