using System;

namespace FenleLio.Connector.AzureRelay.Tunnel
{
    public static class HybridConnectionConstants
    {
        /// <summary>
        /// How often the relay WebSocket sends keep-alive frames while no data flows.
        /// </summary>
        public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);
    }
}
