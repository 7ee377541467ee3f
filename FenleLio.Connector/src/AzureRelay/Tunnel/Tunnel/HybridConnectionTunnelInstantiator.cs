using System.Threading.Tasks;
using FenleLio.Connector.AzureRelay.Tunnel.Authorization;
using FenleLio.Connector.Common;
using FenleLio.Connector.Common.Interfaces;
using System;
using System.Web;

namespace FenleLio.Connector.AzureRelay.Tunnel.Tunnel
{
    public class HybridConnectionTunnelInstantiator : IHybridConnectionTunnelInstantiator
    {
        private readonly IAzureRelayTunnelFactory _relayTunnelFactory;

        public HybridConnectionTunnelInstantiator(IAzureRelayTunnelFactory relayTunnelFactory)
        {
            _relayTunnelFactory = relayTunnelFactory;
        }

        public IAzureRelayTunnel CreateTunnel(int port, string connectionId, string relayNameSpace, string relayManagementKeyName, string relayManagementKey)
        {
            var relayResourceUri = "sb://" + relayNameSpace + "/" + connectionId;
            var relayAuthToken = AzureRelayTokenProvider.GetSasToken(relayResourceUri, relayManagementKeyName, relayManagementKey);
            var relayTunnel = _relayTunnelFactory.CreateTunnel();
            // LongRunning asks for a dedicated thread, since ConnectRelayClientAndRdpSocket keeps
            // blocking in its accept loop.
            var relayClientAndRdpSocketTask = Task.Factory.StartNew<IRelayTerminatable>(state =>
            {
                ((IAzureRelayTunnel)state).ConnectRelayClientAndRdpSocket(port, new Uri(relayResourceUri + "?sb-hc-token=" + HttpUtility.UrlEncode(relayAuthToken)));
                return (IRelayTerminatable)state;
            }, relayTunnel, TaskCreationOptions.LongRunning);

            relayClientAndRdpSocketTask.ContinueWith(tsk => { tsk.Result.Terminate(); });
            relayClientAndRdpSocketTask.ContinueWith(
                task => LogHelper.LogError(task.Exception, "Azure Relay error"),
                TaskContinuationOptions.OnlyOnFaulted
            );

            return relayTunnel;
        }
    }
}
