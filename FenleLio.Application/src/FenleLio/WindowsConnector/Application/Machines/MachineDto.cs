/*
 * Display model for one machine, including an icon path for the view.
 */
using System;

namespace FenleLio.WindowsConnector.Application.Machines
{
    public class MachineDto
    {
        public Guid Id { get; set; }
        public string DomainName { get; set; }
        public string MachineName { get; set; }
        public string IpAddress { get; set; }
        public bool IsActive { get; set; }
        public bool IsServer { get; set; }
        public int AssignedUserCount { get; set; }
        public int AssignedGroupCount { get; set; }
        public string Icon { get; set; }

        public MachineDto()
        {
            // Default icon. MachineMap.Map sets the same path, so every mapped machine shows this
            // icon, whatever IsServer says.
            Icon = "/Resources/desktop.png";
        }
    }
}
