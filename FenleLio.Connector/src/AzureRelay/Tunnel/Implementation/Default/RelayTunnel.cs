/*
 * Forwards local TCP connections through a Hybrid Connection using ClientWebSocket.
 * ConnectRelayClientAndRdpSocket listens on loopback, and for each accepted client it opens a
 * relay socket with retries and starts two read loops, relay to local and local to relay. Each
 * loop has its own state object and uses OnDataReceive as the callback. Each read re-arms itself
 * until end of stream or an error, either of which disposes that state and marks the tunnel
 * Closed. Terminate stops the listener and closes every tracked client and relay socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using FenleLio.Connector.AzureRelay.Tunnel.Tunnel;
using FenleLio.Connector.Common;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Exceptions;

namespace FenleLio.Connector.AzureRelay.Tunnel.Implementation.Default
{
    internal class RelayTunnel : IAzureRelayTunnel
    {
        /// <summary>
        /// Set by ConnectRelayClientAndRdpSocket and null before that, which is why Terminate uses
        /// a null check.
        /// </summary>
        private TcpListener _server;
        private readonly ConcurrentBag<Socket> _localClients = new ConcurrentBag<Socket>();
        private readonly ConcurrentBag<ClientWebSocket> _remoteClients = new ConcurrentBag<ClientWebSocket>();

        /// <summary>
        /// One value for all connections of this tunnel, so any single connection ending sets it to
        /// Closed.
        /// </summary>
        public RelayTunnelState TunnelState { get; private set; }

        public void ConnectRelayClientAndRdpSocket(int localPort, Uri relayUri)
        {
            _server = new TcpListener(new IPEndPoint(IPAddress.Loopback, localPort));
            _server.Start();

            TunnelState = RelayTunnelState.Active;
            // The loop has no exit of its own; it ends only when AcceptTcpClient throws, for
            // example after Terminate stops the listener.
            while (true)
            {
                var localTcpClient = _server.AcceptTcpClient();

                _localClients.Add(localTcpClient.Client);

                // Blocks the accept thread until the relay connects or every retry fails, so later
                // clients wait in the meantime.
                var remoteStream = CreateConnection(relayUri);
                StartReadingFromRelay(remoteStream, localTcpClient.GetStream());

                var state = new RdpSocketState(localTcpClient.GetStream(), remoteStream);
                localTcpClient.Client.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, OnDataReceive, state);
           }
        }

        private void StartReadingFromRelay(Stream relayStream, Stream sourceStream)
        {
            var state = new RdpSocketState(relayStream, sourceStream);
            relayStream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnDataReceive, state);
        }

        private void OnDataReceive(IAsyncResult result)
        {
            RdpSocketState socketState = (RdpSocketState)result.AsyncState;

            try
            {
                int nBytes = socketState.SourceStream.EndRead(result);

                // Zero bytes means the source reached end of stream. The synchronous Write
                // finishes with the buffer before the next read refills it, so one buffer per
                // direction suffices.
                if (nBytes > 0)
                {
                    // RelayWatchdog is static, so traffic on any connection counts as activity,
                    // and one connection ending marks it terminated for all.
                    RelayWatchdog.Reset();
                    socketState.DestinationStream.Write(socketState.Buffer, 0, nBytes);

                    socketState.SourceStream.BeginRead(
                        socketState.Buffer,
                        0,
                        socketState.Buffer.Length,
                        OnDataReceive,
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

        private WebSocketStream CreateConnection(Uri endpoint)
        {
            Exception lastException = null;
            // The loop runs 51 attempts (i from 0 to 50). Each attempt gets 2.5 s to connect, with
            // 0.5 s between attempts, so an unreachable relay is given up after about 152.5 s at
            // most.
            const int retries = 50;
            var exceptions = new Dictionary<Type, Exception>();

            for(int i = 0; i <= retries; i++)
            {
                // A new socket is made for each attempt, and the one that failed is disposed in
                // the catch.
                var remoteClient = new ClientWebSocket();
                try
                {
                    remoteClient.Options.KeepAliveInterval = HybridConnectionConstants.KeepAliveInterval;
                    remoteClient.Options.SetBuffer(65536, 65536);

                    var clientUri = HybridConnectionUtility.BuildUri(endpoint.Host, endpoint.Port, endpoint.AbsolutePath, endpoint.Query, "connect", Guid.NewGuid().ToString());
                    remoteClient.ConnectAsync(clientUri, new CancellationTokenSource(2500).Token).GetAwaiter().GetResult();

                    _remoteClients.Add(remoteClient);
                    return new WebSocketStream(remoteClient);
                }
                catch (Exception e)
                {
                    remoteClient.Dispose();
                    // Only the latest exception of each type is kept, so the final error lists
                    // distinct kinds of failure rather than every attempt.
                    exceptions[e.GetType()] = e;
                    lastException = e;
                    if (i == retries)
                    {
                        TunnelState = RelayTunnelState.Closed;
                        throw new RelayConnectionException("Couldn't connect to tunnel", exceptions.Values);
                    }
                    Thread.Sleep(500);
                }
            }

            throw lastException;
        }

        public void Terminate()
        {
            TunnelState = RelayTunnelState.Closed;
            _server?.Stop();
            foreach (var localClient in _localClients)
                localClient.Close();
            foreach (var remoteClient in _remoteClients)
                remoteClient.Dispose();
        }
    }
}
