/*
 * Picks a tunnel implementation by probing whether ClientWebSocket can be constructed. Its
 * constructor throws on platforms such as Windows 7, so any exception selects the websocket-sharp
 * tunnel, and success selects the default one.
 */
using FenleLio.Connector.AzureRelay.Tunnel.Tunnel;
using FenleLio.Connector.Relay.Implementation.Implementations.Relay.Windows7Compatible;

namespace FenleLio.Connector.Relay.Implementation.Windows.Implementations
{
    public class AzureRelayTunnelFactory : IAzureRelayTunnelFactory
    {
        public IAzureRelayTunnel CreateTunnel()
        {
            if (!ClientWebSocketIsSupportedByPlatform())
                return new RelayTunnel();

            return new FenleLio.Connector.AzureRelay.Tunnel.Implementation.Default.RelayTunnel();
        }

        private static bool ClientWebSocketIsSupportedByPlatform()
        {
            try
            {
                new System.Net.WebSockets.ClientWebSocket();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
