/*
 * Internal exception that gathers several failures under one message and lists them when turned
 * into a string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FenleLio.Connector.Common.Exceptions
{
    class RelayConnectionException : Exception
    {
        private IEnumerable<Exception> _innerExceptions;

        public RelayConnectionException(string message, IEnumerable<Exception> innerExceptions) : base(message)
        {
            _innerExceptions = innerExceptions;
        }

        public override string ToString()
        {
            var sb = new StringBuilder(base.ToString());
            sb.AppendLine("Inner exceptions: ->");
            
            // Each inner exception adds its message plus, if present, one level of its own inner
            // message prefixed with dashes; deeper causes and stack traces are not printed. The
            // collection must be non-null here.
            foreach (var innerException in _innerExceptions)
            {
                sb.AppendLine(innerException.Message);
                if (innerException.InnerException != null)
                {
                    sb.AppendLine("----" + innerException.InnerException.Message);
                }
            }

            return sb.ToString();
        }
    }
}
