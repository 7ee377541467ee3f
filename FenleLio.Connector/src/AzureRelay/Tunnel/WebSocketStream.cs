/*
 * Lets stream-based copying code run over a ClientWebSocket. Each write sends one complete binary
 * message. Each read takes up to count bytes of whatever arrives next, so message boundaries are
 * not kept, and a message larger than the buffer arrives over several reads. The synchronous and
 * APM members route through ReadAsync or block on SendAsync.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using FenleLio.Connector.Common.Relay;

namespace FenleLio.Connector.AzureRelay.Tunnel
{
    /// <summary>
    /// A stream over a connected WebSocket: reads receive binary messages, writes send them. A read
    /// returns 0 once the other side has closed.
    /// </summary>
    public class WebSocketStream : Stream
    {
        private readonly ClientWebSocket _webSocket;

        public WebSocketStream(ClientWebSocket webSocket)
        {
            _webSocket = webSocket;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Any state other than Open reads as end of stream without calling ReceiveAsync,
            // including closing or closed sockets.
            if (_webSocket.State != WebSocketState.Open)
                return 0;

            var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, count), cancellationToken);
            // A Close frame also gives 0, which ends a CopyTo loop.
            return result.MessageType == WebSocketMessageType.Close ? 0 : result.Count;
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) =>
            AsyncRead.Begin(ReadAsync(buffer, offset, count, CancellationToken.None), callback, state);

        public override int EndRead(IAsyncResult asyncResult) => AsyncRead.End(asyncResult);

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Blocks until the send completes. endOfMessage is true, so every call is one whole
            // message.
            _webSocket.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, CancellationToken.None)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Nothing is buffered, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Disposing the stream disposes the socket it wraps.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _webSocket.Dispose();
            base.Dispose(disposing);
        }
    }
}
