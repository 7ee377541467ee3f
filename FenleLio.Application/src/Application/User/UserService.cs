/*
 * Runs sign-in and account actions against the login API and keeps ApplicationContext in step.
 * PerformSigninValidation stores the user's roles in the context. LoginUserAsync then
 * authenticates, rejects error, forbidden or locked-out results, builds the domain user with the
 * stored role, keeps name and password in the context, saves or clears remembered credentials and
 * loads user info. Logout clears local state at once while the server call runs unawaited.
 */
using Application.DAO;
using Application.Services;
using Common;
using Common.Enums;
using Common.Exceptions;
using Newtonsoft.Json;
using NLog;
using System.Net.Http;
using System.Threading.Tasks;
using EVDEFEN.Connector.Application;
using FenleLio.WindowsConnector.Domain.User;
using FenleLio.WindowsConnector.Application;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.DAO;
using FenleLio.WindowsConnector.Application.Login;
using FenleLio.WindowsConnector.Application.Services.Credentials;
using FenleLio.WindowsConnector.Application.User;


namespace Application.User
{
    public class UserService : IUserService
    {
        private readonly ILoginApiService _loginApiService;
        private readonly ICredentialsManager _credentialsManager;
        private readonly ISessionManager sessionManager;

        private readonly HttpClientProvider _httpClientProvider;

        private static readonly Logger logger = LogHelper.GetLogger();

        public UserService(ILoginApiService loginApiService, ICredentialsManager credentialsManager, HttpClientProvider clientProvider, ISessionManager sessionManager)
        {
            _loginApiService = loginApiService;
            _credentialsManager = credentialsManager;
            this.sessionManager = sessionManager;
            _httpClientProvider = clientProvider;
        }

        public async Task<UserDto> LoginUserAsync(LoginModel model)
        {
            try
            {
                var authResult = await _loginApiService.AuthenticateUserAsync(model.UserName, model.Password, model.UserMfa);

                // The checks run in this order, so a server error message takes precedence over
                // CanLogin and the attempt-limit flag. Each check throws before any context state
                // is changed.
                if (!string.IsNullOrEmpty(authResult.Errors))
                {
                    throw new LoginException(authResult.Errors);
                }

                if (!authResult.CanLogin)
                {
                    throw new LoginException("Sign-in unsuccessful. Please try again.", new AuthenticationException("Login is forbidden"));
                }

                if (authResult.WrongInputsCountExceeded)
                {
                    throw new LoginException("An error occurred. Please try again or contact support@connector.example with a screenshot.", new AuthenticationException("The maximum number of unsuccessful attempts exceeded"));
                }

                // The role is read from the context, where PerformSigninValidation set it; if
                // validation hasn't run, the user gets whatever role the context already holds.
                FenleLio.WindowsConnector.Domain.User.User user = new UserFactory().Create(model.UserId, model.UserName);
                user.SetRole(ApplicationContext.Instance.UserRole);
                user.LoginUser();

                // Name and password stay in memory in the context; StartRdpSession later reads
                // both to request a connector URI.
                ApplicationContext.Instance.UserName = model.UserName;
                ApplicationContext.Instance.Password = model.Password;

                if (model.RememberMe)
                {
                    // Saved credentials expire RememberMeExpirationDays after the local current
                    // time, so 30 days from now.
                    _credentialsManager.SetCredentials(new Credentials { UserName = model.UserName, Password = model.Password, ExpirationDate = System.DateTime.Now.AddDays(ApplicationSettings.RememberMeExpirationDays) });
                }
                else
                {
                    // With remember-me unchecked, any previously saved credentials are dropped.
                    if (_credentialsManager.CredentialsExists())
                        _credentialsManager.RemoveCredentials();
                }
                ApplicationContext.Instance.UserInfo = await _loginApiService.GetUserInfoAsync();
                return user.Map();
            }
            catch (ApiResponseException ex)
            {
                // Only ApiResponseException is mapped to this message; a LoginException thrown by
                // the checks above passes through unchanged.
                throw new LoginException("Invalid email address", ex);
            }
        }

        public async Task<SigninValidationResultDao> PerformSigninValidation(string userName)
        {
            var result = await _loginApiService.PerformSignInValidationAsync(userName);
            // A null result leaves the stored role as it was and is returned unchanged.
            if (result != null)
            {
                ApplicationContext.Instance.UserRole = result.Roles;
            }
            return result;
        }

        public Task SendSigningNotification(System.Guid userId)
        {
            return _loginApiService.SendSigningRequestAsync(userId);
        }

        public async Task<bool> CanHaveCustomerMachinesAsync()
        {
            var response = await _httpClientProvider.Client.GetAsync("api/panerules/DisplayCustomerMachines");

            bool result = false;

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // The body is read as a nullable bool, so a JSON null becomes false. Content
                    // that can't be parsed is logged and also gives false, as does any non-success
                    // status.
                    result = JsonConvert.DeserializeObject<bool?>(await response.Content.ReadAsStringAsync()) ?? false;
                }
                catch (System.Exception ex)
                {
                    logger.Warn(ex);
                }
            }

            return result;
        }

        public void LogoutUser()
        {
            // The logout request isn't awaited, and only a faulted task logs a warning. The
            // context and cookies are cleared right away either way.
            _loginApiService.LogoutAsync()
                .ContinueWith(res => logger.Warn($"Could not logout user. The reason \"{res.Exception}\""), TaskContinuationOptions.OnlyOnFaulted);
            ApplicationContext.Instance.Flush();

            sessionManager.ExpireSession();
        }

        public async Task PerformMfaTurnedOnValidationAsync(string userName)
        {
            var rule = await PerformSigninValidation(userName);

            // The same validation call that refreshes the stored role also reports whether the MFA
            // PIN is set up.
            if (!rule.IsMfaPinSetup)
            {
                throw new LoginException("Please make sure that MFA for your account is on. Contact your administrator if any questions.");
            }
        }

        public async Task PerformSigninValidationWithCheckAsync(string userName)
        {
            await PerformSigninValidation(userName);
            var role = ApplicationContext.Instance.UserRole;
            // HasFlag refuses any role combination that includes PersonalMachine; UserName is
            // stored only when the check passes.
            if (role.HasFlag(Roles.PersonalMachine))
            {
                throw new LoginException("Invalid email address.", new InvalidRoleException(role));
            }

            ApplicationContext.Instance.UserName = userName;
        }

        public async Task<bool> AcceptLicenseAgreementAsync()
        {
            // The EULA flag goes in the query string with an empty body; any non-success status
            // returns false instead of throwing.
            var response = await _httpClientProvider.Client.PostAsync("api/Account/UpdateUserEula?eula=true", new StringContent(string.Empty));

            return response.IsSuccessStatusCode;
        }
    }
}
