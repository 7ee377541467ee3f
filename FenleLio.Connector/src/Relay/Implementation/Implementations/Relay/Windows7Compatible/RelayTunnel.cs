/*
 * Forwards local TCP connections through a Hybrid Connection using websocket-sharp. For each
 * client accepted on loopback it connects one relay WebSocket. Relay-to-local traffic runs in that
 * socket's OnMessage handler, and local-to-relay traffic runs as a read loop in
 * OnDataReceiveFromRdp. Either side ending closes that connection and marks the tunnel Closed, and
 * Terminate stops the listener and closes everything tracked.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FenleLio.Connector.Common;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Interfaces;
using FenleLio.Connector.AzureRelay.Tunnel;
using WebSocketSharp;
using FenleLio.Connector.AzureRelay.Tunnel.Tunnel;
using FenleLio.Connector.AzureRelay.Tunnel.Implementation.Windows7Compatible;

namespace FenleLio.Connector.Relay.Implementation.Implementations.Relay.Windows7Compatible
{
    internal class RelayTunnel : IAzureRelayTunnel
    {
        private TcpListener _server;
        private readonly ConcurrentBag<System.Net.Sockets.Socket> _localClients = new ConcurrentBag<System.Net.Sockets.Socket>();
        private readonly ConcurrentBag<WebSocket> _relayConnections = new ConcurrentBag<WebSocket>();
        public RelayTunnelState TunnelState { get; private set; }

        public void ConnectRelayClientAndRdpSocket(int localPort, Uri relayUri)
        {
            _server = new TcpListener(new IPEndPoint(IPAddress.Loopback, localPort));
            _server.Start();

            TunnelState = RelayTunnelState.Active;
            // The loop ends only when AcceptTcpClient throws, for instance once Terminate has
            // stopped the listener.
            while (true)
            {
                var localTcpClient = _server.AcceptTcpClient();
                // Every client and relay connection is kept, so Terminate closes them all.
                _localClients.Add(localTcpClient.Client);

                // There are no retries here; each client gets a single Connect call.
                var relayConnection = PrepareHybridConnectionWebSocket(relayUri, localTcpClient.Client);
                _relayConnections.Add(relayConnection);
                var state = new RdpSocketState(localTcpClient.GetStream(), relayConnection);
                localTcpClient.Client.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, OnDataReceiveFromRdp, state);
           }
        }

        private void OnDataReceiveFromRdp(IAsyncResult result)
        {
            RdpSocketState socketState = (RdpSocketState)result.AsyncState;

            try
            {
                int nBytes = socketState.SourceStream.EndRead(result);

                // The IsAlive check stops forwarding once the relay socket has closed, including
                // when the OnMessage handler closed it.
                if (nBytes > 0 && socketState.DestinationStream.IsAlive)
                {
                    RelayWatchdog.Reset();
                    // WebSocket.Send takes a whole array with no length argument, so exactly
                    // nBytes are copied out of the larger reused buffer.
                    var buffer = new byte[nBytes];
                    Array.Copy(socketState.Buffer, 0, buffer, 0, nBytes);
                    socketState.DestinationStream.Send(buffer);

                    socketState.SourceStream.BeginRead(
                        socketState.Buffer,
                        0,
                        socketState.Buffer.Length,
                        OnDataReceiveFromRdp,
                        socketState);
                }
                else
                {
                    RelayWatchdog.ConnectionTerminated();
                    TunnelState = RelayTunnelState.Closed;
                    socketState.Dispose();
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(e);
                socketState.Dispose();
                TunnelState = RelayTunnelState.Closed;
            }
        }

        private WebSocket PrepareHybridConnectionWebSocket(Uri endpoint, System.Net.Sockets.Socket rdpSocket)
        {
            // Each client gets a fresh GUID as its sb-hc-id, so every relay connection carries its
            // own id.
            Uri clientUri = HybridConnectionUtility.BuildUri(endpoint.Host, endpoint.Port, endpoint.AbsolutePath, endpoint.Query, "connect", Guid.NewGuid().ToString());

            WebSocket ws = new WebSocket(clientUri.AbsoluteUri);
            // websocket-sharp offers only SSL 3 and TLS 1.0 by default, which the relay refuses.
            ws.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
            // Connect is synchronous, and the message handler is attached only after it returns.
            ws.Connect();

            ws.OnMessage += (sender, e) =>
            {
                // close connection, if Cloud terminated remote connection
                if (e.RawData.Length == 0 || !rdpSocket.Connected)
                {
                    ws.Close();
                    // TunnelState is one value for the whole tunnel, so one connection ending
                    // marks it Closed even while others still run.
                    TunnelState = RelayTunnelState.Closed;
                    return;
                }

                // receive message and resend to rdp
                rdpSocket.Send(e.RawData);
            };

            return ws;
        }

        public void Terminate()
        {
            TunnelState = RelayTunnelState.Closed;
            _server?.Stop();
            foreach (var localClient in _localClients)
                localClient.Close();
            foreach (var relayConnection in _relayConnections)
                relayConnection.Close();
        }
    }
}
