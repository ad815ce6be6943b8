/*
 * Wraps one HttpClient whose default headers act as shared state for every caller of this
 * instance. The constructor fixes the base address, timeout, JSON Accept header and the client and
 * device headers. SetSession and SetTestMode later change headers that all following requests
 * carry. GetAsync and PostAsync normalise the relative path, send the request and pass the
 * response to ReadResponseAsync, which parses the body as JSON and turns any non-success status
 * into a DraviDexApiException.
 */
using System;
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
    public sealed class DraviDexHttpClient : IDisposable
    {
        private readonly HttpClient _client;

        public DraviDexHttpClient(ApiOptions options, HttpMessageHandler handler = null, string deviceId = null)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Called before the first request is built, so it applies to this client's
            // connections.
            Tls12Enabler.Enable();
            var baseUri = options.BaseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? options.BaseUri
                : new Uri(options.BaseUri.AbsoluteUri + "/");
            // The true argument hands ownership of a supplied handler to the client, so Dispose
            // also disposes it.
            _client = handler == null ? new HttpClient() : new HttpClient(handler, true);
            _client.BaseAddress = baseUri;
            _client.Timeout = options.Timeout;
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                _client.DefaultRequestHeaders.TryAddWithoutValidation("X-ALD-Device-Id", deviceId);
            }
            _client.DefaultRequestHeaders.TryAddWithoutValidation("X-ALD-Client", "windows-lite");
        }

        /// <summary>
        /// A null or whitespace token removes the Authorization header, so the same call also signs
        /// out.
        /// </summary>
        public void SetSession(string token)
        {
            _client.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
                ? null
                : new AuthenticationHeaderValue("Bearer", token);
        }

        public void SetTestMode(bool enabled)
        {
            // Removing the header first keeps at most one test-mode value, whatever the previous
            // state was.
            _client.DefaultRequestHeaders.Remove("X-ALD-Test-Mode");
            if (enabled)
            {
                _client.DefaultRequestHeaders.TryAddWithoutValidation("X-ALD-Test-Mode", "1");
            }
        }

        public async Task<ApiResponse> GetAsync(string path, CancellationToken cancellationToken)
        {
            using (var response = await _client.GetAsync(NormalizePath(path), cancellationToken).ConfigureAwait(false))
            {
                return await ReadResponseAsync(response).ConfigureAwait(false);
            }
        }

        public async Task<ApiResponse> PostAsync(string path, object body, CancellationToken cancellationToken)
        {
            // A null body is sent as an empty JSON object rather than as no content.
            var json = body == null ? "{}" : JsonConvert.SerializeObject(body);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await _client.PostAsync(NormalizePath(path), content, cancellationToken).ConfigureAwait(false))
            {
                return await ReadResponseAsync(response).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Strips leading slashes so the path stays relative to the base address, then appends a
        /// trailing slash unless a query string is present. For example, "/combos" becomes
        /// "combos/", while "combos/?page=1" is left unchanged.
        /// </summary>
        private static string NormalizePath(string path)
        {
            var normalized = (path ?? string.Empty).TrimStart('/');
            if (normalized.IndexOf('?') >= 0) return normalized;
            return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
        }

        /// <summary>
        /// Reads the whole body as text and treats an empty body as an empty JObject. A body that
        /// is not JSON makes JToken.Parse throw before the status is checked, for error responses
        /// as well.
        /// </summary>
        private static async Task<ApiResponse> ReadResponseAsync(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var body = string.IsNullOrWhiteSpace(text) ? (JToken)new JObject() : JToken.Parse(text);
            if (!response.IsSuccessStatusCode)
            {
                // The error message prefers the body's detail field, then the HTTP reason phrase,
                // then a fixed text.
                var detail = body is JObject obj ? obj["detail"] : null;
                var message = detail == null ? response.ReasonPhrase : detail.ToString();
                throw new DraviDexApiException(response.StatusCode, string.IsNullOrWhiteSpace(message) ? "API request failed." : message);
            }
            return new ApiResponse((int)response.StatusCode, body);
        }
    }
}
