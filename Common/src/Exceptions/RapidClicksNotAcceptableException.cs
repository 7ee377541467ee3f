/*
 * Exception with a fixed message telling the user to wait 20 seconds before retrying; it takes no
 * arguments.
 */
using System;

namespace Common.Exceptions
{
    public class RapidClicksNotAcceptableException : Exception
    {
        private static readonly string ErrorMessage = "Rapid clicks are disabled. Please wait 20 seconds to try again or contact Customer Care";

        public RapidClicksNotAcceptableException() : base(RapidClicksNotAcceptableException.ErrorMessage) { }
    }
}
