/*
 * Carries the HTTP status code of an API response, with the response content as the exception
 * message when the second constructor is used.
 */
using System;
using System.Net;

namespace Common.Exceptions
{
    public class ApiResponseException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public ApiResponseException(HttpStatusCode statusCode) : base()
        {
            StatusCode = statusCode;
        }

        public ApiResponseException(HttpStatusCode statusCode, string content) : base(content)
        {
            StatusCode = statusCode;
        }
    }
}
