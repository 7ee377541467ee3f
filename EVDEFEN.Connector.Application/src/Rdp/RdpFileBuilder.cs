/*
 * Builds .rdp text: the extraction service fills in port, login, password and machine id, the
 * caller's configuration follows, then RemoteApp lines if RdpSessionConfigurationContext holds an
 * app name, so Init must run before Build.
 */
using System;
using EVDEFEN.Connector.Application.Context;
using EVDEFEN.Connector.Application.Rdp.RdpFile;

namespace EVDEFEN.Connector.Application.Rdp
{
    /// <summary>
    /// The template with the address and user, then the user's RDP configuration, then the
    /// RemoteApp lines while a published app is being opened.
    /// </summary>
    public class RdpFileBuilder : IRdpFileBuilder
    {
        private readonly IRdpFileTemplateExtractionService _templateExtractionService;

        public RdpFileBuilder(IRdpFileTemplateExtractionService templateExtractionService)
        {
            _templateExtractionService = templateExtractionService;
        }

        public string Build(int localPort, string login, string password, Guid machineId, string rdpConfiguration)
        {
            var rdpFile = _templateExtractionService.PrepareRdpFile(localPort, login, password, machineId.ToString());
            // Appended as-is, so the configuration must end with its own line break or the next
            // line joins its last one.
            if (!string.IsNullOrEmpty(rdpConfiguration))
                rdpFile += rdpConfiguration;

            // Read from shared static state at build time; after Stash it is null and a full
            // desktop is built.
            var appName = RdpSessionConfigurationContext.PublishedAppName;
            if (!string.IsNullOrEmpty(appName))
            {
                rdpFile += "remoteapplicationmode:i:1\r\n" +
                           $"remoteapplicationname:s:{appName}\r\n" +
                           $"remoteapplicationprogram:s:||{appName}\r\n";
            }

            return rdpFile;
        }
    }
}
