/*
 * Machine operations for the view: loading the user's own desktops for a role, loading customer
 * desktops, and starting an RDP session for a chosen desktop.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Enums;

namespace FenleLio.WindowsConnector.Application.Machines.Services
{
    public interface IMachinesService
    {
        Task<IEnumerable<MachineDto>> LoadMyDesktops(Roles role);
        Task<IEnumerable<MachineDto>> LoadCustomerDesktops();
        Task StartRdpSession(MachineDto machineDto);
    }
}
