namespace EVDEFEN.Connector.Application.Context
{
    /// <summary>
    /// The published app of the RDP session being prepared; none means a full desktop.
    /// </summary>
    public static class RdpSessionConfigurationContext
    {
        public static string PublishedAppName { get; private set; }

        public static void Init(string publishedAppName)
        {
            PublishedAppName = publishedAppName;
        }

        public static void Stash()
        {
            PublishedAppName = null;
        }
    }
}
