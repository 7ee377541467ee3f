/*
 * Two-way string encryption: text to cipher text and back.
 */
namespace Application.Services
{
    public interface IEncryption
    {
        string EncryptString(string text);

        string DecryptString(string cipherText);
    }
}
