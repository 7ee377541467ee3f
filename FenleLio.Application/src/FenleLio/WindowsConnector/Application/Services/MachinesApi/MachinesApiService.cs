/*
 * Typed client for the machines, connectors, encryption and published-apps endpoints, sending
 * relative requests through the client from HttpClientProvider and decoding JSON replies. Failure
 * handling varies by call. The list loaders throw ApiResponseException with the status and reason.
 * GetConnectorUri throws its own exception for 406 and otherwise uses EnsureSuccessStatusCode. The
 * credential and encryption calls return an empty string. The published-app loaders stream the
 * body through one static JsonSerializer instead of reading it into a string.
 */
using Application.Apps.Models;
using Application.Helpers;
using Application.PublishedApps.Models;
using Common;
using Common.Enums;
using Common.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.DAO;
using FenleLio.WindowsConnector.Application.Helpers;

namespace FenleLio.WindowsConnector.Application.Services.MachinesApi
{
    public class MachinesApiService : IMachinesApiService
    {
        /// <summary>
        /// Built once in the static constructor by JsonSerializer.CreateDefault and shared by all
        /// instances; only the streaming published-app loaders use it.
        /// </summary>
        private static readonly JsonSerializer serializer;
        private HttpClientProvider _httpClientProvider;

        static MachinesApiService()
        {
            serializer = JsonSerializer.CreateDefault();
        }

        /// <summary>
        /// The provider is kept rather than its client, so each request reads Client at send time.
        /// </summary>
        public MachinesApiService(HttpClientProvider clientProvider)
        {
            _httpClientProvider = clientProvider;
        }

        public async Task<List<UserMachineDao>> LoadMspMachines()
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/machines/MyMachinesMSPRole");
            HttpResponseMessage response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // A JSON null body deserializes to null and is returned as null.
                return JsonConvert.DeserializeObject<List<UserMachineDao>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            // The exception carries the status code and reason phrase, so callers can tell a 401
            // from a 500.
            throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
        }

        public async Task<bool> HasMachines()
        {
            // Non-personal roles count as having machines without any request; only personal users
            // trigger LoadPersonalUserMachines, where a failure status throws.
            if (!ApplicationContext.Instance.UserRole.IsPersonalUser())
            {
                return true;
            }

            var machines = await LoadPersonalUserMachines().ConfigureAwait(false);
            return machines.Count > 0;
        }

        public async Task<List<UserMachineDao>> LoadUserRoleMachines()
        {
            // A short-data variant for user-role machines; failure throws like the other loaders.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/Machines/GetAssignedUserMachinesShortData");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<UserMachineDao>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
        }

        public async Task<List<CustomerMachineDao>> LoadCustomerMachines()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/machines/GetCustomersMachinesWithAssigmentsCount");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<CustomerMachineDao>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
        }

        /// <summary>
        /// The values are sent as a form in the POST body, so the password hash stays out of the URL.
        /// appName is added only when an application is given. A null name means a full desktop
        /// rather than one app.
        /// </summary>
        public async Task<Uri> GetConnectorUri(Guid machineId, string userLogin, string passwordHash, string applicationName = null)
        {
            // Guid.ToString() writes the hyphenated "D" format.
            var param = new Dictionary<string, string> { { "machineId", machineId.ToString() }, { "userLogin", userLogin }, { "passwordHash", passwordHash } };
            if(applicationName != null)
            {
                param["appName"] = applicationName;
            }
            var request = new HttpRequestMessage(HttpMethod.Post, "api/connectors/getconnectoruri") { Content = new FormUrlEncodedContent(param) };
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            // 406 is checked before EnsureSuccessStatusCode, so it surfaces as
            // RapidClicksNotAcceptableException rather than a generic HttpRequestException.
            if(response.StatusCode == HttpStatusCode.NotAcceptable)
            {
                throw new RapidClicksNotAcceptableException();
            }
            response.EnsureSuccessStatusCode();
            // The reply must be a JSON object with a connectorUri string; if the key is missing
            // the cast yields null and the Uri constructor throws.
            return new Uri((string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["connectorUri"]);
        }

        public async Task<string> GetConnectionCredentials(string connectionId)
        {
            // The id is URL-encoded, so characters such as & or = in it can't split the query
            // parameter.
            var param = $"?connectionId={HttpUtility.UrlEncode(connectionId)}";
            var request = new HttpRequestMessage(HttpMethod.Get, "api/connectors/getconnectioncredentials" + param);
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["credentials"];
            }
            // Any failure status gives an empty string rather than an exception, so callers must
            // treat empty as no credentials.
            return string.Empty;
        }

        [Obsolete]
        public async Task<string> Encrypt(string text)
        {
            // Puts the text in the query string of a GET, whereas SecureEncrypt sends it in a POST
            // body.
            string param = $"?text={HttpUtility.UrlEncode(text)}";
            var request = new HttpRequestMessage(HttpMethod.Get, "api/encryption/encrypt" + param);
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            return string.Empty;
        }

        public async Task<string> SecureEncrypt(string text)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "api/encryption/encrypt");
            // The text is serialized as a JSON string literal, so quotes and backslashes are
            // escaped. The reply is also a JSON string, which DeserializeObject<string> unquotes.
            request.Content = new StringContent(JsonConvert.SerializeObject(text), Encoding.UTF8, "application/json");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            // A non-success status returns empty instead of throwing.
            return string.Empty;
        }

        public async Task<List<UserMachineDao>> LoadPersonalUserMachines()
        {
            // HasMachines also reaches this call for personal users.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/Machines/MyMachinesPersonal");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<UserMachineDao>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
        }

        public async Task<List<PublishedAppDto>> LoadAssignedPublishedApps()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/MachinesApplications/GetAssignedPublishedApplications");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // The body is read as a stream to avoid buffering large icon payloads as one
                // string. Disposing the reader closes the stream, which frees the connection.
                var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using (var reader = new JsonTextReader(new StreamReader(responseStream)))
                  return serializer.Deserialize<List<PublishedAppDto>>(reader);
            }
            throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
        }

        public async Task<List<CustomerPublishedAppDto>> LoadCustomerPublishedApps()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/MachinesApplications/GetCustomerPublishedApplications");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // Follows the same streaming path as LoadAssignedPublishedApps; the derived DTO's
                // attributes map "name" and "resourceName".
                using (var reader = new JsonTextReader(new StreamReader(responseStream)))
                    return serializer.Deserialize<List<CustomerPublishedAppDto>>(reader);
            }
            throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
        }
    }
}
