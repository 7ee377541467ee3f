namespace FenleLio.Connector.AzureRelay.Tunnel.Tunnel
{
    /// <summary>
    /// Creates an instance of <see cref="IAzureRelayTunnel"/> depending on the current operating environment and its support for WebSocket
    /// </summary>
    public interface IAzureRelayTunnelFactory
    {
        /// <summary>
        /// Callers receive a native or fallback implementation behind the same interface.
        /// </summary>
        IAzureRelayTunnel CreateTunnel();
    }
}
