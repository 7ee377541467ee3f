/*
 * Models a user whose id and name are fixed at construction and whose role and login flag change
 * only through its methods. UserFactory creates instances because the constructor is internal.
 */
using Common.Domain;
using Common.Enums;
using System;

namespace FenleLio.WindowsConnector.Domain.User
{
    public class User : IAggregateRoot
    {
        public Guid UserId { get; private set; }
        public string UserName { get; private set; }
        public Roles Role { get; private set; }
        public bool IsLoggedIn { get; private set; }

        /// <summary>
        /// Role keeps the enum's default and IsLoggedIn stays false until SetRole or LoginUser is
        /// called.
        /// </summary>
        internal User(Guid id, string userName)
        {
            UserId = id;
            UserName = userName;
        }

        public void LoginUser()
        {
            IsLoggedIn = true;
        }

        public void LogoutUser()
        {
            IsLoggedIn = false;
        }

        public void SetRole(Roles role)
        {
            Role = role;
        }
    }

    public class UserFactory : IEntityFactory
    {
        public User Create(Guid userId, string userName)
        {
            return new User(userId, userName);
        }
    }
}
