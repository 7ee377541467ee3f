/*
 * Runs the Mac connection sequence on a thread-pool task. It creates the relay tunnel from the
 * connection id and key, reads the user's RDP settings from the website, and opens the RDP client
 * on the tunnel's local port. It then registers the tunnel and starts pulses if the client opened.
 * A relay failure is reported to the server-side log and rethrown. Any other failure terminates
 * the tunnel if one was made. Every path ends by stashing the app-session context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EVDEFEN.Connector.Application;
using EVDEFEN.Connector.Application.Context;
using EVDEFEN.Connector.Application.Relay.Tunnel;
using EVDEFEN.Connector.Application.Rdp;
using EVDEFEN.Connector.Application.RdpConfiguration;
using EVDEFEN.Connector.Application.WebSiteSyncronization.Pulse;
using FenleLio.Connector.Common.Exceptions;
using FenleLio.Connector.Core.Application.ServerSideLogging;
using FenleLio.Connector.Tunnel.Core;
using FenleLio.Connector.Tunnel.Core.Dto;
using NLog;

namespace EVDEFEN.Connector.ApplicationMac.Implementations
{
    public class RdpConnectorAdapterMac : IRdpConnectorAdapter
    {
        private readonly IRdpConnectionLauncher _rdpConnectionLauncher;
        private readonly ITunnelConnector _tunnelConnector;

        private static readonly Logger logger = LogHelper.GetLogger();

        public RdpConnectorAdapterMac(IRdpConnectionLauncher connectionLauncher, ITunnelConnector tunnelConnector)
        {
            _rdpConnectionLauncher = connectionLauncher;
            _tunnelConnector = tunnelConnector;
        }

        public Task EstablishConnectionAsync(RdpConnectionParameters parameters)
        {
            // StartNew with an async lambda returns a Task<Task>. Unwrap makes the returned task
            // finish only when the inner async work does, carrying its exception to the caller.
            // The parameters travel as the state object.
            return Task.Factory.StartNew(
                async state =>
                {
                    var connectionParameters = (RdpConnectionParameters) state;
                    // Declared outside the try so that the general catch can terminate a tunnel
                    // when a later step fails.
                    TunnelCreationResult tunnelCreationResult = null;

                    try
                    {
                        tunnelCreationResult = await _tunnelConnector.CreateTunnel(new ConnectionRequest
                        {
                            ConnectionId = connectionParameters.ConnectionId,
                            DecryptionKey = connectionParameters.DecryptionKey,
                            TgWebSiteDomain = connectionParameters.WebSiteHost
                        }).ConfigureAwait(false);
                        logger.Info($"Relay tunnel instantiated. Local port: {tunnelCreationResult.LocalPort}");

                        var machineId = tunnelCreationResult.ConnectionCredentials.MachineId;
                        var userId = tunnelCreationResult.ConnectionCredentials.UserId;
                        var hybridConnectionId = tunnelCreationResult.ConnectionCredentials.HybridConnectionId;

                        var rdpSessionConfigurationProvider = new UserRdpConfigurationProvider(connectionParameters.WebSiteHost);
                        // This runs after the tunnel is up. If the fetch fails, its exception
                        // lands in the general catch, which terminates the tunnel.
                        var rdpSessionConfiguration = await rdpSessionConfigurationProvider.ReceiveConfiguration(userId.ToString()).ConfigureAwait(false);
                        logger.Info($"Received RDP configuration");

                        if (!string.IsNullOrEmpty(connectionParameters.PublishedAppName))
                            RdpSessionConfigurationContext.Init(connectionParameters.PublishedAppName);

                        // A false result means the open command failed. That is not an exception:
                        // the tunnel is still registered below, but it gets no pulses.
                        var rdpLaunched = _rdpConnectionLauncher.LaunchRdpSession(
                            tunnelCreationResult.LocalPort,
                            hybridConnectionId,
                            machineId,
                            userId,
                            connectionParameters.WebSiteHost,
                            tunnelCreationResult.ConnectionCredentials.Login,
                            tunnelCreationResult.ConnectionCredentials.Password,
                            rdpSessionConfiguration);
                        logger.Info($"RDP session launched");

                        RelayTunnelHolder.AddTunnel(tunnelCreationResult.RelayTunnel);

                        if (rdpLaunched)
                        {
                            logger.Info($"RDP session launched");
                            var pulseEmitter = new PulseRequestsEmitter(tunnelCreationResult.RelayTunnel);
                            // These ids come from the same ConnectionCredentials as machineId and
                            // userId above, read through TunnelCreationResult's shortcut
                            // properties.
                            pulseEmitter.Initiate(connectionParameters.WebSiteHost, tunnelCreationResult.MachineId.ToString(), tunnelCreationResult.UserId.ToString());
                        }
                    }
                    catch (RelayException relayEx)
                    {
                        // CreateTunnel throws this after the credentials arrived, with their ids
                        // attached, and tunnelCreationResult is still null here. The report is
                        // awaited before the rethrow and carries the messages of the whole
                        // inner-exception chain.
                        logger.Error(relayEx, $"RDP connection error");
                        var excMessage = ConstructExceptionMessage(relayEx);
                        await ServerSideLogginService.ConnectorErrorAsync(relayEx.MachineId, relayEx.UserId,
                            relayEx.HybridConnectionId, excMessage, relayEx.StackTrace, connectionParameters.WebSiteHost).ConfigureAwait(false);
                        throw;
                    }
                    catch (CredentialsReceiveException crEx)
                    {
                        // As a separate catch ahead of the general one, this is only logged and
                        // rethrown: no server report and no tunnel termination.
                        logger.Error(crEx, $"CredentialsReceiveException");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Error while establishing RDP connection");
                        // Null-conditional because the failure may come before CreateTunnel
                        // returned, for example while receiving credentials.
                        tunnelCreationResult?.RelayTunnel.Terminate();
                        throw;
                    }
                    finally
                    {
                        // Cleared on failure too, so a failed app session does not turn the next
                        // desktop session into that app.
                        RdpSessionConfigurationContext.Stash();
                    }
                },
                parameters
            ).Unwrap();
        }

        /// <summary>
        /// Joins the Message of the exception and of each inner exception, outermost first, each
        /// followed by '|'. For example, "A" wrapping "B" gives "A|B|".
        /// </summary>
        private string ConstructExceptionMessage(Exception ex)
        {
            var lastExc = ex;
            var excMessage = string.Empty;
            do
            {
                excMessage = string.Concat(excMessage, lastExc.Message, "|");
                lastExc = lastExc.InnerException;
            }
            while (lastExc != null);

            return excMessage;
        }
    }

}
