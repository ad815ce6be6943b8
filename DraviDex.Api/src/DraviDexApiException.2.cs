/*
 * Carries the HTTP status code alongside the server's error message for a non-success API
 * response.
 */
using System;
using System.Net;

namespace DraviDex.Api
{
    public sealed class DraviDexApiException : Exception
    {
        public DraviDexApiException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
