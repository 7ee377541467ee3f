/*
 * Exception whose only content is the message given at construction.
 */
using System;

namespace Common.Exceptions
{
    public class NotSpecifiedPlatformException : Exception
    {
        public NotSpecifiedPlatformException(string message) : base(message)
        {
        }
    }
}
