/*
 * Holds the API base address and request timeout; the base address is required and the timeout
 * defaults to 20 seconds.
 */
using System;

namespace DraviDex.Api
{
    public sealed class ApiOptions
    {
        public ApiOptions(Uri baseUri, TimeSpan? timeout = null)
        {
            BaseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            Timeout = timeout ?? TimeSpan.FromSeconds(20);
        }

        public Uri BaseUri { get; }
        public TimeSpan Timeout { get; }
    }
}
