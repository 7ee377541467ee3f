/*
 * Fetches encrypted credentials for a connection id from a web API, hands the credentials string
 * with the key to the injected decryption service, and maps the decrypted JSON onto
 * ConnectionCredentials.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using FenleLio.Connector.Common.Dto;
using FenleLio.Connector.Common.Exceptions;
using FenleLio.Connector.Common.Interfaces;

namespace FenleLio.Connector.Common.Services
{
    public class CredentialsReceiver: ICredentialsReceiver
    {
        private readonly HttpClient _client;
        private readonly ICredentialsDecryptionService _decryptionService;

        public CredentialsReceiver(HttpClient httpClient, ICredentialsDecryptionService decryptionService)
        {
            _client = httpClient;
            _decryptionService = decryptionService;
        }

        public async Task<ConnectionCredentials> ReceiveCredentialsAsync(string hostDomain, string connectionId, string decryptionKey)
        {
            try
            {
                // Unlike the logging service, no scheme is added here, so hostDomain must already
                // start with one.
                var request = new HttpRequestMessage(HttpMethod.Get, 
                    $"{hostDomain}/api/Connectors/GetConnectionCredentials?connectionId={connectionId}");
                
                // The reply must be a JSON object with a credentials property; the status code is
                // not checked, so an error body fails at parsing or at the missing property.
                var answer = JObject.Parse(JToken.Parse(await (await _client.SendAsync(request))
                    .Content.ReadAsStringAsync()).ToString()) ["credentials"].ToString();

                return JObject.Parse(_decryptionService.Decrypt(answer, decryptionKey))
                    .ToObject<ConnectionCredentials>();
            }
            catch (Exception e)
            {
                // Every failure, including decryption errors, reaches callers as
                // CredentialsReceiveException with the cause as inner exception.
                throw new CredentialsReceiveException("Unable to receive connection credentials", e);
            }
        }
    }
}
