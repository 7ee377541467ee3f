/*
 * Contract for anything that can be shut down on request.
 */
namespace FenleLio.Connector.Common.Interfaces
{
    public interface IRelayTerminatable
    {
        void Terminate();
    }
}
