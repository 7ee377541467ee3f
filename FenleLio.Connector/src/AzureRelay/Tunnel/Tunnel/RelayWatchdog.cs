/*
 * Process-wide liveness check shared by every tunnel. Reset records traffic, and
 * ConnectionTerminated sets a flag that nothing here clears. ConnectionIsAlive turns false once
 * that flag is set, or after more than 10 s without a Reset.
 */
using System;

namespace FenleLio.Connector.AzureRelay.Tunnel.Tunnel
{
    public static class RelayWatchdog
    {
        public static void Reset()
        {
            _lastActivityTime = DateTime.Now;
        }

        public static void ConnectionTerminated()
        {
            _terminationRequestReceived = true;
        }

        public static bool ConnectionIsAlive()
        {
            if (_terminationRequestReceived)
                return false;

            // Example: a last Reset 10.5 s ago gives false, while exactly 10 s still counts as
            // alive.
            if ((DateTime.Now - _lastActivityTime).TotalSeconds > 10d)
                return false;

            return true;
        }

        private static DateTime _lastActivityTime = DateTime.Now;
        private static bool _terminationRequestReceived;
    }
}
