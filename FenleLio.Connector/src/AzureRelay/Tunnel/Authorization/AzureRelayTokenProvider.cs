using System;
using System.Security.Cryptography;
using System.Text;

namespace FenleLio.Connector.AzureRelay.Tunnel.Authorization
{
    public static class AzureRelayTokenProvider
    {
        public static string GetSasToken(string resourceUri, string keyName, string key)
        {
            var expiry = GetExpiry();
            // The signature covers the URL-encoded resource URI and the expiry, separated by a
            // newline.
            string stringToSign = System.Web.HttpUtility.UrlEncode(resourceUri) + "\n" + expiry;
            HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));

            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                           "SharedAccessSignature sr={0}&sig={1}&se={2}&skn={3}",
                           System.Web.HttpUtility.UrlEncode(resourceUri), System.Web.HttpUtility.UrlEncode(signature), expiry, keyName);
        }

        /// <summary>
        /// Returns the expiry as the number of seconds since January 1, 1970 (UTC) plus the expiration period.
        /// Default expiration time period is one hour
        /// </summary>
        static string GetExpiry()
        {
            // Whole seconds since the Unix epoch plus 3600, so a token is valid for one hour; a
            // tunnel opened after that must get a new token.
            return Convert.ToString((int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 3600);    // / One Hour = 3600s
        }
    }
}
