/*
 * A GCD timer source on the main queue that calls the callback once a minute, starting now. Start
 * resumes it. Stop either suspends it for a pause or cancels it for good, and does nothing unless
 * Start ran since the last Stop. _isActive, changed under the lock, keeps each suspend paired with
 * an earlier resume.
 */
using System;
using CoreFoundation;
using static CoreFoundation.DispatchSource;
using NLog;
using EVDEFEN.Connector.Application;

namespace PresentationMac
{
    public class DispatchTimer : Timer
    {
        private static readonly Logger _logger = LogHelper.GetLogger();
        private bool _isActive = false;
        private object _lock = new object();

        public DispatchTimer(Action callback)
            : base(true, DispatchQueue.MainQueue)
        {
            // Interval and leeway are both 60 × 10^9 ns, one minute each, so the system may
            // deliver a tick up to a minute late.
            SetTimer(DispatchTime.Now, 1L * 60 * 1000000000, 1L * 60 * 1000000000);
            SetEventHandler(callback);
            _logger.Info("Initialized");
        }

        public void Start()
        {
            lock (_lock)
            {
                Resume();
                _isActive = true;
            }
        }

        public void Stop(bool isPause)
        {
            lock (_lock)
            {
                if (_isActive)
                {
                    if (isPause)
                    {
                        Suspend();
                    }
                    else
                    {
                        Cancel();
                    }

                    _isActive = false;
                }
            }
        }

        private new void Activate()
        {
            base.Activate();
        }

        private new void Resume()
        {
            base.Resume();
        }

        private new void Cancel()
        {
            base.Cancel();
        }

        private new void Suspend()
        {
            base.Suspend();
        }
    }
}
