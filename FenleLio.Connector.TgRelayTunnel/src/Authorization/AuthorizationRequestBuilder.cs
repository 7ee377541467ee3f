/*
 * Builds the relay's initialization line: pipe-separated fields holding both GUIDs, ending in a
 * newline.
 */
using System;

namespace FenleLio.Connector.TgRelay.Tunnel.Authorization
{
    internal class AuthorizationRequestBuilder
    {
        internal string Build(Guid hybridConnectionId, Guid userId)
        {
            return string.Format("initialization|connector|{0}|{1}\n", hybridConnectionId, userId);
        }
    }
}
