/*
 * Async state for one copy direction between streams, carrying the source, the destination and the
 * buffer each read fills.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using FenleLio.Connector.Common.Relay;
using System.IO;

namespace FenleLio.Connector.AzureRelay.Tunnel.Implementation.Default
{
    internal class RdpSocketState : SocketState<Stream>
    {
        public RdpSocketState(Stream source, Stream destination) : base(source, destination)
        {
        }
    }
}
