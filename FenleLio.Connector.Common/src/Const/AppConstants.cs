/*
 * Holds the loopback IPv4 address as a shared constant.
 */
namespace FenleLio.Connector.Common.Const
{
    public static class AppConstants
    {
        public const string LocalHostIpAddress = "127.0.0.1";
    }
}
