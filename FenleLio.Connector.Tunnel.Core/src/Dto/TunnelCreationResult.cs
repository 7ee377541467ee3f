/*
 * Result of opening a tunnel: local port, received credentials and the tunnel object. MachineId
 * and UserId read through ConnectionCredentials, so they throw while it is null.
 */
using System;
using FenleLio.Connector.Common.Dto;
using FenleLio.Connector.Common.Interfaces;

namespace FenleLio.Connector.Tunnel.Core.Dto
{
    public class TunnelCreationResult
    {
        public int LocalPort { get; set; }
        public ConnectionCredentials ConnectionCredentials { get; set; }
        public IRelayTunnel RelayTunnel { get; set; }
        public Guid MachineId => ConnectionCredentials.MachineId;
        public Guid UserId => ConnectionCredentials.UserId;
    }
}
