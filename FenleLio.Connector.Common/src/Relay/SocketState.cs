/*
 * Pairs a source stream and a destination with an 8 KB transfer buffer, and owns both: disposing
 * the state disposes them.
 */
using System;
using System.IO;

namespace FenleLio.Connector.Common.Relay
{
    internal class SocketState<TDestinationStream> : IDisposable where TDestinationStream : IDisposable
    {
        public byte[] Buffer { get; }
        public Stream SourceStream { get; }
        public TDestinationStream DestinationStream { get; }

        public SocketState(Stream source, TDestinationStream destination)
        {
            SourceStream = source;
            DestinationStream = destination;
            Buffer = new byte[8192];
        }
        /// <summary>
        /// Virtual so derived states can release more resources.
        /// </summary>
        public virtual void Dispose()
        {
            SourceStream.Dispose(); 
            DestinationStream.Dispose();
        }
    }
}
