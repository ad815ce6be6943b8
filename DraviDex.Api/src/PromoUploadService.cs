/*
 * Manages promotional image upload sessions: CreateSessionAsync gets a session token and public
 * URL from the server, ListFilesAsync reads the files uploaded under that token, and
 * DownloadImageAsync fetches one listed image's bytes. API calls go through the shared
 * DraviDexHttpClient, while image downloads use a separate HttpClient that this service owns, with
 * a 30-second timeout, released by Dispose. Callers pass a token from CreateSessionAsync to
 * ListFilesAsync and a file from its result to DownloadImageAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class PromoUploadService : IDisposable
    {
        private readonly DraviDexHttpClient _client;
        private readonly HttpClient _downloads;
        public PromoUploadService(DraviDexHttpClient client, HttpMessageHandler downloadHandler = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            // When a handler is supplied, the HttpClient takes ownership of it (disposeHandler is
            // true), so disposing the service also disposes the handler.
            _downloads = downloadHandler == null ? new HttpClient() : new HttpClient(downloadHandler, true);
            _downloads.Timeout = TimeSpan.FromSeconds(30);
        }
        public async Task<PromoUploadSession> CreateSessionAsync(CancellationToken cancellationToken)
        {
            var body = (await _client.PostAsync("pos/promo-upload/session/", null, cancellationToken).ConfigureAwait(false)).Body as JObject ?? throw new InvalidOperationException("Promo upload session response must be an object.");
            // Missing or null minutes and max_uploads fall back to 30 and 20; token and URL
            // default to empty and are checked next, so an incomplete session never reaches the
            // caller.
            var session = new PromoUploadSession(Text(body, "token"), Text(body, "public_url"), Integer(body, "minutes", 30), Integer(body, "max_uploads", 20));
            if (string.IsNullOrWhiteSpace(session.Token) || string.IsNullOrWhiteSpace(session.PublicUrl)) throw new InvalidOperationException("Promo upload session is incomplete.");
            return session;
        }
        public async Task<PromoUploadedFileResult> ListFilesAsync(string token, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("Promo upload token is required.", nameof(token));
            var body = (await _client.GetAsync("pos/promo-upload/" + Uri.EscapeDataString(token.Trim()) + "/files/", cancellationToken).ConfigureAwait(false)).Body as JObject ?? throw new InvalidOperationException("Promo file response must be an object.");
            var files = new List<PromoUploadedFile>();
            // A missing or non-array files field yields an empty list, and entries lacking an id
            // or URL are dropped.
            if (body["files"] is JArray array) foreach (JObject item in array)
            {
                var file = new PromoUploadedFile(Text(item, "id"), Text(item, "file_url"), Text(item, "file_name"), Text(item, "content_type"));
                if (!string.IsNullOrWhiteSpace(file.Id) && !string.IsNullOrWhiteSpace(file.Url)) files.Add(file);
            }
            // used falls back to the number of kept files, so three valid entries give 3;
            // remaining falls back to 0 and max_uploads to 20.
            return new PromoUploadedFileResult(Integer(body, "used", files.Count), Integer(body, "remaining", 0), Integer(body, "max_uploads", 20), files);
        }
        public async Task<byte[]> DownloadImageAsync(PromoUploadedFile file, CancellationToken cancellationToken)
        {
            if (file == null || !file.IsImage) throw new InvalidDataException("Promo upload did not return an image.");
            // Only absolute http or https URLs are fetched, so a relative path or another scheme
            // such as file is rejected before any request is made.
            if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) throw new InvalidDataException("Promo image URL must use HTTP or HTTPS.");
            var bytes = await _downloads.GetByteArrayAsync(uri).ConfigureAwait(false);
            if (bytes.Length == 0) throw new InvalidDataException("Promo image is empty.");
            // The limit is 15 × 1024 × 1024 = 15,728,640 bytes, and an image of exactly that
            // length is accepted.
            if (bytes.Length > 15 * 1024 * 1024) throw new InvalidDataException("Promo image exceeds the 15 MB limit.");
            return bytes;
        }
        public void Dispose() { _downloads.Dispose(); }
        private static string Text(JObject item, string name) { var v = item[name]; return v != null && v.Type != JTokenType.Null ? v.ToString() : string.Empty; }
        /// <summary>
        /// An absent or null token yields the fallback; any other token is converted with
        /// Value&lt;int&gt;, which throws if it cannot convert.
        /// </summary>
        private static int Integer(JObject item, string name, int fallback) { var v = item[name]; return v != null && v.Type != JTokenType.Null ? v.Value<int>() : fallback; }
    }
}
