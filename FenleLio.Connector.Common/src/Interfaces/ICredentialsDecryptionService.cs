/*
 * Contract for turning an encrypted text back into plain text with a key.
 */
namespace FenleLio.Connector.Common.Interfaces
{
    public interface ICredentialsDecryptionService
    {
        string Decrypt(string encryptedText, string key);
    }
}
