/*
 * Holds the fixed 30-day lifetime for remembered sign-in credentials.
 */
namespace FenleLio.WindowsConnector.Application
{
    public class ApplicationSettings
    {
        public const int RememberMeExpirationDays = 30;

    }
}
