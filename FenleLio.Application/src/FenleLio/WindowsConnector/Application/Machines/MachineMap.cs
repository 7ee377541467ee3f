/*
 * Converts between the Machine domain object, the MachineDto the view shows, and the two API
 * records. When lists load, MachinesService maps API records to Machine and then to MachineDto;
 * before a session it maps a MachineDto back to Machine. Active state is always applied through
 * EnableMachine or DisableMachine rather than copied as a value.
 */
using FenleLio.WindowsConnector.Application.DAO;
using FenleLio.WindowsConnector.Domain.Machine;

namespace FenleLio.WindowsConnector.Application.Machines
{
    public static class MachineMap
    {
        public static MachineDto Map(this Machine machine)
        {
            // Copies all domain fields one to one; Icon is fixed and not derived from IsServer.
            return new MachineDto
            {
                Id = machine.Id,
                MachineName = machine.MachineName,
                DomainName = machine.DomainName,
                IpAddress = machine.IpAddress,
                IsActive = machine.IsActive,
                IsServer = machine.IsServer,
                AssignedUserCount = machine.AssignedUserCount,
                AssignedGroupCount = machine.AssignedGroupCount,
                Icon = "/Resources/desktop.png"
            };
        }

        public static Machine MapToDomain(this MachineDto model)
        {
            // Starts from Create with the DTO's id. IsServer and the two counts are not copied, so
            // after a round trip through this method they hold only what Create gives them.
            var machine = Machine.Factory.Create(model.Id);
            machine.DomainName = model.DomainName;
            machine.IpAddress = model.IpAddress;
            machine.MachineName = model.MachineName;

            if(model.IsActive)
                machine.EnableMachine();
            else
                machine.DisableMachine();

            return machine;
        }

        public static Machine MapToDomain(this UserMachineDao model)
        {
            var machine = Machine.Factory.Create(model.Id);
            // The names differ from the domain's: DNSDomainName, Ip and Hostname feed DomainName,
            // IpAddress and MachineName. This record has no server flag and no counts to copy.
            machine.DomainName = model.DNSDomainName;
            machine.IpAddress = model.Ip;
            machine.MachineName = model.Hostname;

            if (model.IsActive)
                machine.EnableMachine();
            else
                machine.DisableMachine();

            return machine;
        }

        public static Machine MapToDomain(this CustomerMachineDao model)
        {
            var machine = Machine.Factory.Create(model.Id);
            machine.DomainName = model.DNSDomainName;
            machine.MachineName = model.Hostname;
            machine.IpAddress = model.IP;
            // Unlike the other two overloads, this one also carries the server flag and both
            // assignment counts.
            machine.IsServer = model.IsServer;
            machine.AssignedUserCount = model.AssignedUserCount;
            machine.AssignedGroupCount = model.AssignedGroupCount;

            if (model.IsActive)
                machine.EnableMachine();
            else
                machine.DisableMachine();

            return machine;
        }
    }
}
