/*
 * Tunnel contract adding a readable state to termination.
 */
using FenleLio.Connector.Common.Enums;

namespace FenleLio.Connector.Common.Interfaces
{
    public interface IRelayTunnel : IRelayTerminatable
    {
        RelayTunnelState TunnelState { get; }
    }
}
