/*
 * Initiate starts a background loop and returns at once; the task is not kept, so only closing the
 * tunnel ends the loop. The loop reads the tunnel's state before each post and stops at the first
 * check that finds it Closed. Each pass posts the same JSON body to the website's Pulse endpoint,
 * then sleeps.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Interfaces;
using Newtonsoft.Json.Linq;
using NLog;

namespace EVDEFEN.Connector.Application.WebSiteSyncronization.Pulse
{
    /// <summary>
    /// Tells the website that a session is alive: one pulse at once, then one a minute until the
    /// tunnel is closed.
    /// </summary>
    public class PulseRequestsEmitter
    {
        private static readonly TimeSpan PulseInterval = TimeSpan.FromMinutes(1);
        private static readonly HttpClient Client = new HttpClient();
        private static readonly Logger logger = LogHelper.GetLogger();
        private readonly IRelayTunnel _relayTunnel;

        public PulseRequestsEmitter(IRelayTunnel relayTunnel)
        {
            _relayTunnel = relayTunnel;
        }

        public void Initiate(string webSiteHost, string machineId, string userId)
        {
            // Built once; every pulse sends this identical body.
            var pulse = new JObject { ["machineId"] = machineId, ["userId"] = userId }.ToString();
            Task.Run(async () =>
            {
                while (_relayTunnel.TunnelState != RelayTunnelState.Closed)
                {
                    try
                    {
                        // An HTTP error status does not throw from PostAsync, so only
                        // network-level failures reach the catch and get logged.
                        await Client.PostAsync($"https://{webSiteHost}/api/Connectors/Pulse",
                            new StringContent(pulse, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e, "Pulse failed");
                    }

                    // The delay follows the post, so a closed tunnel can be noticed up to a minute
                    // late.
                    await Task.Delay(PulseInterval).ConfigureAwait(false);
                }
            });
        }
    }
}
