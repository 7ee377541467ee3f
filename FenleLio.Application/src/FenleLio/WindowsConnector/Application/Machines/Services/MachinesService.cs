/*
 * Loads machine lists from the machines API, returns them as sorted MachineDto sequences, and
 * opens RDP sessions. For lists, DAO records pass through MachineMap to Machine and then out as
 * MachineDto. An ApiResponseException is replaced by a plain Exception with a fixed message. For a
 * session, the password stored in ApplicationContext is encrypted by the API and sent with the
 * user name to get a connector URI; the parsed parameters then go to the RDP adapter.
 */
using Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EVDEFEN.Connector.Application.Rdp;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.DAO;
using FenleLio.WindowsConnector.Application.Services.MachinesApi;
using System;
using EVDEFEN.Connector.Application;
using static FenleLio.WindowsConnector.Application.Helpers.RolesHelper;

namespace FenleLio.WindowsConnector.Application.Machines.Services
{
    public class MachinesService : IMachinesService
    {
        private static readonly NLog.Logger logger = LogHelper.GetLogger();

        private readonly IMachinesApiService _machinesApiService;
        private readonly IRdpConnectorAdapter _connectorAdapter;

        public MachinesService(IMachinesApiService machinesApiService, IRdpConnectorAdapter connectorAdapter)
        {
            _machinesApiService = machinesApiService;
            _connectorAdapter = connectorAdapter;
        }

        public async Task<IEnumerable<MachineDto>> LoadMyDesktops(Common.Enums.Roles role)
        {
            try
            {
                List<UserMachineDao> machinesData;

                // The order of the checks matters: a personal role is tested first, then a role
                // lying fully inside AllRoles, and any other role loads MSP machines.
                if (role.IsPersonalUser())
                {
                    machinesData = await _machinesApiService.LoadPersonalUserMachines();
                    // Runs before mapping, so the capped IsActive values reach the DTOs and the
                    // sort.
                    EnsureActiveLimitNotExceeded(machinesData);
                }
                else if (Common.Enums.Roles.AllRoles.HasFlag(role))
                    machinesData = await _machinesApiService.LoadUserRoleMachines();
                else
                    machinesData = await _machinesApiService.LoadMspMachines();

                // Active machines come first, and each group is sorted by name. The query is lazy:
                // mapping runs only when the caller enumerates it, outside this try block.
                return machinesData.Select(x => x.MapToDomain()).Select(x => x.Map())
                    .OrderByDescending(x => x.IsActive).ThenBy(x => x.MachineName);
            }
            catch (Common.Exceptions.ApiResponseException)
            {
                // Only ApiResponseException is translated, and its details are not carried over;
                // other exception types propagate unchanged.
                throw new Exception("Unable to load machines");
            }
        }

        public async Task<IEnumerable<MachineDto>> LoadCustomerDesktops()
        {
            try
            {
                var machinesData = await _machinesApiService.LoadCustomerMachines();

                // Customer machines are sorted by name only, with no active-first grouping.
                return machinesData.Select(x => x.MapToDomain()).Select(x => x.Map()).OrderBy(x => x.MachineName);
            }
            catch (Common.Exceptions.ApiResponseException)
            {
                throw new Exception("Unable to load customer machines");
            }
        }

        public async Task StartRdpSession(MachineDto machineDto)
        {
            var machine = machineDto.MapToDomain();
            logger.Info($"Starting RDP session for machine {machine.Id}");

            // If no password is stored, an empty string is encrypted. After ConfigureAwait(false),
            // the rest of the method may run off the caller's synchronization context, such as a
            // UI thread.
            var encryptedPwd = await _machinesApiService.SecureEncrypt(ApplicationContext.Instance.Password).ConfigureAwait(false);
            var connectionDetailsUri = await _machinesApiService.GetConnectorUri(machine.Id,
                    ApplicationContext.Instance.UserName, encryptedPwd).ConfigureAwait(false);

            var connectionParameters = RdpConnectionParameters.FromUri(connectionDetailsUri);
            logger.Info($"Establishing connection. Id:{connectionParameters.ConnectionId}");

            await _connectorAdapter.EstablishConnectionAsync(connectionParameters).ConfigureAwait(false);

            // Marks only this local Machine as connected, and only once the adapter has succeeded;
            // if an earlier step throws, this call is skipped.
            machine.Connect();

            logger.Info($"Connected to machine {machine.Id}");
        }

        /// <summary>
        /// Keeps the first PersonalMachineLimit active machines in list order and turns later
        /// active ones off in place. For example, with a limit of 2 and active entries at indexes
        /// 0, 2, 3 and 5, entries 0 and 2 stay active and 3 and 5 become inactive. A limit of 0 or
        /// below turns off every active entry.
        /// </summary>
        private void EnsureActiveLimitNotExceeded(List<UserMachineDao> machinesData)
        {
            int activeCount = 0;

            for (int i = 0; i < machinesData.Count; i++)
            {
                if (!machinesData[i].IsActive)
                    continue;

                // The pre-increment counts this machine before the comparison, so the first
                // machine to push the count past the limit is the first one turned off.
                if (++activeCount > ApplicationContext.Instance.UserInfo.PersonalMachineLimit)
                    machinesData[i].IsActive = false;
            }
        }
    }
}
