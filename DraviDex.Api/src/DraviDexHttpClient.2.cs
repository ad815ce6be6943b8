/*
 * Holds connection settings and one HttpClient through which the API services send JSON requests.
 * Every path is normalized to a relative URL under the base address, and every response body is
 * parsed as JSON. Non-success statuses become DraviDexApiException carrying the server's "detail"
 * text, while successes return an ApiResponse. SetSession changes a default header, so the bearer
 * token applies to all later requests on this instance.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Core.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

    public sealed class DraviDexHttpClient : IDisposable
    {
        private readonly HttpClient _client;

        public DraviDexHttpClient(ApiOptions options, HttpMessageHandler handler = null)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            Tls12Enabler.Enable();
            var baseUri = options.BaseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? options.BaseUri
                : new Uri(options.BaseUri.AbsoluteUri + "/");
            // A supplied handler is owned by the client and disposed with it.
            _client = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
            _client.BaseAddress = baseUri;
            _client.Timeout = options.Timeout;
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// A blank token removes the Authorization header instead of sending an empty bearer value.
        /// </summary>
        public void SetSession(string token) =>
            _client.DefaultRequestHeaders.Authorization =
                string.IsNullOrWhiteSpace(token) ? null : new AuthenticationHeaderValue("Bearer", token);

        public async Task<ApiResponse> GetAsync(string path, CancellationToken cancellationToken)
        {
            using (var response = await _client.GetAsync(NormalizePath(path), cancellationToken).ConfigureAwait(false))
                return await ReadResponseAsync(response).ConfigureAwait(false);
        }

        public async Task<ApiResponse> PostAsync(string path, object body, CancellationToken cancellationToken)
        {
            var payload = body == null ? "{}" : JsonConvert.SerializeObject(body);
            using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (var response = await _client.PostAsync(NormalizePath(path), content, cancellationToken).ConfigureAwait(false))
                return await ReadResponseAsync(response).ConfigureAwait(false);
        }

        public void Dispose() => _client.Dispose();

        /// <summary>
        /// Strips leading slashes so the path stays relative to the base, then appends a trailing
        /// slash unless a query string is present. For example, "/auth/login" becomes
        /// "auth/login/", while "goods/?page=2" is returned unchanged.
        /// </summary>
        private static string NormalizePath(string path)
        {
            string relative = (path ?? string.Empty).TrimStart('/');
            if (relative.IndexOf('?') >= 0)
                return relative;
            return relative.EndsWith("/", StringComparison.Ordinal) ? relative : relative + "/";
        }

        private static async Task<ApiResponse> ReadResponseAsync(HttpResponseMessage response)
        {
            string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty body is treated as an empty object. Non-JSON text makes JToken.Parse throw
            // before the status is checked.
            JToken body = string.IsNullOrWhiteSpace(raw) ? new JObject() : JToken.Parse(raw);
            if (!response.IsSuccessStatusCode)
            {
                // Uses the body's "detail" field when the body is an object, otherwise the HTTP
                // reason phrase, otherwise a generic message.
                string detail = (body as JObject)?["detail"]?.ToString() ?? response.ReasonPhrase;
                throw new DraviDexApiException(response.StatusCode,
                    string.IsNullOrWhiteSpace(detail) ? "API request failed." : detail);
            }
            return new ApiResponse((int)response.StatusCode, body);
        }
    }
}
