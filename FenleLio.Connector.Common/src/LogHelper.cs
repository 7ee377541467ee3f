/*
 * Holds one process-wide NLog logger named for the relay, created lazily from the factory that
 * Init stores. Extension methods log exceptions or messages through it. Init must run before the
 * first GetLogger call, or the null factory throws.
 */
using System;
using NLog;

namespace FenleLio.Connector.Common
{
    public static class LogHelper
    {
        private static LogFactory _logFactory;
        private static Logger _relayLogger;

        public static void Init(LogFactory logFactory)
        {
            _logFactory = logFactory;
        }
        
        public static Logger GetLogger()
        {
            // Cached after the first call, so a later Init with another factory does not change
            // the logger.
            return _relayLogger ?? (_relayLogger = _logFactory.GetLogger("FenleLio.Connector.Relay"));
        }

        public static void LogError(this Exception exception)
        {
            GetLogger().Error(exception);
        }
        
        public static void LogError(this Exception exception, string message)
        {
            GetLogger().Error(exception, message);
        }

        public static void LogError(this string errorMessage)
        {
            GetLogger().Error(errorMessage);
        }
    }
}
