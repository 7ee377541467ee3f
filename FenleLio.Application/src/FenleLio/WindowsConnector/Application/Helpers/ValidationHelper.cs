/*
 * Checks that a string has a basic email shape, rejecting null or blank input before matching.
 */
using System.Text.RegularExpressions;

namespace FenleLio.WindowsConnector.Application.Helpers
{
    public static class ValidationHelper
    {
        public static bool IsEmailValid(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            return Regex.Match(email, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$").Success;
        }
    }
}
