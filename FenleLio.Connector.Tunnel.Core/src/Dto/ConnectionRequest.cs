/*
 * Data needed to fetch a connection's credentials: id, decryption key and website domain.
 */
namespace FenleLio.Connector.Tunnel.Core.Dto
{
    public class ConnectionRequest
    {
        public string ConnectionId { get; set; }
        public string DecryptionKey { get; set; }
        public string TgWebSiteDomain { get; set; }
    }
}
