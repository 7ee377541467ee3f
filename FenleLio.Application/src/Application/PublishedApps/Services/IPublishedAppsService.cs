/*
 * Declares loading of the user's assigned published applications and of customer applications, and
 * starting an RDP session for one chosen application.
 */
using Application.Apps.Models;
using Application.PublishedApps.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Application.PublishedApps.Services
{
    public interface IPublishedAppsService
    {
        Task<IEnumerable<PublishedAppDto>> LoadAssignedApplications();
        Task<IEnumerable<CustomerPublishedAppDto>> LoadCustomerApplications();
        Task StartRdpSession(PublishedAppDto application);
    }
}
