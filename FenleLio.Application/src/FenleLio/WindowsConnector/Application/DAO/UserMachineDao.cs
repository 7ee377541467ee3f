/*
 * One of the user's machines from the API. MachinesService may clear IsActive before mapping when
 * a personal user is over their machine limit.
 */
using Newtonsoft.Json;
using System;

namespace FenleLio.WindowsConnector.Application.DAO
{
    public class UserMachineDao
    {
        public Guid Id { get; set; }
        public string Hostname { get; set; }
        public string Ip { get; set; }
        public string DNSDomainName { get; set; }

        public bool IsActive { get; set; }
    }
}
