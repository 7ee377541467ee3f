/*
 * Runs one MFA sign-in attempt: it opens a hub, validates the login, registers the user's id with
 * the hub, asks the server to send the notification, and waits until a code arrives, the timeout
 * passes or Cancel is called. The three outcomes race to set one TaskCompletionSource, and the
 * first result set wins.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FenleLio.WindowsConnector.Application.User;
using FenleLio.WindowsConnector.Infrastructure.SignalR;

namespace Infrustucture.Mfa
{
    public class MfaReceiver
    {
        public enum Status
        {
            Completed,
            Timeout,
            Canceled
        }
        private TaskCompletionSource<Status> _requestMfaCompletionSrc;
        private CancellationTokenSource _authCodeReceivingCancellation;
        private readonly IUserService userService;

        public MfaReceiver(IUserService userService)
        {
            this.userService = userService;
        }

        /// <summary>
        /// With a two-minute timeout, a code arriving after 30 seconds returns Completed; if none
        /// arrives, the method returns Timeout at two minutes. Errors from validation or the hub
        /// are rethrown by the final await.
        /// </summary>
        public async Task<Status> StartAsync(string login, Action<string> onReceived, TimeSpan timeout)
        {
            if (onReceived == null) throw new ArgumentNullException(nameof(onReceived));

            return await Task.Run(async () =>
            {
                // Both fields are replaced on every call, so Cancel acts on the most recent call.
                _requestMfaCompletionSrc = new TaskCompletionSource<Status>();
                _authCodeReceivingCancellation = new CancellationTokenSource(timeout);
                // Nothing ever sets this handle, so the Wait below can only end when the token is
                // canceled, which throws OperationCanceledException.
                var handle = new ManualResetEventSlim();

                Hub hub = null;
                try
                {
                    hub = await Hub.CreateAsync();
                    hub.OnApproveSignIn += code =>
                    {
                        // The result is set before the cancellation, so the Timeout set later in
                        // the catch is ignored.
                        _requestMfaCompletionSrc.TrySetResult(Status.Completed);
                        _authCodeReceivingCancellation.Cancel();
                        onReceived(code);
                    };
                    var result = await userService.PerformSigninValidation(login);
                    await hub.RegisterClient(result.UserId);
                    await userService.SendSigningNotification(result.UserId);
                    
                    handle.Wait(_authCodeReceivingCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    // When the timer fires this records Timeout; after a code or Cancel the result
                    // is already set, so this has no effect.
                    _requestMfaCompletionSrc.TrySetResult(Status.Timeout);
                }
                catch (Exception exception)
                {
                    _authCodeReceivingCancellation.Cancel();
                    _requestMfaCompletionSrc.SetException(exception);
                }
                finally
                {
                    _authCodeReceivingCancellation?.Dispose();
                    // Clearing the field means a later Cancel only reaches the already-completed
                    // task source.
                    _authCodeReceivingCancellation = null;
                    hub?.Dispose();
                }

                return await _requestMfaCompletionSrc.Task;
            });
        }

        public void Cancel()
        {
            _requestMfaCompletionSrc?.TrySetResult(Status.Canceled);
            _authCodeReceivingCancellation?.Cancel();
        }
    }
}
