using Application.Apps.Models;
using Application.PublishedApps.Models;
using Common.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using EVDEFEN.Connector.Application;
using EVDEFEN.Connector.Application.Context;
using EVDEFEN.Connector.Application.Rdp;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Services.MachinesApi;
using NLog;

namespace Application.PublishedApps.Services
{
    /// <summary>
    /// Wraps API failures in generic exceptions and starts RDP sessions for published applications.
    /// </summary>
    public class PublishedAppsService : IPublishedAppsService
    {
        private readonly IMachinesApiService _machinesApiService;
        private readonly IRdpConnectorAdapter _connectorAdapter;
        private static readonly Logger logger = LogHelper.GetLogger();
        public PublishedAppsService(IMachinesApiService machinesApiService, IRdpConnectorAdapter connectorAdapter)
        {
            _machinesApiService = machinesApiService;
            _connectorAdapter = connectorAdapter;
        }

        public async Task<IEnumerable<PublishedAppDto>> LoadAssignedApplications()
        {
            try
            {
                var applications = await _machinesApiService.LoadAssignedPublishedApps();
                return applications;
            }
            catch (ApiResponseException)
            {
                // The ApiResponseException is dropped, so its status code does not reach the
                // caller.
                throw new Exception("Unable to load assigned applications");
            }
        }

        public async Task<IEnumerable<CustomerPublishedAppDto>> LoadCustomerApplications()
        {
            try
            {
                var applications = await _machinesApiService.LoadCustomerPublishedApps();
                return applications;
            }
            catch (ApiResponseException)
            {
                throw new Exception("Unable to load customer applications");
            }
        }

        /// <summary>
        /// Steps run in order: the stored password is encrypted on the server, a connector URI is
        /// requested with it, and the URI is parsed into connection parameters. The session context
        /// is initialised before connecting and stashed after the connection succeeds. If the
        /// connection throws, the connector adapter has already stashed it. If encryption fails,
        /// an empty string is sent as the password hash.
        /// </summary>
        public async Task StartRdpSession(PublishedAppDto application)
        {
            logger.Info($"Starting RDP session for application {application.Name} from machine {application.ResourceId}");
            var encryptedPassword = await _machinesApiService.SecureEncrypt(ApplicationContext.Instance.Password).ConfigureAwait(false);
            var connectorUri = await _machinesApiService.GetConnectorUri(application.ResourceId, ApplicationContext.Instance.UserName, encryptedPassword, application.Name).ConfigureAwait(false);
            var rdpConnectionParameters = RdpConnectionParameters.FromUri(connectorUri);
            logger.Info("Establishing connection. Id:" + rdpConnectionParameters.ConnectionId);
            RdpSessionConfigurationContext.Init(application.Name);
            await _connectorAdapter.EstablishConnectionAsync(rdpConnectionParameters).ConfigureAwait(false);
            RdpSessionConfigurationContext.Stash();
            logger.Info($"Connected to {application.Name} in machine {application.ResourceId}");
        }
    }
}
