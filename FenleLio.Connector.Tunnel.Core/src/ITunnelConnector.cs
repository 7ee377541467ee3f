/*
 * Contract for turning a connection request into an open local tunnel and its credentials.
 */
using System.Threading.Tasks;
using FenleLio.Connector.Tunnel.Core.Dto;

namespace FenleLio.Connector.Tunnel.Core
{
    public interface ITunnelConnector
    {
        Task<TunnelCreationResult> CreateTunnel(ConnectionRequest request);
    }
}
