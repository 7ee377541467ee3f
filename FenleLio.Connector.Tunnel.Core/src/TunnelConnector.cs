/*
 * CreateTunnel first fetches and decrypts the connection's credentials from the website host, then
 * gets a free local port from the selector. It starts the relay of the credentials' type on that
 * port. Each branch supplies its own readiness check as a Func<bool>. WaitUntil polls that check
 * every 50 ms for at most ten seconds. The constructor is private, so instances come from
 * CreateInstance, which wires the concrete collaborators.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using FenleLio.Connector.AzureRelay.Tunnel.Tunnel;
using FenleLio.Connector.Common;
using FenleLio.Connector.Common.Const;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Exceptions;
using FenleLio.Connector.Common.Interfaces;
using FenleLio.Connector.Common.Services;
using FenleLio.Connector.Core.Application.ServerSideLogging;
using FenleLio.Connector.Relay.Implementation.Windows.Implementations;
using FenleLio.Connector.TgRelay.Tunnel;
using FenleLio.Connector.TgRelay.Tunnel.Dto;
using FenleLio.Connector.Tunnel.Core.Dto;
using NLog;

namespace FenleLio.Connector.Tunnel.Core
{
    /// <summary>
    /// Opens a local port that tunnels to the connection's machine, through the service's TLS relay
    /// or an Azure Relay hybrid connection, as the connection's credentials say.
    /// </summary>
    public class TunnelConnector : ITunnelConnector
    {
        private static readonly TimeSpan ListenTimeout = TimeSpan.FromSeconds(10);
        private readonly TunnelConnectorSettings _settings;
        private readonly IRdpPortSelector _portSelector;
        private readonly ICredentialsReceiver _credentialsReceiver;
        private readonly IHybridConnectionTunnelInstantiator _hybridConnectionTunnelInstantiator;

        private TunnelConnector(TunnelConnectorSettings settings, IRdpPortSelector portSelector, ICredentialsReceiver credentialsReceiver,
            IHybridConnectionTunnelInstantiator hybridConnectionTunnelInstantiator)
        {
            _settings = settings;
            _portSelector = portSelector;
            _credentialsReceiver = credentialsReceiver;
            _hybridConnectionTunnelInstantiator = hybridConnectionTunnelInstantiator;
        }

        /// <summary>
        /// Initializes the process-wide LogHelper and ServerSideLogginService as a side effect. One
        /// HttpClient serves both credential receiving and server-side logging.
        /// </summary>
        public static TunnelConnector CreateInstance(TunnelConnectorSettings settings, LogFactory logFactory, IRdpPortSelector portSelector)
        {
            LogHelper.Init(logFactory);
            var httpClient = new HttpClient();
            ServerSideLogginService.Init(httpClient);

            return new TunnelConnector(settings, portSelector,
                new CredentialsReceiver(httpClient, new TgCredentialsDecryptionService()),
                new HybridConnectionTunnelInstantiator(new AzureRelayTunnelFactory()));
        }

        public async Task<TunnelCreationResult> CreateTunnel(ConnectionRequest request)
        {
            // Kept outside the try, so a failure here propagates unwrapped: there are no
            // credentials yet whose ids could fill a RelayException.
            var credentials = await _credentialsReceiver
                .ReceiveCredentialsAsync($"https://{request.TgWebSiteDomain}", request.ConnectionId, request.DecryptionKey)
                .ConfigureAwait(false);

            try
            {
                var port = _portSelector.GetAvailablePort(_settings.PortsSelectionRangeStart);
                IRelayTunnel tunnel;
                Func<bool> listening;
                if (credentials.GetConnectionType() == RelayType.FenleLioRelay)
                {
                    var tgRelayTunnel = new TgRelayTunnel();
                    var tunnelSettings = TunnelSettings
                        .Build(new IPEndPoint(IPAddress.Parse(AppConstants.LocalHostIpAddress), port), ResolveEndpoint(credentials.FenleLioRelayPublicAddress))
                        .WithRelaySettings(credentials.HybridConnectionId, credentials.UserId)
                        .WithSslSettings(_settings.CertAuthority, _settings.SslCertSha1Fingerprint);
                    // Start runs on a dedicated long-running thread. Its task is kept only so that
                    // the readiness check can surface a start failure.
                    var tunnelTask = Task.Factory.StartNew(() => tgRelayTunnel.Start(tunnelSettings), TaskCreationOptions.LongRunning);
                    tunnel = tgRelayTunnel;
                    // Ready once the port can no longer be bound. If Start has already faulted,
                    // its inner exception is thrown out of WaitUntil and wrapped below.
                    listening = () => tunnelTask.IsFaulted ? throw tunnelTask.Exception.InnerException : PortIsTaken(port);
                }
                else
                {
                    var azureRelayTunnel = _hybridConnectionTunnelInstantiator.CreateTunnel(port, credentials.HybridConnectionId.ToString(),
                        credentials.RelayNameSpace, credentials.RelayKeyName, credentials.RelayKey);
                    tunnel = azureRelayTunnel;
                    // Ready as soon as the tunnel leaves Unset, whichever state it moves to.
                    listening = () => azureRelayTunnel.TunnelState != RelayTunnelState.Unset;
                }

                await WaitUntil(listening, port).ConfigureAwait(false);
                return new TunnelCreationResult { LocalPort = port, ConnectionCredentials = credentials, RelayTunnel = tunnel };
            }
            catch (Exception e)
            {
                // Every failure after the credentials arrived becomes a RelayException carrying
                // the ids for the caller's report, including the ten-second timeout.
                throw new RelayException("Unable to open the relay tunnel", e)
                {
                    MachineId = credentials.MachineId,
                    UserId = credentials.UserId,
                    HybridConnectionId = credentials.HybridConnectionId,
                    WebsiteHost = request.TgWebSiteDomain
                };
            }
        }

        /// <summary>
        /// Splits at the last colon, so only the port follows it: "host:443" gives host "host" and
        /// port 443. A host that is not an IP literal is resolved by DNS, and its first IPv4
        /// address is used. If there is no such address, First throws InvalidOperationException.
        /// </summary>
        private static IPEndPoint ResolveEndpoint(string address)
        {
            var separator = address.LastIndexOf(':');
            var host = address.Substring(0, separator);
            var ipAddress = IPAddress.TryParse(host, out var parsed)
                ? parsed
                : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            return new IPEndPoint(ipAddress, int.Parse(address.Substring(separator + 1)));
        }

        /// <summary>
        /// Checks before sleeping, so a tunnel that already listens returns at once. The deadline
        /// is tested only after a failed check, so the last check comes between 10 s and about
        /// 10.05 s.
        /// </summary>
        private static async Task WaitUntil(Func<bool> listening, int port)
        {
            var deadline = DateTime.UtcNow + ListenTimeout;
            while (!listening())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException($"Nothing listens on local port {port}");
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A port that can't be bound is taken by the tunnel's listener. Connecting to it instead
        /// would start a relay session.
        /// </summary>
        private static bool PortIsTaken(int port)
        {
            try
            {
                // The probe binds a throwaway socket to the loopback port. Only
                // AddressAlreadyInUse counts as taken; any other socket error propagates out of
                // the check.
                using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    probe.Bind(new IPEndPoint(IPAddress.Parse(AppConstants.LocalHostIpAddress), port));
                return false;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                return true;
            }
        }
    }
}
