/*
 * Times a block of work for use in a using statement. The constructor starts a stopwatch, and
 * Dispose stops it and passes the operation name and elapsed time to the given logging callback.
 * Timing happens only while a debugger is attached.
 */
using System;
using System.Diagnostics;

namespace Application.Helpers
{
    public class PerformanceWatcher : IDisposable
    {
        private readonly Action<string> _logTime;
        private readonly string _operationName;
        private Stopwatch _watcher;
        private bool _disposed;

        public PerformanceWatcher(Action<string> logTime, string operationName)
        {
            _logTime = logTime;
            _operationName = operationName;
            if (Debugger.IsAttached)
            {
                StartTimer();
            }
        }

        private void StartTimer()
        {
            _watcher = new Stopwatch();
            _watcher.Start();
        }

        public void Dispose()
        {
            // The flag makes repeat Dispose calls log only once.
            if (!_disposed && Debugger.IsAttached)
            {
                _disposed = true;
                StopTimer();
            }
        }

        private void StopTimer()
        {
            _watcher.Stop();
            _logTime($"Operation '{_operationName}' completed in: {_watcher.Elapsed}");
        }
    }
}
