/*
 * A terminatable relay tunnel whose connect call bridges a loopback port to a relay URI.
 */
using System;
using FenleLio.Connector.Common.Interfaces;

namespace FenleLio.Connector.AzureRelay.Tunnel.Tunnel
{
    public interface IAzureRelayTunnel : IRelayTunnel, IRelayTerminatable
    {
        void ConnectRelayClientAndRdpSocket(int localPort, Uri relayUri);
    }
}
