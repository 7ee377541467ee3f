/*
 * Builds the wss URI that opens a Hybrid Connection client socket. The path gets a leading slash
 * and the "/$hc" prefix, and the existing query is kept with the sb-hc-action and sb-hc-id pairs
 * appended after it.
 */
using System;
using System.Text;

namespace FenleLio.Connector.AzureRelay.Tunnel
{
    /// <summary>
    /// Provides utility methods for assisting in building URIs
    /// for Hybrid Connections and performing common operations.
    /// </summary>
    public static class HybridConnectionUtility
    {
        public static Uri BuildUri(string host, int port, string path, string query, string action, string id)
        {
            if (!path.StartsWith("/", StringComparison.Ordinal))
            {
                path = "/" + path;
            }

            query = BuildQueryString(query, action, id);

            UriBuilder ub = new UriBuilder
            {
                Scheme = "wss",
                Host = host,
                Port = port,
                Path = "/$hc" + path,
                Query = query
            };
            return ub.Uri;
        }

        static string BuildQueryString(string existingQueryString, string action, string id)
        {
            // The query's Length is read before the empty check, so it must be non-null, though it
            // may be empty; the extra 80 characters leave room for the two appended pairs.
            var queryString = new StringBuilder(existingQueryString.Length + 80);
            if (!string.IsNullOrEmpty(existingQueryString))
            {
                // UriBuilder adds its own leading '?', so keeping this one would double it; a
                // query of just "?" trims to empty and gets no '&'.
                existingQueryString = existingQueryString.TrimStart('?');
                queryString.Append(existingQueryString);
                if (queryString.Length > 0)
                {
                    queryString.Append("&");
                }
            }
            queryString
                .Append("sb-hc-action").Append('=').Append(action)
                .Append('&')
                .Append("sb-hc-id").Append('=').Append(id);
            return queryString.ToString();
        }
    }
}
