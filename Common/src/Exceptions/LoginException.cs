/*
 * Exception offering no message, a message, or a message with the inner exception that caused it.
 */
using System;

namespace Common.Exceptions
{
    public class LoginException : Exception
    {
        public LoginException()
        {
        }

        public LoginException(string message)
            : base(message)
        {
        }

        public LoginException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
