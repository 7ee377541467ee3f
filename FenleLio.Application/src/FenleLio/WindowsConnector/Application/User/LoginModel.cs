/*
 * Sign-in input. UserService authenticates with the name, password and MFA code, and RememberMe
 * decides whether credentials are saved.
 */
using System;

namespace FenleLio.WindowsConnector.Application.User
{
    public class LoginModel
    {
        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string UserMfa { get; set; }

        public bool RememberMe { get; set; }
    }
}
