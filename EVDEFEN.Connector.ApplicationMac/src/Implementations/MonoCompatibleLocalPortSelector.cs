/*
 * Finds a free loopback TCP port by scanning upward from a starting number. A port that accepts a
 * connection is treated as taken, and the first port that refuses one is returned.
 */
using System.Net;
using System.Net.Sockets;
using FenleLio.Connector.Common.Interfaces;

namespace EVDEFEN.Connector.ApplicationMac.Implementations
{
    public class MonoCompatibleLocalPortSelector : IRdpPortSelector
    {
        private const string HostIp = "127.0.0.1";

        public int GetAvailablePort(int? startFrom = 1000)
        {
            int freePort;
            // The loop has no end condition, so it exits only through the catch.
            for (var port = startFrom.Value; ; ++port)
            {
                freePort = port;
                try
                {
                    IPAddress[] addrs = Dns.GetHostAddresses(HostIp);
                    using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                        s.Connect(addrs[0], freePort);
                }
                catch
                {
                    // If a listener holds only 43000, a start of 43000 connects and moves on. The
                    // connect to 43001 then throws, so 43001 is returned.
                    break;
                }
            }

            return freePort;
        }
    }
}
