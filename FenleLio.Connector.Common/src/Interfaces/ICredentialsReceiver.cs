/*
 * Contract for fetching connection credentials from a host by connection id and key.
 */
using System.Threading.Tasks;
using FenleLio.Connector.Common.Dto;

namespace FenleLio.Connector.Common.Interfaces
{
    public interface ICredentialsReceiver
    {
        Task<ConnectionCredentials> ReceiveCredentialsAsync(string host, string connectionId, string decryptionKey);
    }
}
