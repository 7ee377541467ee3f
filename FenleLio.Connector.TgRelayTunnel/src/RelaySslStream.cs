using System;
using System.IO;
using System.Net.Security;
using System.Threading;
using FenleLio.Connector.Common.Relay;

namespace FenleLio.Connector.TgRelay.Tunnel
{
    /// <summary>
    /// The TLS stream to the relay, whose BeginRead waits without holding a thread. It begins
    /// SslStream's ReadAsync, which on Mono reads asynchronously where SslStream's Read does not.
    /// </summary>
    internal class RelaySslStream : SslStream
    {
        public RelaySslStream(Stream innerStream, bool leaveInnerStreamOpen, RemoteCertificateValidationCallback userCertificateValidationCallback,
            LocalCertificateSelectionCallback userCertificateSelectionCallback)
            : base(innerStream, leaveInnerStreamOpen, userCertificateValidationCallback, userCertificateSelectionCallback)
        {
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) =>
            AsyncRead.Begin(ReadAsync(buffer, offset, count, CancellationToken.None), callback, state);

        public override int EndRead(IAsyncResult asyncResult) => AsyncRead.End(asyncResult);
    }
}
