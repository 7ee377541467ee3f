/*
 * Role checks on the Roles flags enum, used to choose which machines a user sees.
 * CanViewCustomerMachines and IsPersonalUser need every bit of the given role to lie inside a
 * fixed set, while IsTechRole needs only one shared bit.
 */
using Common.Enums;

namespace FenleLio.WindowsConnector.Application.Helpers
{
    public static class RolesHelper
    {
        public static bool IsMspAdmin(Roles roles)
        {
            return roles.HasFlag(Roles.mspadmin);
        }

        /// <summary>
        /// Shared by CanViewCustomerMachines and IsTechRole.
        /// </summary>
        public static Roles TechRoles = Roles.MSPTechnician | Roles.MspTechLimited | Roles.MspTechRestricted;

        public static bool CanViewCustomerMachines(Roles userRole)
        {
            // Enum.HasFlag with a zero argument is always true, so a role of zero passes here and
            // in IsPersonalUser.
            return TechRoles.HasFlag(userRole);
        }

        public static bool IsPersonalUser(this Roles role)
        {
            return Roles.PersonalRoles.HasFlag(role);
        }

        public static bool IsTechRole(this Roles role)
        {
            return (role & TechRoles) != 0;
        }
    }
}
