/*
 * Finds the first local TCP port, counting up from a start value, that no active listener uses.
 */
using System.Linq;
using System.Net.NetworkInformation;
using FenleLio.Connector.Common.Interfaces;

namespace FenleLio.Connector.Common.LocalTcpPort
{
    public class LocalRdpPortSelector : IRdpPortSelector
    {
        private const int StartFrom = 1000;

        public int GetAvailablePort(int? startFrom = StartFrom)
        {
            startFrom ??= StartFrom;

            // The listener list is read once, before the loop; with listeners on 1000 and 1001 and
            // no start given, the loop returns 1002.
            var ipEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

            while (true)
            {
                if (ipEndPoints.Any(ipEndPoint => ipEndPoint.Port == startFrom))
                {
                    startFrom++;
                }
                else
                {
                    return (int) startFrom;
                }
            }
        }
    }
}
