/*
 * Async state for local-to-relay copying, carrying a source stream, a websocket-sharp WebSocket
 * destination and the buffer each read fills.
 */
using System.IO;
using System.Net.Sockets;
using FenleLio.Connector.Common.Relay;
using WebSocketSharp;

namespace FenleLio.Connector.AzureRelay.Tunnel.Implementation.Windows7Compatible
{
    internal class RdpSocketState : SocketState<WebSocket>
    {
        public RdpSocketState(Stream source, WebSocket destination) : base(source, destination)
        {
        }
    }
}
