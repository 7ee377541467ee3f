/*
 * Decrypts Base64 AES ciphertext using a key and IV derived by PBKDF2 from the key and a fixed
 * salt, returning the plaintext read as UTF-16.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FenleLio.Connector.Common.Exceptions;
using FenleLio.Connector.Common.Interfaces;

namespace FenleLio.Connector.Common.Services
{
    public class TgCredentialsDecryptionService : ICredentialsDecryptionService
    {
        private readonly byte[] _decryptionSalt = Encoding.UTF8.GetBytes("<DECRYPTION_SALT_PLACEHOLDER>");
        
        public string Decrypt(string encryptedText, string key)
        {
            try
            {
                // Spaces become '+' again, so Base64 whose plus signs were turned into spaces, as
                // URL decoding does, still parses.
                encryptedText = encryptedText.Replace(" ", "+");
                
                var cryptedBytes = Convert.FromBase64String(encryptedText);

                using (var aes = Aes.Create())
                {
                    var pbkdf2Derive = new Rfc2898DeriveBytes(key, _decryptionSalt);
                    // Key and IV come from one derived byte stream: the first 32 bytes form the
                    // key, the next 16 the IV, so this order must match the encrypting side.
                    aes.Key = pbkdf2Derive.GetBytes(32);
                    aes.IV = pbkdf2Derive.GetBytes(16);

                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cryptedBytes, 0, cryptedBytes.Length);
                            // Closing flushes the final block and strips padding before the memory
                            // stream is read.
                            cs.Close();
                        }

                        // Encoding.Unicode means the plaintext must have been UTF-16 encoded
                        // before encryption.
                        encryptedText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }

                return encryptedText;
            }
            catch (Exception e)
            {
                // Failures surface as RelayException, which CredentialsReceiver then wraps again.
                throw new RelayException("Credentials decryptions error", e);
            }
        }
    }
}
