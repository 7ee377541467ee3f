/*
 * Reads key/value settings from a property list once, when the class is first used, and exposes
 * the certificate authority and SHA-1 fingerprint strings stored in it.
 */
using Foundation;

namespace EVDEFEN.Connector.ApplicationMac.Config
{
    public class AppConfig
    {
        private static readonly string PlistConfigPath;
        private static NSDictionary _items;

        /// <summary>
        /// The static constructor loads the dictionary before any property getter can index it.
        /// </summary>
        static AppConfig()
        {
            PlistConfigPath = "AppConfig.plist";
            Init();
        }

        public static string SslCertAuthority =>
            _items["SslCertAuthority"].ToString();

        public static string SslCertSha1Fingerprint =>
            _items["SslCertSha1Fingerprint"].ToString();

        private static void Init()
        {
            _items = NSDictionary.FromFile(PlistConfigPath);
        }
    }
}
