/*
 * Tests the Azure Relay token and the hybrid connection address. One test rebuilds the SAS
 * signature itself with HMAC-SHA256 and compares it with the token's. The other checks the exact
 * WebSocket URI built from host, port, path, token and action.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using FenleLio.Connector.AzureRelay.Tunnel;
using FenleLio.Connector.AzureRelay.Tunnel.Authorization;
using Xunit;

namespace Connector.Tests
{
    public class AzureRelayTests
    {
        [Fact]
        public void SasTokenSignsTheResourceAndExpiryWithTheKey()
        {
            const string resource = "sb://relay.example/connection";
            // The token is a "SharedAccessSignature " prefix followed by query-style pairs: sr
            // (resource), skn (key name), se (expiry in Unix seconds) and sig. ParseQueryString
            // URL-decodes each value before it is compared.
            var token = AzureRelayTokenProvider.GetSasToken(resource, "RootManageSharedAccessKey", "secret");

            Assert.StartsWith("SharedAccessSignature ", token);
            var parts = HttpUtility.ParseQueryString(token.Substring("SharedAccessSignature ".Length));
            Assert.Equal(resource, parts["sr"]);
            Assert.Equal("RootManageSharedAccessKey", parts["skn"]);
            var expiry = long.Parse(parts["se"]);
            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // The expiry must lie 3590 to 3600 seconds after now, so about one hour ahead. For
            // example, if now is T and the token was made at T, se is T+3600; a slow run may be up
            // to ten seconds lower.
            Assert.InRange(expiry - now, 3590, 3600);

            // The signed text is the URL-encoded resource, a newline, then the expiry exactly as
            // sent. The key is the UTF-8 bytes of the secret, and the result is compared in
            // Base64.
            var expected = new HMACSHA256(Encoding.UTF8.GetBytes("secret"))
                .ComputeHash(Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(resource) + "\n" + parts["se"]));
            Assert.Equal(Convert.ToBase64String(expected), parts["sig"]);
        }

        [Fact]
        public void BuildUriAddsTheHybridConnectionPathAndParameters()
        {
            // With an empty token no sb-hc-token parameter appears, and the action and id follow
            // the "$hc/" path.
            Assert.Equal("wss://relay.example:8443/$hc/connection?sb-hc-action=connect&sb-hc-id=1",
                HybridConnectionUtility.BuildUri("relay.example", 8443, "connection", "", "connect", "1").AbsoluteUri);
            // A leading slash on the path is not doubled, and the given "?sb-hc-token=..." query
            // comes before the action and id parameters.
            Assert.Equal("wss://relay.example:8443/$hc/connection?sb-hc-token=abc&sb-hc-action=connect&sb-hc-id=1",
                HybridConnectionUtility.BuildUri("relay.example", 8443, "/connection", "?sb-hc-token=abc", "connect", "1").AbsoluteUri);
        }
    }
}
