/*
 * Holds the endpoints, relay identity and TLS check values that one tunnel run reads. Build fixes
 * both endpoints at construction. The With methods set the remaining values on the same instance
 * and return it, so calls can be chained.
 */
using System;
using System.Net;

namespace FenleLio.Connector.TgRelay.Tunnel.Dto
{
    public class TunnelSettings
    {
        private TunnelSettings(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint)
        {
            LocalEndpoint = localEndpoint;
            RemoteEndpoint = remoteEndpoint;
        }

        public IPEndPoint LocalEndpoint { get; }
        public IPEndPoint RemoteEndpoint { get; }

        public Guid HybridConnectionId { get; private set; }
        public Guid UserId { get; private set; }

        public string CertAuthority { get; set; }
        public string SslCertSha1Fingerprint { get; private set; }

        public static TunnelSettings Build(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint)
        {
            return new TunnelSettings(localEndpoint, remoteEndpoint);
        }

        /// <summary>
        /// Mutates this instance rather than copying it, so every holder of these settings sees the
        /// new ids.
        /// </summary>
        public TunnelSettings WithRelaySettings(Guid hybridConnectionId, Guid userId)
        {
            HybridConnectionId = hybridConnectionId;
            UserId = userId;

            return this;
        }

        public TunnelSettings WithSslSettings(string certAuthority, string sslCertSha1Fingerprint)
        {
            CertAuthority = certAuthority;
            SslCertSha1Fingerprint = sslCertSha1Fingerprint;

            return this;
        }
    }
}
