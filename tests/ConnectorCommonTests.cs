/*
 * Tests connector parts that need no service. These cover choosing the relay type from
 * credentials, skipping a busy local port, and wrapping decryption and download failures in the
 * connector's own exception types.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FenleLio.Connector.Common.Dto;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Exceptions;
using FenleLio.Connector.Common.LocalTcpPort;
using FenleLio.Connector.Common.Services;
using Xunit;

namespace Connector.Tests
{
    public class ConnectorCommonTests
    {
        /// <summary>
        /// Answers every request with status 200 and an error body, so a failure must come from the
        /// body and not from the HTTP status.
        /// </summary>
        private class FixedResponseHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"error\":\"no such connection\"}") });
            }
        }

        [Fact]
        public void ConnectionTypeIsTheTlsRelayOnlyWithAPublicAddress()
        {
            // Any non-blank public address selects the FenleLio relay.
            Assert.Equal(RelayType.FenleLioRelay, new ConnectionCredentials { FenleLioRelayPublicAddress = "relay.example:443" }.GetConnectionType());
            // An address of only whitespace counts as absent and selects Azure Relay.
            Assert.Equal(RelayType.AzureRelay, new ConnectionCredentials { FenleLioRelayPublicAddress = " " }.GetConnectionType());
        }

        [Fact]
        public void LocalRdpPortSelectorSkipsAListeningPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The finally block stops the listener even when the assertion fails, so the port is
            // freed.
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.NotEqual(port, new LocalRdpPortSelector().GetAvailablePort(port));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DecryptionOfUnreadableCredentialsRaisesRelayException()
        {
            // Text that is not Base64 fails while decrypting, and that failure is raised as
            // RelayException.
            Assert.Throws<RelayException>(() => new TgCredentialsDecryptionService().Decrypt("not base64 !", "key"));
        }

        [Fact]
        public async Task CredentialsReceiverWrapsFailures()
        {
            var receiver = new CredentialsReceiver(new HttpClient(new FixedResponseHandler()), new TgCredentialsDecryptionService());
            var error = await Assert.ThrowsAsync<CredentialsReceiveException>(
                () => receiver.ReceiveCredentialsAsync("https://localhost", "connection", "key"));
            // The original failure is kept as the inner exception.
            Assert.NotNull(error.InnerException);
        }
    }
}
