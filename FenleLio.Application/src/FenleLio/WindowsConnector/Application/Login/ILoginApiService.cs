/*
 * Declares the authentication calls made against the server: sign-in validation, MFA and phone
 * setup checks, login with a password and MFA pin, logout, sign-in notification and fetching user
 * info.
 */
using Application.DAO;
using System;
using System.Threading.Tasks;
using FenleLio.WindowsConnector.Application.DAO;

namespace FenleLio.WindowsConnector.Application.Login
{
    public interface ILoginApiService
    {
        Task<SigninValidationResultDao> PerformSignInValidationAsync(string userLogin);

        Task<bool> CheckIfMfaValidAsync(string userLogin);

        Task<bool> CheckIfPhoneValidAsync(string userEmail);

        Task<LoginResultDao> AuthenticateUserAsync(string userName, string password, string mfaPin);

        Task<bool> LogoutAsync();

        Task SendSigningRequestAsync(Guid userId);

        Task<UserInfoDao> GetUserInfoAsync();
    }
}
