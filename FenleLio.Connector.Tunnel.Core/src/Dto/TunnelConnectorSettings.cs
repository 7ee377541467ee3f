namespace FenleLio.Connector.Tunnel.Core.Dto
{
    public class TunnelConnectorSettings
    {
        /// <summary>
        /// The first local port tried for a tunnel.
        /// </summary>
        public int PortsSelectionRangeStart { get; set; }
        public string CertAuthority { get; set; }
        public string SslCertSha1Fingerprint { get; set; }
    }
}
