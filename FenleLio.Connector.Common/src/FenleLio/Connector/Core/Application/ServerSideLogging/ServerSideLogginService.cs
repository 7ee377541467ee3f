/*
 * Reports connector lifecycle events to a website by posting JSON to its LogConnectorActivity
 * endpoint. Init stores one HttpClient in a static field that every call shares, so it must run
 * before any report method or the send fails on a null client. The three public methods differ
 * only in the event code and message they pass to EmitRequest, which builds the body with
 * receiverPostData and sends it over HTTPS.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FenleLio.Connector.Core.Application.ServerSideLogging
{
    public static class ServerSideLogginService
    {
        private static HttpClient _httpClient;

        public static void Init(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public static async Task ConnectorLaunchedAsync(
            Guid machineId, 
            Guid userId, 
            Guid hybridConnectionId, 
            string tgWebSiteHost)
        {
            await EmitRequest(
                    tgWebSiteHost, 
                    machineId, 
                    userId, 
                    hybridConnectionId,
                    ConnectorEvent.Connected,
                    string.Empty)
                .ConfigureAwait(false);
        }

        public static async Task ConnectorDisconnectedAsync(
            Guid machineId, 
            Guid userId, 
            Guid hybridConnectionId, 
            string tgWebSiteHost)
        {
            await EmitRequest(
                    tgWebSiteHost, 
                    machineId, 
                    userId, 
                    hybridConnectionId,
                    ConnectorEvent.Disconnected, 
                    string.Empty)
                .ConfigureAwait(false);
        }

        public static async Task ConnectorErrorAsync(
            Guid machineId,
            Guid userId,
            Guid hybridConnectionId,
            string exceptionMessage,
            string exceptionStackTrace,
            string tgWebSiteHost)
        {
            // The message joins both parts, e.g. "Exception: timeout| Stack trace: at X"; connect
            // and disconnect events send an empty message.
            await EmitRequest(
                    tgWebSiteHost, 
                    machineId, 
                    userId, 
                    hybridConnectionId, 
                    ConnectorEvent.Error, 
                    "Exception: " + exceptionMessage + "| Stack trace: " + exceptionStackTrace)
                .ConfigureAwait(false);
        }

        private static async Task EmitRequest(
            string tgWebSiteHost,
            Guid machineId,
            Guid userId,
            Guid hybridConnectionId,
            ConnectorEvent connectorEvent,
            string message)
        {
            // The host is placed after a fixed https scheme, so tgWebSiteHost must be a bare host
            // name without a scheme.
            var request = new HttpRequestMessage(
                HttpMethod.Post, 
                $"https://{tgWebSiteHost}/api/Connectors/LogConnectorActivity")
            {
                Content =
                    new StringContent(receiverPostData(machineId, userId, hybridConnectionId, message, connectorEvent).ToString(), Encoding.UTF8,
                        "application/json")
            };
            // The response is not inspected, so error status codes pass silently; exceptions from
            // the send itself reach the caller.
            await _httpClient.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Numeric values are sent to the server, so renumbering changes what it records.
        /// </summary>
        private enum ConnectorEvent
        {
            Connected = 1,
            Disconnected = 2,
            Error = 3,
        }
        
        private static JObject receiverPostData(
            Guid machineId,
            Guid userId,
            Guid hybridConnectionId,
            string message,
            ConnectorEvent connectorEvent)
        {
            // The event goes as the string of its number, e.g. Error becomes "3", while the Guids
            // are written as JSON strings.
            return new JObject
            {
                new JProperty("machineId", machineId),
                new JProperty("userId", userId),
                new JProperty("hybridConnectionId", hybridConnectionId),
                new JProperty("message", message),
                new JProperty("connectorEvent", ((int)connectorEvent).ToString())
            };
        }
    }
}
