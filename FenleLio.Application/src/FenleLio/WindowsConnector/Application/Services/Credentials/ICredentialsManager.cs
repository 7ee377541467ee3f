/*
 * Checks for, reads, saves and removes saved Credentials.
 */
namespace FenleLio.WindowsConnector.Application.Services.Credentials
{
    public interface ICredentialsManager
    {
        bool CredentialsExists();
        Credentials GetCredentials();
        void SetCredentials(Credentials credentials);
        void RemoveCredentials();
    }
}
