/*
 * Projects a domain User into a UserDto, copying UserId and putting UserName into the Email field.
 */
using FenleLio.WindowsConnector.Domain.User;

namespace FenleLio.WindowsConnector.Application.User
{
    public static class UserMap
    {
        public static UserDto Map(this FenleLio.WindowsConnector.Domain.User.User user)
        {
            return new UserDto { UserId = user.UserId, Email = user.UserName };
        }
    }
}
