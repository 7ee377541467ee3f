/*
 * Exception for failures while fetching or decoding connection credentials, keeping the underlying
 * cause.
 */
using System;

namespace FenleLio.Connector.Common.Exceptions
{
    public class CredentialsReceiveException: Exception
    {
        public CredentialsReceiveException(string message) : base(message)
        {
        }

        public CredentialsReceiveException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
