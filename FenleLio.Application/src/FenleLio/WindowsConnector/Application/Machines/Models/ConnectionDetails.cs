/*
 * Groups a machine id, a user id and a hybrid connection id with a login name.
 */
using System;

namespace FenleLio.WindowsConnector.Application.Machines.Models
{
    public class ConnectionDetails
    {
        public Guid MachineId { get; set; }
        public Guid UserId { get; set; }
        public Guid HybridConnectionId { get; set; }
        public string Login { get; set; }
    }
}
