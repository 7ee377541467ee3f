/*
 * Tests MfaReceiver against the web service. A pushed code completes the wait and can be used to
 * sign in, a wait with no push ends by timeout or by Cancel, and an unknown login raises the
 * service's error. Each test gets a new receiver built on the container's user service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Exceptions;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.User;
using Infrustucture.Mfa;
using Unity;
using Xunit;

namespace Connector.Tests
{
    [Collection("stand-ins")]
    public class MfaTests
    {
        private readonly StandIns _standIns;
        private readonly MfaReceiver _receiver;

        public MfaTests(StandIns standIns)
        {
            _standIns = standIns;
            _receiver = new MfaReceiver(standIns.Container.Resolve<IUserService>());
        }

        [Fact]
        public async Task APushedCodeCompletesTheReceiverAndSignsIn()
        {
            string code = null;
            // The callback gets the pushed code before the status is returned, so code is set by
            // the time it is checked.
            var status = await _receiver.StartAsync("personal@example.com", received => code = received, TimeSpan.FromSeconds(30));

            Assert.Equal(MfaReceiver.Status.Completed, status);
            Assert.Matches("^[0-9]{6}$", code);
            // The code is then used for a sign-in, and the signed-in email is read from the
            // application context.
            await _standIns.SignIn("personal@example.com", "Personal-pass1", code);
            Assert.Equal("personal@example.com", ApplicationContext.Instance.UserInfo.Email);
        }

        [Fact]
        public async Task WithoutAPushTheReceiverTimesOutOrIsCanceled()
        {
            // No code is pushed for this account, so a three second timeout ends with Timeout.
            Assert.Equal(MfaReceiver.Status.Timeout, await _receiver.StartAsync("free@example.com", _ => { }, TimeSpan.FromSeconds(3)));

            // The count is taken first so that the wait below can spot the new registration made
            // by this call.
            var registrations = _standIns.Records().Count(r => (string)r["kind"] == "registerClient");
            var waiting = _receiver.StartAsync("free@example.com", _ => { }, TimeSpan.FromSeconds(30));
            // Cancel is only called after the receiver has registered, so the cancel hits an
            // active wait rather than one that has not begun.
            StandIns.WaitFor(() => _standIns.Records().Count(r => (string)r["kind"] == "registerClient") > registrations);
            _receiver.Cancel();
            Assert.Equal(MfaReceiver.Status.Canceled, await waiting);
        }

        [Fact]
        public async Task AnUnknownLoginSurfacesTheServiceError()
        {
            // The error comes from StartAsync itself rather than as a returned status.
            await Assert.ThrowsAsync<LoginException>(() => _receiver.StartAsync("nobody@example.com", _ => { }, TimeSpan.FromSeconds(30)));
        }
    }
}
