/*
 * Exception type holding just the message supplied by the thrower.
 */
using System;

namespace Common.Exceptions
{
    public class SigninValidationException : Exception
    {
        public SigninValidationException(string message) : base(message)
        {
        }
    }
}
