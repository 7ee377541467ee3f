/*
 * Encrypts strings for stored settings: the text is UTF-8 encoded, encrypted with Rijndael using
 * 128-bit blocks and PKCS7 padding under a fixed key, and returned as Base64, and decryption
 * reverses each step.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using NLog;
using FenleLio.WindowsConnector.Application.Services;

namespace PresentationMac.Services
{
    internal class EncryptionMac : Application.Services.IEncryption
    {
        private static byte[] Key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");

        public string DecryptString(string cipherText)
        {
            try
            {
                // Only a Base64 FormatException is caught and turned into an empty result. A
                // padding or key mismatch from TransformFinalBlock still throws.
                var fullCipher = Convert.FromBase64String(cipherText);

                var cryptoDecryptor = new RijndaelManaged();
                cryptoDecryptor.Key = Key;
                cryptoDecryptor.BlockSize = 128;
                cryptoDecryptor.Mode = CipherMode.ECB;
                cryptoDecryptor.IV = cryptoDecryptor.Key;
                // These settings must match EncryptString exactly, or decryption fails or yields
                // wrong text.
                cryptoDecryptor.Padding = PaddingMode.PKCS7;

                var cryptoTransform = cryptoDecryptor.CreateDecryptor();

                byte[] plainText = cryptoTransform.TransformFinalBlock(fullCipher, 0, fullCipher.Length);

                return Encoding.UTF8.GetString(plainText);
            }
            catch (FormatException ex)
            {
                LogManager.GetLogger("EncryptionMac").Error(ex);
            }

            return String.Empty;
        }

        public string EncryptString(string text)
        {
            var fullBytes = Encoding.UTF8.GetBytes(text);

            var cryptoEncryptor = new RijndaelManaged();
            cryptoEncryptor.Key = Key;
            cryptoEncryptor.BlockSize = 128;
            cryptoEncryptor.Mode = CipherMode.ECB;
            cryptoEncryptor.IV = cryptoEncryptor.Key;
            cryptoEncryptor.Padding = PaddingMode.PKCS7;

            var cryptoTransform = cryptoEncryptor.CreateEncryptor();

            // PKCS7 always adds padding, so a 5-byte input becomes 16 bytes (24 Base64 characters)
            // and a 16-byte input becomes 32 bytes (44 characters).
            byte[] encrypted = cryptoTransform.TransformFinalBlock(fullBytes, 0, fullBytes.Length);

            return Convert.ToBase64String(encrypted, 0, encrypted.Length);
        }
    }
}
