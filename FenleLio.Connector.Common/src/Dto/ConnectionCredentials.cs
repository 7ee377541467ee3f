/*
 * Carries the identifiers, login, relay settings and optional public relay address for one
 * connection, and picks the relay kind from which fields are set.
 */
using System;

namespace FenleLio.Connector.Common.Dto
{
    public class ConnectionCredentials
    {
        public Guid MachineId { get; set; }
        public Guid UserId { get; set; }
        public Guid HybridConnectionId { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        
        public string RelayNameSpace { get; set; }
        public string RelayKeyName { get; set; }
        public string RelayKey { get; set; }

        public string FenleLioRelayPublicAddress { get; set; }

        public Enums.RelayType GetConnectionType()
        {
            // Any non-blank address selects FenleLioRelay; null, empty or whitespace such as "  "
            // falls through to AzureRelay, so Unset is never returned.
            if (!string.IsNullOrWhiteSpace(FenleLioRelayPublicAddress))
            {
                return Enums.RelayType.FenleLioRelay;
            }

            return Enums.RelayType.AzureRelay;
        }
    }
}
