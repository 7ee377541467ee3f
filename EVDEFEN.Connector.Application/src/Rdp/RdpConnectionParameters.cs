using System;
using System.Web;

namespace EVDEFEN.Connector.Application.Rdp
{
    /// <summary>
    /// What the connector needs of a connector URI: the query names the connection, the key that
    /// decrypts its credentials, the website host and, for a published app, the app's name.
    /// </summary>
    public class RdpConnectionParameters
    {
        public string ConnectionId { get; set; }
        public string DecryptionKey { get; set; }
        public string WebSiteHost { get; set; }
        public string PublishedAppName { get; set; }

        public static RdpConnectionParameters FromUri(Uri uri)
        {
            var query = HttpUtility.ParseQueryString(uri.Query);
            return new RdpConnectionParameters
            {
                ConnectionId = query["connectionId"],
                DecryptionKey = query["decryptionKey"],
                WebSiteHost = query["webSiteHost"],
                PublishedAppName = query["appName"]
            };
        }
    }
}
