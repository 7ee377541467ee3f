/*
 * Contract for setting up a whole RDP connection asynchronously from the given connection
 * parameters.
 */
using System.Threading.Tasks;

namespace EVDEFEN.Connector.Application.Rdp
{
    public interface IRdpConnectorAdapter
    {
        Task EstablishConnectionAsync(RdpConnectionParameters parameters);
    }
}
