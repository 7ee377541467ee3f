/*
 * End-to-end connection tests against the web service started by StandIns. They cover the path
 * from a connector URI through credential download and the relay tunnel to the RDP client launch.
 * They also cover .rdp file contents, refusal of a wrong key or unknown connection, keeping each
 * tunnel's settings separate, and local port selection. Tunnels run on long-running tasks and are
 * reached through loopback ports that these tests poll until they accept.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EVDEFEN.Connector.Application.Context;
using EVDEFEN.Connector.Application.Rdp;
using EVDEFEN.Connector.ApplicationMac.Config;
using EVDEFEN.Connector.ApplicationMac.Implementations;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Exceptions;
using FenleLio.Connector.TgRelay.Tunnel;
using FenleLio.Connector.TgRelay.Tunnel.Dto;
using FenleLio.Connector.Tunnel.Core;
using FenleLio.Connector.Tunnel.Core.Dto;
using Unity;
using Xunit;

namespace Connector.Tests
{
    [Collection("stand-ins")]
    public class ConnectTests
    {
        /// <summary>
        /// User id sent with every connection this class asks the service to create.
        /// </summary>
        private const string UserId = "5d1b3c2e-8f0a-4b7e-9c61-2a4f6e8d0b13";
        private readonly StandIns _standIns;

        public ConnectTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public async Task ConnectingThroughTheTlsRelayOpensTheRdpClientOnTheTunnel()
        {
            var machineId = Guid.NewGuid();
            // The service creates the connection and returns the connector URI that the app would
            // be opened with.
            var connectorUri = await _standIns.MakeConnection(new { machineId, userId = UserId, login = "desk\\user", password = "secret" });

            await _standIns.Container.Resolve<IRdpConnectorAdapter>().EstablishConnectionAsync(RdpConnectionParameters.FromUri(connectorUri));

            // The RDP client has run by the time the connection task ends.
            var (rdpFile, reply) = _standIns.WaitForRdpClient(0);
            Assert.Equal("rdp-client-hello", reply);
            // The client is pointed at a tunnel port on loopback, not at the remote machine.
            Assert.Matches(@"full address:s:127\.0\.0\.1:\d+\r\n", rdpFile);
            Assert.Contains("username:s:desk\\user\r\n", rdpFile);
            Assert.Contains("screen mode id:i:2\r\n", rdpFile);
            // Polled because the activity and pulse records for this machine may reach the service
            // after the connection task has returned.
            StandIns.WaitFor(() =>
            {
                var records = _standIns.Records();
                // Only records for this test's machineId count, since every test shares one record
                // list.
                return records.Any(r => (string)r["kind"] == "activity" && (Guid)r["body"]["machineId"] == machineId && (string)r["body"]["connectorEvent"] == "1")
                    && records.Any(r => (string)r["kind"] == "pulse" && (Guid)r["body"]["machineId"] == machineId);
            });
        }

        [Fact]
        public void ConnectorUriGivesTheConnectionParameters()
        {
            var parameters = RdpConnectionParameters.FromUri(new Uri("fenlelio://connect?connectionId=c1&decryptionKey=a%2Bb%3D&webSiteHost=localhost:5001&appName=Paint%20Pro"));
            Assert.Equal("c1", parameters.ConnectionId);
            // Query values are URL-decoded: "%2B" gives "+" and "%3D" gives "=", just as "%20"
            // gives the space in the app name.
            Assert.Equal("a+b=", parameters.DecryptionKey);
            Assert.Equal("localhost:5001", parameters.WebSiteHost);
            Assert.Equal("Paint Pro", parameters.PublishedAppName);
            // Without appName the published app name stays null.
            Assert.Null(RdpConnectionParameters.FromUri(new Uri("fenlelio://connect?connectionId=c1")).PublishedAppName);
        }

        [Fact]
        public void RdpFileHasRemoteAppLinesOnlyWhileAPublishedAppIsSet()
        {
            var builder = _standIns.Container.Resolve<IRdpFileBuilder>();
            // Init sets the published app for the next build, and Stash removes it. The first file
            // is therefore built as a RemoteApp and the second as a full desktop.
            RdpSessionConfigurationContext.Init("Paint");
            var appFile = builder.Build(43000, "user", "secret", Guid.NewGuid(), "audiomode:i:0\r\n");
            RdpSessionConfigurationContext.Stash();
            var desktopFile = builder.Build(43000, "user", "secret", Guid.NewGuid(), "");

            Assert.StartsWith("full address:s:127.0.0.1:43000\r\n", appFile);
            // The extra settings text passed to Build comes directly before the three RemoteApp
            // lines, and the program name is the app name after "||".
            Assert.Contains("audiomode:i:0\r\nremoteapplicationmode:i:1\r\nremoteapplicationname:s:Paint\r\nremoteapplicationprogram:s:||Paint\r\n", appFile);
            Assert.DoesNotContain("remoteapplication", desktopFile);
        }

        [Fact]
        public async Task AWrongDecryptionKeyOpensNoTunnel()
        {
            var parameters = RdpConnectionParameters.FromUri(await _standIns.MakeConnection(new { machineId = Guid.NewGuid(), userId = UserId, login = "user", password = "secret" }));
            await Assert.ThrowsAsync<CredentialsReceiveException>(() => _standIns.Container.Resolve<ITunnelConnector>().CreateTunnel(
                new ConnectionRequest { ConnectionId = parameters.ConnectionId, DecryptionKey = "wrong key", TgWebSiteDomain = parameters.WebSiteHost }));
        }

        /// <summary>
        /// Start blocks until the tunnel is terminated, so it runs on a long-running task.
        /// Listening port and relay are both on loopback, and the relay is the StandIns relay port.
        /// The relay settings and the SSL settings are each passed per tunnel.
        /// </summary>
        private Task StartTunnel(TgRelayTunnel tunnel, int port, Guid hybridConnectionId, Guid userId, string fingerprint) =>
            Task.Factory.StartNew(() => tunnel.Start(TunnelSettings
                .Build(new IPEndPoint(IPAddress.Loopback, port), new IPEndPoint(IPAddress.Loopback, _standIns.RelayPort))
                .WithRelaySettings(hybridConnectionId, userId)
                .WithSslSettings(AppConfig.SslCertAuthority, fingerprint)), TaskCreationOptions.LongRunning);

        /// <summary>
        /// Start runs on another thread, so the connect is retried until the tunnel's listener
        /// accepts or 30 seconds pass.
        /// </summary>
        private static TcpClient Connect(int port)
        {
            var client = new TcpClient();
            StandIns.WaitFor(() => { client.Connect(IPAddress.Loopback, port); return true; });
            return client;
        }

        [Fact]
        public async Task TheRelayRefusesAnUnknownConnectionAndTheTunnelEndsClosed()
        {
            var hybridConnectionId = Guid.NewGuid();
            var port = new MonoCompatibleLocalPortSelector().GetAvailablePort(44000);
            var tunnel = new TgRelayTunnel();
            // A new random hybrid connection id has no matching connection on the service, so the
            // relay has to refuse it.
            var start = StartTunnel(tunnel, port, hybridConnectionId, Guid.NewGuid(), AppConfig.SslCertSha1Fingerprint);

            using var client = Connect(port);
            var stream = client.GetStream();
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            stream.ReadTimeout = 10000;
            // The relay closes the refused connection, and the tunnel closes the local one.
            Assert.Equal(0, stream.Read(new byte[3], 0, 3));
            // The relay logged a refusal line carrying this tunnel's hybrid connection id.
            Assert.Contains(_standIns.Records(), r => (string)r["kind"] == "relay" && ((string)r["body"]["line"]).Contains(hybridConnectionId.ToString()) && !(bool)r["body"]["accepted"]);

            // A refused connection does not end the tunnel: it stays Active until Terminate, and
            // then Start returns within ten seconds.
            Assert.Equal(RelayTunnelState.Active, tunnel.TunnelState);
            tunnel.Terminate();
            Assert.Equal(RelayTunnelState.Closed, tunnel.TunnelState);
            Assert.True(start.Wait(10000));
        }

        [Fact]
        public async Task TwoTunnelsKeepTheirOwnRelaySettings()
        {
            var connection = await _standIns.MakeConnectionWithIds(new { machineId = Guid.NewGuid(), userId = UserId, login = "user", password = "secret" });
            // The id comes from the service's answer, so this connection is one the relay accepts.
            var hybridConnectionId = Guid.Parse((string)connection["hybridConnectionId"]);
            var selector = new MonoCompatibleLocalPortSelector();
            var first = new TgRelayTunnel();
            var firstPort = selector.GetAvailablePort(44100);
            _ = StartTunnel(first, firstPort, hybridConnectionId, Guid.Parse(UserId), AppConfig.SslCertSha1Fingerprint);
            // The connect and close only wait until the first tunnel is listening before the
            // second one starts.
            Connect(firstPort).Dispose();
            var second = new TgRelayTunnel();
            // Starting from the first tunnel's port, which is in use, makes the selector pick
            // another one.
            var secondPort = selector.GetAvailablePort(firstPort);
            _ = StartTunnel(second, secondPort, hybridConnectionId, Guid.Parse(UserId), "0000000000000000000000000000000000000000");
            Connect(secondPort).Dispose();

            // The first tunnel must still pass bytes with its own settings after the second has
            // started with other settings. The same three bytes are expected back.
            Assert.Equal(new byte[] { 1, 2, 3 }, StandIns.SendAndReceive(firstPort, new byte[] { 1, 2, 3 }));
            first.Terminate();
            second.Terminate();
        }

        [Fact]
        public void MonoCompatiblePortSelectorPassesAPortInUse()
        {
            // Port 0 lets the system choose a free port, which the listener then holds for the
            // check.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.NotEqual(port, new MonoCompatibleLocalPortSelector().GetAvailablePort(port));
            listener.Stop();
        }
    }
}
