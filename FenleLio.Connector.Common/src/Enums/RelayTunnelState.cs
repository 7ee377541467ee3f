/*
 * Lists the states a relay tunnel reports, with Unset as the default value.
 */
namespace FenleLio.Connector.Common.Enums
{
    public enum RelayTunnelState
    {
        Unset,
        Active,
        Closed
    }
}
