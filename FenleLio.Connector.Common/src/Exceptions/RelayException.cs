/*
 * Relay exception that can carry the machine, user, connection and website host involved; these
 * properties are settable, so throwers fill them in after construction.
 */
using System;

namespace FenleLio.Connector.Common.Exceptions
{
    public class RelayException : Exception
    {
        public Guid MachineId { get; set; }
        public Guid UserId { get; set; }
        public Guid HybridConnectionId { get; set; }
        public string WebsiteHost { get; set; }

        public RelayException(string message) : base(message)
        {
        }

        public RelayException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
