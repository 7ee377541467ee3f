/*
 * One customer machine from the machines API. MachineMap.MapToDomain copies every field into a
 * Machine, taking Hostname as MachineName, IP as IpAddress and DNSDomainName as DomainName.
 */
using Newtonsoft.Json;

namespace FenleLio.WindowsConnector.Application.DAO
{
    public class CustomerMachineDao
    {
        public System.Guid Id { get; set; }
        public string Hostname { get; set; }
        public string IP { get; set; }
        public string DNSDomainName { get; set; }
        public bool IsServer { get; set; }

        public int AssignedUserCount { get; set; }
        public int AssignedGroupCount { get; set; }
        public bool IsActive { get; set; }
    }
}
