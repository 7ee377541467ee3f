/*
 * Stores the login user name and password in Settings as encrypted strings and returns them
 * decrypted, using the injected IEncryption for both directions.
 */
using System;
using NLog;
using EVDEFEN.Connector.Application;
using FenleLio.WindowsConnector.Application.Services.Credentials;

namespace PresentationMac.Services
{
    public class CredentialsManagerMac : ICredentialsManager
    {
        private readonly Application.Services.IEncryption _encryption;

        private readonly Logger _logger = LogHelper.GetLogger();

        public CredentialsManagerMac(Application.Services.IEncryption encryption)
        {
            _encryption = encryption;
        }

        public bool CredentialsExists()
        {
            try
            {
                // Both values must be non-empty. Any exception thrown while reading Settings is
                // logged, and the method then reports that no credentials exist.
                return !String.IsNullOrEmpty(Settings.UserName) && !String.IsNullOrEmpty(Settings.Password);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not read settings file");
                return false;
            }
        }

        public Credentials GetCredentials()
        {
            if (!CredentialsExists())
            {
                return null;
            }

            // With EncryptionMac, a stored value that is not Base64 decrypts to an empty string
            // instead of throwing.
            return new Credentials
            {
                UserName = _encryption.DecryptString(Settings.UserName),
                Password = _encryption.DecryptString(Settings.Password)
            };
        }

        public void SetCredentials(Credentials credentials)
        {
            RemoveCredentials();

            Settings.UserName = _encryption.EncryptString(credentials.UserName);
            Settings.Password = _encryption.EncryptString(credentials.Password);
        }

        public void RemoveCredentials()
        {
            // Blank strings, not deleted keys, mark the credentials as absent, and
            // CredentialsExists treats them as missing.
            Settings.UserName = string.Empty;
            Settings.Password = string.Empty;
        }
    }
}
