/*
 * Carries the HTTP status code of a failed API call, so callers can branch on specific statuses
 * such as 401 Unauthorized.
 */
using System;
using System.Net;

namespace DraviDex.Api
{
    public sealed class DraviDexApiException : Exception
    {
        public DraviDexApiException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
