/*
 * Contract for turning a session's port, credentials, machine and settings into .rdp file text.
 */
using System;

namespace EVDEFEN.Connector.Application.Rdp
{
    public interface IRdpFileBuilder
    {
        string Build(int localPort, string login, string password, Guid machineId, string rdpConfiguration);
    }
}
