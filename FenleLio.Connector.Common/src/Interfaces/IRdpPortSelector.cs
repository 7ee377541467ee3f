/*
 * Contract for picking a free local TCP port at or above a start value.
 */
namespace FenleLio.Connector.Common.Interfaces
{
    public interface IRdpPortSelector
    {
        int GetAvailablePort(int? startFrom = 1000);
    }
}
