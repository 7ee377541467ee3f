/*
 * Result of an authentication call: whether login is allowed, whether the wrong-input limit was
 * reached, and any error text.
 */
namespace FenleLio.WindowsConnector.Application.DAO
{
    public class LoginResultDao
    {
        public bool CanLogin { get; set; }
        public bool WrongInputsCountExceeded { get; set; }
        public string Errors { get; set; }
    }
}
