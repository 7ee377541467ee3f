/*
 * Specializes the shared relay socket state for streams, pairing one read source with one write
 * destination.
 */
using System.IO;

namespace FenleLio.Connector.TgRelay.Tunnel
{
    internal class RdpSocketState : FenleLio.Connector.Common.Relay.SocketState<Stream>
    {
        public RdpSocketState(Stream source, Stream destination) : base(source, destination)
        {
        }
    }
}
