/*
 * Creates and starts a relay tunnel for a local port, connection id, relay namespace and signing
 * key.
 */
namespace FenleLio.Connector.AzureRelay.Tunnel.Tunnel
{
    public interface IHybridConnectionTunnelInstantiator
    {
        IAzureRelayTunnel CreateTunnel(int port, string connectionId, string relayNameSpace, string relayManagementKeyName, string relayManagementKey);
    }
}
