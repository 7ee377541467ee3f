/*
 * Wraps a SignalR client connection to the server's synchronization hub and raises OnApproveSignIn
 * whenever the hub sends a string through "onApproveSignIn". The private constructor means callers
 * must use CreateAsync, which starts the connection before returning.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace FenleLio.WindowsConnector.Infrastructure.SignalR
{
    public class Hub : IDisposable
    {
        public event Action<string> OnApproveSignIn;
        private Hub() 
        {
            _hubConnection = new HubConnection(Common.AppConstants.BaseUrl);
        }
        private const string SignalRHubName = "synchronizationHub";
        private readonly HubConnection _hubConnection;
        private IHubProxy _hubProxy;

        public static async Task<Hub> CreateAsync()
        {
            var result = new Hub();
            await result.InitAsync();
            return result;
        }

        /// <summary>
        /// This relies on _hubProxy having been set by InitAsync, which CreateAsync guarantees.
        /// </summary>
        public async Task RegisterClient(Guid userId)
        {
            await _hubProxy.Invoke("registerClient", userId.ToString());
        }


        private async Task InitAsync()
        {
            // The proxy is created before Start, and the handler is attached to it after the
            // connection is running.
            _hubProxy = _hubConnection.CreateHubProxy(SignalRHubName);
            await _hubConnection.Start();

            _hubProxy.On<string>("onApproveSignIn", OnMfaCodeReceived);
        }

        private void OnMfaCodeReceived(string mfa)
        {
            OnApproveSignIn?.Invoke(mfa);
        }

        /// <summary>
        /// Disposing the connection ends it and stops further OnApproveSignIn events.
        /// </summary>
        public void Dispose()
        {
            _hubConnection?.Dispose();
        }
    }
}
