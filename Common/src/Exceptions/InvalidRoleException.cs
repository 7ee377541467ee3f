/*
 * Exception whose message reports the given Roles value, shown by member names, as invalid.
 */
using Common.Enums;
using System;

namespace Common.Exceptions
{
    public class InvalidRoleException : Exception
    {
        public InvalidRoleException(Roles role) : base($"The role value is invalid for loging in. Value: {role}")
        {
        }
    }
}
