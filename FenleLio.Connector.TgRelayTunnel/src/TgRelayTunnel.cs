/*
 * Listens on a local endpoint and forwards each accepted connection to a remote relay over TLS,
 * pumping bytes both ways. Start blocks in an accept loop. For each client, ConnectToRemote dials
 * the relay with retries, pins the relay certificate's SHA-1 hash, starts the relay-to-local read,
 * and returns the TLS stream. Start then sends the authorization line and begins the
 * local-to-relay read. Both callbacks re-arm their own reads and refresh the activity timestamp
 * that TunnelState compares with the inactivity limit. Terminate stops the listener and closes the
 * latest socket pair, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using FenleLio.Connector.Common;
using FenleLio.Connector.Common.Enums;
using FenleLio.Connector.Common.Interfaces;
using FenleLio.Connector.TgRelay.Tunnel.Authorization;
using FenleLio.Connector.TgRelay.Tunnel.Dto;

namespace FenleLio.Connector.TgRelay.Tunnel
{
    public class TgRelayTunnel : IRelayTunnel, IRelayTerminatable
    {
        /// <summary>
        /// Three minutes; TunnelState reports Closed once the last recorded activity is older than
        /// this.
        /// </summary>
        private const int TIME_SPAN_OF_TOLERATED_INACTIVITY_WITHIN_TUNNEL_IN_SECONDS = 180;
        /// <summary>
        /// The settings of this tunnel's Start call; the certificate callback reads the fingerprint
        /// from here.
        /// </summary>
        private TunnelSettings _settings;
        /// <summary>
        /// Starts at construction time, so a new tunnel reports Active for its first three minutes.
        /// </summary>
        private DateTime _lastRecordedActivity = DateTime.Now;
        /// <summary>
        /// Volatile because Terminate runs on another thread while Start's loop reads this flag
        /// after an accept fails.
        /// </summary>
        private volatile bool _terminated;
        private TcpListener _server;

        /// <summary>
        /// Only the most recent connection's sockets are kept; each accept overwrites them, so
        /// Terminate closes just the last pair.
        /// </summary>
        private Socket _localClient;
        private Socket _remoteClient;

        /// <summary>
        /// For example, 181 seconds after the last forwarded chunk or connect attempt, this reports
        /// Closed.
        /// </summary>
        public RelayTunnelState TunnelState
        {
            get
            {
                // Terminate sets the timestamp to DateTime.MinValue, so after it this test always
                // reports Closed.
                if ((DateTime.Now - _lastRecordedActivity).TotalSeconds > TIME_SPAN_OF_TOLERATED_INACTIVITY_WITHIN_TUNNEL_IN_SECONDS)
                {
                    return RelayTunnelState.Closed;
                }

                return RelayTunnelState.Active;
            }
        }

        /// <summary>
        /// Blocks the caller: accepts local connections one after another until Terminate, or an
        /// error that is neither a socket nor an authentication error, ends the loop.
        /// </summary>
        public void Start(TunnelSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            _settings = settings;
            _server = new TcpListener(_settings.LocalEndpoint);
            _server.Start();

            while (true)
            {
                // Fresh for each connection, so a failure closes only that connection.
                TcpClient client = null;
                SslStream remoteStream = null;
                try
                {
                    client = _server.AcceptTcpClient();

                    var networkStream = client.GetStream();
                    // Kept so Terminate can close the local side of this connection.
                    _localClient = client.Client; 

                    remoteStream = ConnectToRemote(_settings.RemoteEndpoint, networkStream);

                    // The line goes out after the TLS handshake and before any local bytes are
                    // forwarded, since the local read only starts below.
                    SendAuthMessage(remoteStream, _settings.HybridConnectionId, _settings.UserId);

                    var state = new RdpSocketState(networkStream, remoteStream);

                    // Returns at once; pumping continues on callback threads while the loop goes
                    // back to accepting.
                    client.Client.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                        OnDataReceiveFromRdpSession, state);
                }
                catch (AuthenticationException e)
                {
                    LogHelper.LogError(e);
                    // Raised by a failed TLS handshake, after both the accepted client and
                    // _remoteClient are assigned; the loop then keeps accepting.
                    client.Close();
                    _remoteClient.Close();
                }
                catch (SocketException e)
                {
                    LogHelper.LogError(e);

                    // Cleanup is best effort: client or remoteStream may still be null depending
                    // on which step failed, and whatever that throws is swallowed.
                    try
                    {
                        client.Client.Close();
                        client.Close();
                        remoteStream.Close();
                    }
                    catch
                    {
                    }

                    // Terminate stops the listener, which fails the accept; the loop ends there.
                    if (_terminated)
                    {
                        break;
                    }

                    // Reached when the relay connect exhausted its retries; the listener is
                    // restarted and the loop accepts again.
                    _server.Stop();
                    _server.Start();
                }
                catch (Exception e)
                {
                    // Any other error, such as an IOException while writing the authorization
                    // line, ends Start; the listener is not stopped here.
                    LogHelper.LogError(e);
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the line in one UTF-8 write; with GUIDs in default format it is 99 ASCII bytes.
        /// </summary>
        private static void SendAuthMessage(Stream stream, Guid hybridConnectionId, Guid userId)
        {
            var authBuilder = new AuthorizationRequestBuilder();
            var authMessage = authBuilder.Build(hybridConnectionId, userId);
            var authMessageBuffer = Encoding.UTF8.GetBytes(authMessage);

            stream.Write(authMessageBuffer, 0, authMessageBuffer.Length);
        }

        /// <summary>
        /// Connects a keep-alive-enabled client to the relay and wraps it in TLS checked by
        /// ValidateServerCertificate. It starts pumping relay data into sourceStream, then returns
        /// the TLS stream for the opposite direction.
        /// </summary>
        private SslStream ConnectToRemote(IPEndPoint remoteEndpoint, Stream sourceStream)
        {
            var client = new TcpClient();

            ConfigureKeepAliveForSession(client);

            var retryCounter = 0;
            while (true)
            {
                // Refreshed on every attempt so retrying keeps the tunnel reported Active.
                _lastRecordedActivity = DateTime.Now;

                try
                {
                    client.Connect(remoteEndpoint);
                }
                catch (SocketException exception)
                {
                    Thread.Sleep(6 * 1000); // 6 seconds
                    // Post-increment: failures see counter values 0 through 20, so the 21st failed
                    // attempt throws, after about 126 seconds of sleeps.
                    if (retryCounter++ >= 20)
                    {
                        client.Close();
                        throw exception;
                    }

                    continue;
                }

                break;
            }
            // Set before the handshake so Terminate and Start's authentication-failure path can
            // close it.
            _remoteClient = client.Client;

            var remoteStream = new RelaySslStream(new NetworkStream(client.Client), false, ValidateServerCertificate, null);
            // Blocks for the handshake; CertAuthority is passed as the target host name, and a
            // failure surfaces in Start as AuthenticationException.
            remoteStream.AuthenticateAsClient(_settings.CertAuthority);

            // The source is the TLS stream and the destination the accepted local stream, the
            // reverse of the pair Start builds.
            var state = new RdpSocketState(remoteStream, sourceStream);

            remoteStream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnDataReceiveFromRelay, state);

            return remoteStream;
        }

        /// <summary>
        /// Fills the three 32-bit fields of the Windows tcp_keepalive structure: enabled, 5000 ms
        /// idle before the first probe, and 5000 ms between probes.
        /// </summary>
        private static void ConfigureKeepAliveForSession(TcpClient client)
        {
            // size is 4, so the buffer is 12 bytes with fields at offsets 0, 4 and 8.
            var size = Marshal.SizeOf((uint)0);
            var keepAliveValues = new byte[size * 3];
            // onOff
            Buffer.BlockCopy(BitConverter.GetBytes((uint)1), 0, keepAliveValues, 0, size);
            // keepalivetime
            Buffer.BlockCopy(BitConverter.GetBytes((uint)5000), 0, keepAliveValues, size,
                size);
            // keepaliveinterval
            Buffer.BlockCopy(BitConverter.GetBytes((uint)5000), 0, keepAliveValues,
                size * 2, size);

            client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
        }

        /// <summary>
        /// Start blocks its caller, so this is called from another thread to end it.
        /// </summary>
        public void Terminate()
        {
            // Must be set before _server.Stop, because the accept failure that Stop causes checks
            // this flag to decide whether to leave the loop.
            _terminated = true;
            _lastRecordedActivity = new DateTime();

            _server?.Stop();
            _localClient?.Close();
            _remoteClient?.Close();
        }

        #region handler methods

        /// <summary>
        /// Carries local-to-relay traffic: the state's source is the accepted local stream and its
        /// destination the TLS stream.
        /// </summary>
        private void OnDataReceiveFromRdpSession(IAsyncResult result)
        {
            var state = (RdpSocketState)result.AsyncState;
            try
            {
                var bytesRead = state.SourceStream.EndRead(result);
                // A zero-byte read means the peer closed; disposing the state closes both streams,
                // which ends the other direction too.
                if (bytesRead > 0)
                {
                    state.DestinationStream.Write(state.Buffer, 0, bytesRead);
                    // The next read starts only after the write returns, so the single buffer is
                    // never filled while still being written out.
                    state.SourceStream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnDataReceiveFromRdpSession, state);

                    _lastRecordedActivity = DateTime.Now;
                }
                else
                {
                    state.Dispose();
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(e); //if an exception will be thrown here, the service will crash.

                state.Dispose();
            }
        }
        /// <summary>
        /// Same loop as OnDataReceiveFromRdpSession but in the relay-to-local direction, started by
        /// ConnectToRemote; each callback re-arms only itself.
        /// </summary>
        private void OnDataReceiveFromRelay(IAsyncResult result)
        {
            var state = (RdpSocketState)result.AsyncState;
            try
            {
                var bytesRead = state.SourceStream.EndRead(result);
                if (bytesRead > 0)
                {
                    state.DestinationStream.Write(state.Buffer, 0, bytesRead);
                    state.SourceStream.BeginRead(state.Buffer, 0, state.Buffer.Length, OnDataReceiveFromRelay, state);

                    _lastRecordedActivity = DateTime.Now;
                }
                else
                {
                    state.Dispose();
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(e); //if an exception will be thrown here, the service will crash.

                state.Dispose();
            }
        }

        #endregion

        #region tls

        /// <summary>
        /// Pins the relay certificate: its SHA-1 hash, as a hex string, must equal
        /// SslCertSha1Fingerprint, ignoring case. A null fingerprint never matches, so the
        /// handshake fails.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (!certificate.GetCertHashString().Equals(_settings.SslCertSha1Fingerprint,
                StringComparison.InvariantCultureIgnoreCase))
                return false;

            return true;
        }

        #endregion
    }
}
