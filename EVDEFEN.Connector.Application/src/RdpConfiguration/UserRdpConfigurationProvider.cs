/*
 * Makes a GET to the website host's API through one HttpClient shared by all instances, and joins
 * the returned JSON string array into CRLF-ended lines.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace EVDEFEN.Connector.Application.RdpConfiguration
{
    /// <summary>
    /// Fetches the RDP settings the user chose on the website, as .rdp lines.
    /// </summary>
    public class UserRdpConfigurationProvider
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly string _webSiteHost;

        public UserRdpConfigurationProvider(string webSiteHost)
        {
            _webSiteHost = webSiteHost;
        }

        public async Task<string> ReceiveConfiguration(string userId)
        {
            var response = await Client.GetAsync(
                $"https://{_webSiteHost}/api/Connectors/GetUserRdpConfiguration?userId={HttpUtility.UrlEncode(userId)}").ConfigureAwait(false);
            // A non-success status throws HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();

            var lines = JsonConvert.DeserializeObject<string[]>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Every line, the last included, ends in CRLF so the text can follow other .rdp lines.
            // For example, ["a:i:1","b:i:2"] gives "a:i:1", CRLF, "b:i:2", CRLF. An empty array
            // gives an empty string.
            return lines.Length == 0 ? string.Empty : string.Join("\r\n", lines) + "\r\n";
        }
    }
}
