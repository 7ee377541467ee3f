/*
 * Converts between plain strings and SecureString. ToSecureString copies the characters one at a
 * time and seals the result read-only. ToInsecureString copies the protected contents through an
 * unmanaged BSTR into a managed string, then zeroes and frees that buffer in finally, even if the
 * copy throws.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace FenleLio.WindowsConnector.Application
{
    public static class StringEncryptionExtensions
    {
        public static SecureString ToSecureString(this string input)
        {
            SecureString str = new SecureString();
            foreach (char c in input)
            {
                str.AppendChar(c);
            }
            str.MakeReadOnly();
            return str;
        }

        public static string ToInsecureString(this SecureString input)
        {
            string returnValue = string.Empty;
            nint ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
    }
}
