using System.Collections.Generic;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Interfaces;

namespace EVDEFEN.Connector.Application.Relay.Tunnel
{
    /// <summary>
    /// Keeps the tunnels of open sessions referenced; closed ones are let go.
    /// </summary>
    public static class RelayTunnelHolder
    {
        private static readonly List<IRelayTunnel> Tunnels = new List<IRelayTunnel>();

        public static void AddTunnel(IRelayTunnel tunnel)
        {
            lock (Tunnels)
            {
                Tunnels.RemoveAll(t => t.TunnelState == RelayTunnelState.Closed);
                Tunnels.Add(tunnel);
            }
        }
    }
}
