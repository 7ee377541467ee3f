/*
 * Minimal signed-in user view returned by login; Email holds the user name.
 */
using System;

namespace FenleLio.WindowsConnector.Application.User
{
    public class UserDto
    {
        public Guid UserId { get; set; }

        public string Email { get; set; }
    }
}
