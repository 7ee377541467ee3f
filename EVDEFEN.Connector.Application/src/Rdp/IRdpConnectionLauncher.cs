/*
 * Contract for starting an RDP client on a local tunnel port; the result says whether the client
 * opened.
 */
using System;

namespace EVDEFEN.Connector.Application.Rdp
{
    public interface IRdpConnectionLauncher
    {
        bool LaunchRdpSession(int localPort, Guid hybridConnectionId, Guid machineId, Guid userId, string webSiteHost,
            string login, string password, string rdpConfiguration);
    }
}
