/*
 * Server calls for machines and published applications: machine lists for each kind of user and
 * for customers, published app lists, connector URIs and server-side encryption.
 */
using Application.Apps.Models;
using Application.DAO;
using Application.PublishedApps.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenleLio.WindowsConnector.Application.DAO;

namespace FenleLio.WindowsConnector.Application.Services.MachinesApi
{
    public interface IMachinesApiService
    {
        Task<List<UserMachineDao>> LoadMspMachines();

        Task<List<UserMachineDao>> LoadPersonalUserMachines();

        Task<bool> HasMachines();

        Task<List<UserMachineDao>> LoadUserRoleMachines();

        Task<List<CustomerMachineDao>> LoadCustomerMachines();

        Task<List<PublishedAppDto>> LoadAssignedPublishedApps();

        Task<List<CustomerPublishedAppDto>> LoadCustomerPublishedApps();

        /// <summary>
        /// applicationName defaults to null. MachinesService leaves it out for desktop sessions and
        /// passes the SecureEncrypt result as passwordHash.
        /// </summary>
        Task<Uri> GetConnectorUri(Guid machineId, string userLogin, string passwordHash, string applicationName = null);

        [Obsolete("This method breaks security and should not be used. Use 'SecureEncrypt' instead")]
        Task<string> Encrypt(string text);

        Task<string> SecureEncrypt(string text);
    }
}
