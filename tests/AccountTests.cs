/*
 * Exercises the user, machine, published-app and session services end to end through the shared
 * StandIns fixture, whose container resolves the services and whose Service client can drive the
 * back end directly. Most tests first call StandIns.SignIn, which fills the process-wide
 * ApplicationContext singleton. Later calls such as LoadMyDesktops, HasMachines and the app
 * loaders take the user and role from that context. Because ApplicationContext, Settings and the
 * stored credentials are shared by every test in the collection, each test signs in again itself
 * instead of relying on state left by another test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Application.PublishedApps.Services;
using Application.Services;
using Common;
using Common.Enums;
using Common.Exceptions;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Login;
using FenleLio.WindowsConnector.Application.Machines.Services;
using FenleLio.WindowsConnector.Application.Services.MachinesApi;
using FenleLio.WindowsConnector.Application.User;
using PresentationMac.Services;
using Unity;
using Xunit;

namespace Connector.Tests
{
    /// <summary>
    /// xUnit puts every class with this collection name into one collection. The classes share a
    /// single StandIns instance and their tests never run in parallel with each other, so the tests
    /// can change the global context without racing.
    /// </summary>
    [Collection("stand-ins")]
    public class AccountTests
    {
        private readonly StandIns _standIns;
        private readonly IUserService _users;

        public AccountTests(StandIns standIns)
        {
            _standIns = standIns;
            // xUnit builds a new AccountTests for each test, so this resolve runs per test against
            // the same fixture container.
            _users = standIns.Container.Resolve<IUserService>();
        }

        [Fact]
        public async Task UserCheckAcceptsAUserWithMfa()
        {
            // A successful check for an account with MFA writes the email and the CustomerUser
            // role into ApplicationContext as a side effect. The MFA validation on the last line
            // passes just by not throwing.
            await _users.PerformSigninValidationWithCheckAsync("user@example.com");
            Assert.Equal("user@example.com", ApplicationContext.Instance.UserName);
            Assert.Equal(Roles.CustomerUser, ApplicationContext.Instance.UserRole);
            Assert.True(await _standIns.Container.Resolve<ILoginApiService>().CheckIfMfaValidAsync("user@example.com"));
            await _users.PerformMfaTurnedOnValidationAsync("user@example.com");
        }

        [Fact]
        public async Task UserCheckRefusesMachineAccountsUsersWithoutMfaAndUnknownEmails()
        {
            // Both refusals surface as LoginException, so a caller tells a machine account
            // (InvalidRoleException) from an unknown email (SigninValidationException) only
            // through InnerException.
            var machineAccount = await Assert.ThrowsAsync<LoginException>(() => _users.PerformSigninValidationWithCheckAsync("machine@example.com"));
            Assert.IsType<InvalidRoleException>(machineAccount.InnerException);

            Assert.False(await _standIns.Container.Resolve<ILoginApiService>().CheckIfMfaValidAsync("nomfa@example.com"));
            // An account without MFA passes the earlier check here, but the MFA-on validation
            // throws for it.
            await Assert.ThrowsAsync<LoginException>(() => _users.PerformMfaTurnedOnValidationAsync("nomfa@example.com"));

            var unknown = await Assert.ThrowsAsync<LoginException>(() => _users.PerformSigninValidationWithCheckAsync("nobody@example.com"));
            Assert.IsType<SigninValidationException>(unknown.InnerException);
        }

        [Fact]
        public async Task SignInFillsTheContextAndRemembersTheUserOnlyWhenAsked()
        {
            // RememberLogin is set before signing in so the last assertion can show that storing
            // and clearing credentials leave it untouched.
            Settings.RememberLogin = true;
            await _standIns.SignIn("user@example.com", "User-pass1", "111111", rememberMe: true);

            Assert.Equal("user@example.com", ApplicationContext.Instance.UserName);
            Assert.Equal("User-pass1", ApplicationContext.Instance.Password);
            Assert.Equal("user@example.com", ApplicationContext.Instance.UserInfo.Email);
            // A new CredentialsManagerMac reads back what sign-in stored, so the stored
            // credentials outlive the manager instance that wrote them.
            var stored = new CredentialsManagerMac(new EncryptionMac()).GetCredentials();
            Assert.Equal(("user@example.com", "User-pass1"), (stored.UserName, stored.Password));

            // Signing in again without rememberMe removes the credentials stored by the previous
            // sign-in, not merely skips storing them.
            await _standIns.SignIn("user@example.com", "User-pass1", "111111");
            Assert.False(new CredentialsManagerMac(new EncryptionMac()).CredentialsExists());
            // Storing and removing the credentials keeps the other settings.
            Assert.True(Settings.RememberLogin);
        }

        [Fact]
        public async Task SignInRefusesAWrongPasswordAndThenTooManyAttempts()
        {
            // The message is the same generic text whichever of email, password or code is wrong.
            var wrong = await Assert.ThrowsAsync<LoginException>(() => _standIns.SignIn("nomfa@example.com", "wrong", ""));
            Assert.Equal("Invalid email, password or code", wrong.Message);

            await Assert.ThrowsAsync<LoginException>(() => _standIns.SignIn("nomfa@example.com", "wrong", ""));
            await Assert.ThrowsAsync<LoginException>(() => _standIns.SignIn("nomfa@example.com", "wrong", ""));
            // After three wrong passwords the fourth attempt fails even with the correct password.
            // The lockout reason is carried in InnerException, not in the outer message.
            var exceeded = await Assert.ThrowsAsync<LoginException>(() => _standIns.SignIn("nomfa@example.com", "Nomfa-pass1", ""));
            Assert.Contains("maximum number of unsuccessful attempts", exceeded.InnerException.Message);
        }

        [Fact]
        public async Task HasMachinesAsksOnlyForPersonalUsers()
        {
            var machinesApi = _standIns.Container.Resolve<IMachinesApiService>();
            await _standIns.SignIn("free@example.com", "Free-pass1", "333333");
            // The free account reports no machines, while the personal and customer-user accounts
            // both report some.
            Assert.False(await machinesApi.HasMachines());
            await _standIns.SignIn("personal@example.com", "Personal-pass1", "222222");
            Assert.True(await machinesApi.HasMachines());
            await _standIns.SignIn("user@example.com", "User-pass1", "111111");
            Assert.True(await machinesApi.HasMachines());
        }

        [Fact]
        public async Task MyMachinesFollowTheRoleAndThePersonalLimit()
        {
            var machines = _standIns.Container.Resolve<IMachinesService>();

            await _standIns.SignIn("personal@example.com", "Personal-pass1", "222222");
            // LoadMyDesktops takes the role as an argument, so it must be passed the role of
            // whoever is signed in now.
            var personal = (await machines.LoadMyDesktops(ApplicationContext.Instance.UserRole)).ToList();
            // The expected order puts ZETA, the only active machine, first, ahead of ALPHA and
            // BETA.
            Assert.Equal(new[] { "ZETA", "ALPHA", "BETA" }, personal.Select(m => m.MachineName));
            Assert.Equal(new[] { true, false, false }, personal.Select(m => m.IsActive));

            await _standIns.SignIn("user@example.com", "User-pass1", "111111");
            // A customer user and a tech user each get exactly one machine; Single throws if the
            // count differs.
            Assert.Equal("OFFICE-PC", (await machines.LoadMyDesktops(ApplicationContext.Instance.UserRole)).Single().MachineName);

            await _standIns.SignIn("tech@example.com", "Tech-pass1", "444444");
            Assert.Equal("MSP-DESK", (await machines.LoadMyDesktops(ApplicationContext.Instance.UserRole)).Single().MachineName);
        }

        [Fact]
        public async Task CustomerMachinesAndAppListsOfATechUser()
        {
            await _standIns.SignIn("tech@example.com", "Tech-pass1", "444444");
            Assert.True(await _users.CanHaveCustomerMachinesAsync());

            var customerMachines = (await _standIns.Container.Resolve<IMachinesService>().LoadCustomerDesktops()).ToList();
            Assert.Equal(new[] { "SRV-A", "SRV-B" }, customerMachines.Select(m => m.MachineName));
            // The second customer machine is checked field by field: a server with 4 assigned
            // users, 2 groups and its IP address.
            Assert.Equal((true, 4, 2, "10.0.3.2"), (customerMachines[1].IsServer, customerMachines[1].AssignedUserCount, customerMachines[1].AssignedGroupCount, customerMachines[1].IpAddress));

            var app = (await _standIns.Container.Resolve<IPublishedAppsService>().LoadCustomerApplications()).Single();
            Assert.Equal(("Ledger", "Customer pool", "customer.example", 4), (app.Name, app.PooledGroupName, app.DomainName, app.NumberOfUsers));
            // The app icon is compared as bytes decoded from base64, so the service hands the icon
            // over as decoded bytes.
            Assert.Equal(Convert.FromBase64String("R0lGODlh"), app.Icon);
        }

        [Fact]
        public async Task AssignedAppsAndThePaneRuleOfAUser()
        {
            await _standIns.SignIn("user@example.com", "User-pass1", "111111");
            Assert.False(await _users.CanHaveCustomerMachinesAsync());

            var app = (await _standIns.Container.Resolve<IPublishedAppsService>().LoadAssignedApplications()).Single();
            Assert.Equal(("Paint", "Office pool"), (app.Name, app.PooledGroupName));
            Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), app.Icon);

            await _standIns.SignIn("personal@example.com", "Personal-pass1", "222222");
            // An app whose icon is absent has a null Icon, not an empty array.
            Assert.Null((await _standIns.Container.Resolve<IPublishedAppsService>().LoadAssignedApplications()).Single().Icon);
        }

        [Fact]
        public async Task AnAppSessionOpensTheRdpClientWithRemoteAppLines()
        {
            await _standIns.SignIn("user@example.com", "User-pass1", "111111");
            var apps = _standIns.Container.Resolve<IPublishedAppsService>();

            await apps.StartRdpSession((await apps.LoadAssignedApplications()).Single());

            // WaitForRdpClient blocks until the fixture has seen the RDP client start. It returns
            // the RDP file text and the reply the fixture read back.
            var (rdpFile, reply) = _standIns.WaitForRdpClient();
            Assert.Equal("rdp-client-hello", reply);
            Assert.Contains("username:s:user@example.com\r\n", rdpFile);
            // Each setting is matched with its trailing CRLF so that a longer value cannot match
            // as a prefix. App sessions add the remoteapplicationprogram line; machine sessions
            // must not have any remoteapplication line.
            Assert.Contains("remoteapplicationprogram:s:||Paint\r\n", rdpFile);
        }

        [Fact]
        public async Task AMachineSessionOpensTheRdpClientOnTheTunnel()
        {
            await _standIns.SignIn("personal@example.com", "Personal-pass1", "222222");
            var machines = _standIns.Container.Resolve<IMachinesService>();

            await machines.StartRdpSession((await machines.LoadMyDesktops(ApplicationContext.Instance.UserRole)).First());

            var (rdpFile, reply) = _standIns.WaitForRdpClient();
            Assert.Equal("rdp-client-hello", reply);
            Assert.Contains("username:s:personal@example.com\r\n", rdpFile);
            Assert.DoesNotContain("remoteapplication", rdpFile);
        }

        [Fact]
        public async Task ARapidSecondConnectIsRefused()
        {
            await _standIns.SignIn("tech@example.com", "Tech-pass1", "444444");
            var machinesApi = _standIns.Container.Resolve<IMachinesApiService>();
            // GetConnectorUri expects the password already passed through SecureEncrypt.
            var password = await machinesApi.SecureEncrypt("Tech-pass1");

            await machinesApi.GetConnectorUri(Guid.NewGuid(), "tech@example.com", password);
            // The second call uses a different machine id and is still refused, so the limit on
            // quick repeat connects applies to the user, not to one machine.
            await Assert.ThrowsAsync<RapidClicksNotAcceptableException>(() => machinesApi.GetConnectorUri(Guid.NewGuid(), "tech@example.com", password));
        }

        /// <summary>
        /// Counts how many SessionExpired events the session manager raises while action runs. The
        /// handler is removed in finally so it never outlives the call on the shared container. If
        /// action throws, the exception propagates and no count is returned.
        /// </summary>
        private async Task<int> SessionExpiriesDuring(Func<Task> action)
        {
            var sessionManager = _standIns.Container.Resolve<ISessionManager>();
            var expired = 0;
            EventHandler onExpired = (sender, args) => expired++;
            sessionManager.SessionExpired += onExpired;
            try
            {
                await action();
                return expired;
            }
            finally
            {
                sessionManager.SessionExpired -= onExpired;
            }
        }

        [Fact]
        public async Task AnExpiredSessionRaisesSessionExpiredAndClearsTheCookies()
        {
            await _standIns.SignIn("user@example.com", "User-pass1", "111111");

            var expired = await SessionExpiriesDuring(async () =>
            {
                (await _standIns.Service.PostAsync("test/expire-sessions", null)).EnsureSuccessStatusCode();
                // ThrowsAsync<Exception> requires the thrown type to be exactly Exception, not a
                // subclass.
                await Assert.ThrowsAsync<Exception>(() => _standIns.Container.Resolve<IMachinesService>().LoadMyDesktops(Roles.CustomerUser));
            });

            // Exactly one expiry event is raised for the failed call.
            Assert.Equal(1, expired);
            // The cast only works because the resolved ISessionManager is an HttpClientHandler.
            // That lets the test inspect the cookies it sends.
            var handler = (HttpClientHandler)_standIns.Container.Resolve<ISessionManager>();
            Assert.Empty(handler.CookieContainer.GetCookies(new Uri(AppConstants.BaseUrl)));

            // The sign-in page, answered with 200 once the session has ended, counts as expiry too.
            var signInPage = await SessionExpiriesDuring(async () => Assert.Equal(HttpStatusCode.Unauthorized,
                (await _standIns.Container.Resolve<HttpClientProvider>().Client.GetAsync("appLogin")).StatusCode));
            // One GET to the sign-in page after the session ended raises exactly one expiry and is
            // reported to the caller as 401.
            Assert.Equal(1, signInPage);
        }

        [Fact]
        public async Task LogoutFlushesTheContextAndEndsTheSession()
        {
            await _standIns.SignIn("user@example.com", "User-pass1", "111111");

            var expired = await SessionExpiriesDuring(() =>
            {
                _users.LogoutUser();
                return Task.CompletedTask;
            });

            // Logout resets UserName to an empty string rather than null and clears UserInfo. At
            // least one expiry event is expected, since logout may raise more than one.
            Assert.Equal("", ApplicationContext.Instance.UserName);
            Assert.Null(ApplicationContext.Instance.UserInfo);
            Assert.True(expired >= 1);
            // With no signed-in user, accepting the license agreement returns false instead of
            // throwing.
            Assert.False(await _users.AcceptLicenseAgreementAsync());
        }

        [Fact]
        public async Task AcceptingTheEulaIsStoredForTheUser()
        {
            await _standIns.SignIn("personal@example.com", "Personal-pass1", "222222");
            Assert.True(await _users.AcceptLicenseAgreementAsync());
            // Acceptance is re-read from the server through GetUserInfoAsync, which shows it was
            // stored for the user and not only held locally.
            Assert.True((await _standIns.Container.Resolve<ILoginApiService>().GetUserInfoAsync()).IsEulaAccepted);
        }
    }
}
