/*
 * Names the relay kinds, with Unset as the default value.
 */
namespace FenleLio.Connector.Common.Enums
{
    public enum RelayType
    {
        Unset,
        AzureRelay,
        FenleLioRelay
    }
}
