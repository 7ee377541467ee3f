/*
 * Declares the user-level sign-in flow: email validation, with or without a result, login from a
 * LoginModel that yields a UserDto, logout, sign-in notification, MFA check, customer-machine
 * eligibility and licence acceptance. Only LogoutUser is synchronous.
 */
using Application.DAO;
using Common.Enums;
using System;
using System.Threading.Tasks;
using FenleLio.WindowsConnector.Application.DAO;

namespace FenleLio.WindowsConnector.Application.User
{
    public interface IUserService
    {
        Task<SigninValidationResultDao> PerformSigninValidation(string userName);
        Task PerformSigninValidationWithCheckAsync(string userName);
        Task<UserDto> LoginUserAsync(LoginModel model);
        void LogoutUser();
        Task SendSigningNotification(Guid userId);
        Task<bool> CanHaveCustomerMachinesAsync();
        Task<bool> AcceptLicenseAgreementAsync();
        Task PerformMfaTurnedOnValidationAsync(string userName);
    }
}
