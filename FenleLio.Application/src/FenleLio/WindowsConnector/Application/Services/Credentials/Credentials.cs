/*
 * Saved sign-in credentials: user name, password and the date they expire.
 */
using System;

namespace FenleLio.WindowsConnector.Application.Services.Credentials
{
    public class Credentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
