/*
 * Drives the Azure relay connection path against the StandIns fixture. MakeConnection and
 * MakeConnectionWithIds register a connection on the fixture and return its connector URI and
 * hybrid connection id. The tests then open tunnels through the RDP adapter, the tunnel connector
 * or a Windows7-compatible tunnel built by hand. Outcomes are checked through the RDP client the
 * fixture sees, the bytes echoed back and the hybridConnection records the fixture logs. The last
 * test pokes RelayWatchdog's static fields directly, because that state is global to the process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using EVDEFEN.Connector.Application.Rdp;
using FenleLio.Connector.AzureRelay.Tunnel.Tunnel;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Tunnel.Core;
using FenleLio.Connector.Tunnel.Core.Dto;
using Unity;
using Xunit;
using Windows7CompatibleRelayTunnel = FenleLio.Connector.Relay.Implementation.Implementations.Relay.Windows7Compatible.RelayTunnel;

namespace Connector.Tests
{
    [Collection("stand-ins")]
    public class AzureRelayConnectTests
    {
        private const string UserId = "5d1b3c2e-8f0a-4b7e-9c61-2a4f6e8d0b13";
        private const string RelayKey = "c3RhbmQtaW4gcmVsYXkga2V5";
        private readonly StandIns _standIns;

        public AzureRelayConnectTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// Lets HybridConnectionTunnelInstantiator build the Windows7-compatible RelayTunnel
        /// instead of whatever implementation the container would supply.
        /// </summary>
        private class Windows7CompatibleFactory : IAzureRelayTunnelFactory
        {
            public IAzureRelayTunnel CreateTunnel() => new Windows7CompatibleRelayTunnel();
        }

        [Fact]
        public async Task ConnectingThroughAHybridConnectionOpensTheRdpClientOnTheTunnel()
        {
            // Setting relay to azure makes the fixture hand back a hybrid connection, and its id
            // is used below to find the matching record.
            var connection = await _standIns.MakeConnectionWithIds(new { machineId = Guid.NewGuid(), userId = UserId, login = "user", password = "secret", relay = "azure" });

            await _standIns.Container.Resolve<IRdpConnectorAdapter>().EstablishConnectionAsync(RdpConnectionParameters.FromUri(new Uri((string)connection["connectorUri"])));

            var (rdpFile, reply) = _standIns.WaitForRdpClient();
            Assert.Equal("rdp-client-hello", reply);
            Assert.Contains("username:s:user\r\n", rdpFile);
            // The fixture logs each hybrid connection attempt. The record whose path equals this
            // connection's id must show that the relay accepted it.
            Assert.Contains(_standIns.Records(), r => (string)r["kind"] == "hybridConnection" && (string)r["body"]["path"] == (string)connection["hybridConnectionId"] && (bool)r["body"]["accepted"]);
        }

        [Fact]
        public async Task Windows7CompatibleTunnelCarriesBytesThroughTheHybridConnection()
        {
            var connection = await _standIns.MakeConnectionWithIds(new { machineId = Guid.NewGuid(), userId = UserId, login = "user", password = "secret", relay = "azure" });
            // MonoCompatibleLocalPortSelector is given 45000 and returns a free local port for the
            // tunnel to listen on.
            var port = new EVDEFEN.Connector.ApplicationMac.Implementations.MonoCompatibleLocalPortSelector().GetAvailablePort(45000);

            var tunnel = new HybridConnectionTunnelInstantiator(new Windows7CompatibleFactory())
                .CreateTunnel(port, (string)connection["hybridConnectionId"], $"localhost:{_standIns.HybridConnectionPort}", "RootManageSharedAccessKey", RelayKey);
            // Bytes are only sent once the tunnel reports Active; sending earlier could reach a
            // listener that is not yet relaying.
            StandIns.WaitFor(() => tunnel.TunnelState == RelayTunnelState.Active);

            // Casting to byte wraps every 256 values, so 20000 bytes give a repeating 0–255
            // pattern that also checks ordering across the whole transfer.
            var bytes = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            Assert.Equal(bytes, StandIns.SendAndReceive(port, bytes));
            tunnel.Terminate();
            // Terminate leaves the tunnel Closed by the time it returns.
            Assert.Equal(RelayTunnelState.Closed, tunnel.TunnelState);
        }

        [Fact]
        public async Task AWrongRelayKeyIsRefusedAndTheTunnelEndsClosed()
        {
            // The relay key is overridden for this connection only, so the relay should refuse it.
            var connectorUri = await _standIns.MakeConnection(new { machineId = Guid.NewGuid(), userId = UserId, login = "user", password = "secret", relay = "azure", relayKey = "d3Jvbmc=" });
            var parameters = RdpConnectionParameters.FromUri(connectorUri);
            var result = await _standIns.Container.Resolve<ITunnelConnector>().CreateTunnel(
                new ConnectionRequest { ConnectionId = parameters.ConnectionId, DecryptionKey = parameters.DecryptionKey, TgWebSiteDomain = parameters.WebSiteHost });
            // The tunnel still reports Active at first. The wrong key is only found once a client
            // connects and the relay is contacted.
            Assert.Equal(RelayTunnelState.Active, result.RelayTunnel.TunnelState);

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, result.LocalPort);
            // Connecting is what triggers the relay handshake; the test then waits, with 120
            // passed to WaitFor, for the tunnel to end Closed.
            StandIns.WaitFor(() => result.RelayTunnel.TunnelState == RelayTunnelState.Closed, 120);
            Assert.Contains(_standIns.Records(), r => (string)r["kind"] == "hybridConnection" && (string)r["body"]["path"] == result.ConnectionCredentials.HybridConnectionId.ToString() && !(bool)r["body"]["accepted"]);
        }

        [Fact]
        public void RelayWatchdogCountsQuietAndTerminatedLinksAsDead()
        {
            var watchdog = typeof(RelayWatchdog);
            // The termination flag is static and shared by every test in the process. It is
            // cleared first because, as the last assertion shows, Reset does not clear it.
            watchdog.GetField("_terminationRequestReceived", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

            RelayWatchdog.Reset();
            Assert.True(RelayWatchdog.ConnectionIsAlive());

            // Backdating the last activity by 11 seconds is already enough for the link to count
            // as dead.
            watchdog.GetField("_lastActivityTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddSeconds(-11));
            Assert.False(RelayWatchdog.ConnectionIsAlive());

            RelayWatchdog.Reset();
            RelayWatchdog.ConnectionTerminated();
            RelayWatchdog.Reset();
            // Once ConnectionTerminated has been called, the link stays dead even after Reset
            // renews the activity time.
            Assert.False(RelayWatchdog.ConnectionIsAlive());
        }
    }
}
