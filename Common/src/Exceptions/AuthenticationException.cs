/*
 * Exception type carrying only the message its caller passes in.
 */
using System;

namespace Common.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }
}
