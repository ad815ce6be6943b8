/*
 * Downloads and checks application update packages. DownloadManifestAsync fetches a manifest over
 * HTTPS, parses it with UpdateManifest.Parse and checks its RSA signature with
 * UpdateManifestVerifier. DownloadVerifiedAsync then fetches the package the manifest names into a
 * .part file, resuming with a Range request when a partial file exists, and enforces the 300 MB
 * cap and the declared length. It compares the file's SHA-256 with the manifest and only then
 * renames the file to its final .zip name. DownloadVerifiedAsync does not check the signature
 * itself, so it relies on receiving a manifest that has passed Verify.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Core.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class UpdateDownloadService : IDisposable
    {
        /// <summary>
        /// 300 MiB, i.e. 314,572,800 bytes; both the declared size and the bytes actually received
        /// are checked against it.
        /// </summary>
        private const long MaximumPackageBytes = 300L * 1024L * 1024L;
        private const int BufferSize = 81920;
        private readonly HttpClient _client;
        private readonly UpdateManifestVerifier _manifestVerifier;

        public UpdateDownloadService(HttpMessageHandler handler = null, UpdateManifestVerifier manifestVerifier = null)
        {
            Tls12Enabler.Enable();
            // With a supplied handler, passing true makes the client dispose that handler when
            // this service is disposed.
            _client = handler == null ? new HttpClient() : new HttpClient(handler, true);
            // Raised from the HttpClient default of 100 seconds because one request may carry up
            // to 300 MB.
            _client.Timeout = TimeSpan.FromMinutes(10);
            _manifestVerifier = manifestVerifier ?? UpdateManifestVerifier.Default;
        }

        public async Task<string> DownloadVerifiedAsync(
            UpdateManifest manifest,
            string directory,
            CancellationToken cancellationToken,
            IProgress<double> progress = null)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Download directory is required.", "directory");
            // Checked again here although Parse already requires HTTPS, because a manifest can
            // also be built through the public constructor.
            if (manifest.PackageUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("更新包地址必须使用 HTTPS。");

            Directory.CreateDirectory(directory);
            // For example, architecture x64 and version 1.2.3 give DRAVIDEX-Lite-x64-1.2.3.zip,
            // with the partial download beside it as ...zip.part; the fixed name lets a later call
            // resume the same package.
            string finalPath = Path.Combine(directory, "DRAVIDEX-Lite-" + manifest.Architecture + "-" + manifest.Version + ".zip");
            string temporaryPath = finalPath + ".part";
            try
            {
                // A leftover .part file from an earlier attempt is the resume point; one already
                // larger than the cap cannot be valid and is discarded.
                long existingBytes = File.Exists(temporaryPath) ? new FileInfo(temporaryPath).Length : 0;
                if (existingBytes > MaximumPackageBytes)
                {
                    File.Delete(temporaryPath);
                    existingBytes = 0;
                }

                // Counts requests so that a rejected range (416) is retried from scratch at most
                // once; a second 416 falls through to EnsureSuccessStatusCode and throws.
                int attempts = 0;
                while (true)
                {
                    attempts++;
                    using (var request = new HttpRequestMessage(HttpMethod.Get, manifest.PackageUri))
                    {
                        // Asks only for the missing tail, e.g. bytes=1000- when 1000 bytes are
                        // already on disk.
                        if (existingBytes > 0)
                            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);

                        // ResponseHeadersRead lets the status and lengths be checked before the
                        // body is read, and the body is then streamed instead of buffered in
                        // memory.
                        using (var response = await _client.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            cancellationToken).ConfigureAwait(false))
                        {
                            // A 416 means the stored prefix does not fit the server's current
                            // file, so the partial file is deleted and the next pass requests the
                            // whole package.
                            if (existingBytes > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && attempts < 2)
                            {
                                File.Delete(temporaryPath);
                                existingBytes = 0;
                                continue;
                            }
                            response.EnsureSuccessStatusCode();

                            // A 206 appends to the partial file, while a 200 restarts from zero
                            // even if a Range was sent, since the server chose to send the whole
                            // body.
                            bool resumed = response.StatusCode == HttpStatusCode.PartialContent;
                            long expectedTotal;
                            if (resumed)
                            {
                                var contentRange = response.Content.Headers.ContentRange;
                                // The range must continue exactly where the file ends and run to
                                // the last byte. With 1000 bytes on disk and a 5000-byte package,
                                // only 1000-4999/5000 is accepted, and expectedTotal becomes 5000,
                                // the full size rather than the 4000 remaining.
                                if (existingBytes <= 0 || contentRange == null || !contentRange.HasRange ||
                                    contentRange.From != existingBytes ||
                                    !contentRange.To.HasValue || !contentRange.Length.HasValue ||
                                    contentRange.Length.Value > MaximumPackageBytes ||
                                    contentRange.To.Value != contentRange.Length.Value - 1)
                                {
                                    throw new InvalidDataException("服务器返回的断点续传范围无效。");
                                }
                                expectedTotal = contentRange.Length.Value;
                            }
                            else if (response.StatusCode == HttpStatusCode.OK)
                            {
                                // Without a length the declared-size checks below cannot be
                                // enforced, so the response is rejected.
                                if (!response.Content.Headers.ContentLength.HasValue)
                                    throw new InvalidDataException("更新响应缺少 Content-Length。");
                                if (response.Content.Headers.ContentLength.Value > MaximumPackageBytes)
                                    throw new InvalidDataException("更新包超过 300 MB 安全上限。");
                                // Reset because FileMode.Create below truncates any partial file.
                                existingBytes = 0;
                                expectedTotal = response.Content.Headers.ContentLength.Value;
                            }
                            else
                            {
                                throw new InvalidDataException("更新服务器返回了不支持的响应状态：" + (int)response.StatusCode);
                            }

                            using (var remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var local = new FileStream(temporaryPath, resumed ? FileMode.Append : FileMode.Create,
                                FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
                            {
                                var buffer = new byte[BufferSize];
                                // Counts from the bytes already on disk, so the limits and the
                                // progress figure refer to the whole package.
                                long written = existingBytes;
                                while (true)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    int count = await remote.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                                    if (count <= 0) break;
                                    written += count;
                                    // Checked before writing, so a body that overruns the declared
                                    // size never extends the file past it.
                                    if (written > MaximumPackageBytes || written > expectedTotal)
                                        throw new InvalidDataException("更新包超过声明大小或 300 MB 安全上限。");
                                    await local.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
                                    if (progress != null && expectedTotal > 0)
                                        progress.Report(Math.Min(written * 100.0 / expectedTotal, 100.0));
                                }
                                // A stream that ends early raises IOException, which the general
                                // catch handles by keeping the partial file for a later resume.
                                if (written != expectedTotal)
                                    throw new IOException("更新下载不完整：已接收 " + written + " / " + expectedTotal + " 字节。");
                                break; // The byte count has been enforced against the declared size.
                            }
                        }
                    }
                }

                string actual;
                // Hashes the complete file on disk, including any bytes kept from earlier
                // attempts.
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(temporaryPath)) actual = Hex(sha.ComputeHash(stream));
                // Hex yields lowercase and Parse lowercases the manifest hash, but the comparison
                // ignores case anyway, so a manifest built through the constructor still matches.
                if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatched file is deleted so the next call does not resume from bad
                    // bytes.
                    File.Delete(temporaryPath);
                    throw new InvalidDataException("更新包 SHA-256 校验失败。预期 " + manifest.Sha256 + "，实际 " + actual + "。");
                }

                // An earlier file of the same name is replaced only after verification has
                // succeeded.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(temporaryPath, finalPath);
                if (progress != null) progress.Report(100);
                return finalPath;
            }
            catch (InvalidDataException)
            {
                // Size, range and hash failures mean the partial data cannot be reused, so the
                // .part file is removed before rethrowing.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                throw;
            }
            catch
            {
                // Other failures, such as cancellation, network errors or a short body, keep any
                // non-empty partial file so the next call can resume; only an empty one is
                // removed.
                if (File.Exists(temporaryPath) && new FileInfo(temporaryPath).Length == 0) File.Delete(temporaryPath);
                throw;
            }
        }

        public async Task<UpdateManifest> DownloadManifestAsync(Uri manifestUri, CancellationToken cancellationToken)
        {
            // Rejects null and non-HTTPS addresses before any request is made.
            if (manifestUri == null || manifestUri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("更新清单地址必须使用 HTTPS。", "manifestUri");

            using (var response = await _client.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The 1 MB cap applies only when the server sends Content-Length; without that
                // header the whole body is read.
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > 1048576)
                    throw new InvalidDataException("更新清单超过 1 MB 安全上限。");
                // Parse validates the shape and values first, then Verify checks the signature
                // over the normalized fields; either one throws instead of returning an unchecked
                // manifest.
                var manifest = UpdateManifest.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                _manifestVerifier.Verify(manifest);
                return manifest;
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 hash becomes 64 characters.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes) builder.Append(value.ToString("x2"));
            return builder.ToString();
        }
    }

    /// <summary>
    /// Immutable description of one update package; the constructor only maps null strings to empty
    /// and does no validation, which is left to Parse.
    /// </summary>
    public sealed class UpdateManifest
    {
        public UpdateManifest(
            string version,
            string architecture,
            Uri packageUri,
            string sha256,
            bool mandatory,
            string notes,
            string keyId = "",
            string signature = "")
        {
            Version = version ?? string.Empty;
            Architecture = architecture ?? string.Empty;
            PackageUri = packageUri;
            Sha256 = sha256 ?? string.Empty;
            Mandatory = mandatory;
            Notes = notes ?? string.Empty;
            KeyId = keyId ?? string.Empty;
            Signature = signature ?? string.Empty;
        }

        public string Version { get; }
        public string Architecture { get; }
        public Uri PackageUri { get; }
        public string Sha256 { get; }
        public bool Mandatory { get; }
        public string Notes { get; }
        public string KeyId { get; }
        public string Signature { get; }

        /// <summary>
        /// Field names are matched case-sensitively, with aliases tried in order: architecture
        /// before arch and url before package_url.
        /// </summary>
        public static UpdateManifest Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new FormatException("更新清单为空。");
            var root = JObject.Parse(json);
            string version = Text(root, "version");
            string architecture = Text(root, "architecture", "arch");
            string url = Text(root, "url", "package_url");
            string sha = Text(root, "sha256");
            string keyId = Text(root, "key_id");
            string signature = Text(root, "signature");
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(architecture) ||
                string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha))
            {
                throw new FormatException("更新清单缺少版本、架构、地址或 SHA-256。");
            }
            Version parsedVersion;
            // System.Version needs at least major and minor parts, so "2" is rejected while "2.0"
            // or "1.4.7" pass; the version string itself is kept as written.
            if (!System.Version.TryParse(version, out parsedVersion))
                throw new FormatException("更新版本号格式无效。");
            if (!string.Equals(architecture, "x86", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(architecture, "x64", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("更新架构必须是 x86 或 x64。");
            }
            Uri packageUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out packageUri) || packageUri.Scheme != Uri.UriSchemeHttps)
                throw new FormatException("更新包地址必须使用 HTTPS。");
            if (!IsSha256(sha)) throw new FormatException("更新包 SHA-256 必须是 64 位十六进制。");
            JToken mandatoryToken = root["mandatory"];
            JToken notesToken = root["notes"];
            // Architecture and hash are stored lowercase, so a manifest giving X64 is signed and
            // compared as x64. Mandatory defaults to false when absent, and notes stay untrimmed.
            return new UpdateManifest(version, architecture.ToLowerInvariant(), packageUri, sha.ToLowerInvariant(),
                mandatoryToken != null && mandatoryToken.Type != JTokenType.Null && mandatoryToken.Value<bool>(),
                notesToken == null || notesToken.Type == JTokenType.Null ? string.Empty : notesToken.ToString(),
                keyId,
                signature);
        }

        /// <summary>
        /// True only for exactly 64 characters of 0-9, a-f or A-F.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value.Length != 64) return false;
            foreach (char ch in value) if (!Uri.IsHexDigit(ch)) return false;
            return true;
        }

        /// <summary>
        /// Unlike the similar helpers in the shift and payment services, this one trims the value
        /// it returns.
        /// </summary>
        private static string Text(JObject root, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = root[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks a manifest's RSA signature against public keys looked up by key id.
    /// </summary>
    public sealed class UpdateManifestVerifier
    {
        /// <summary>
        /// Built from the embedded key resource on first use of the type; a missing or invalid
        /// resource surfaces as a type initialization failure.
        /// </summary>
        public static UpdateManifestVerifier Default { get; } = new UpdateManifestVerifier(LoadEmbeddedPublicKeys());

        private readonly System.Collections.Generic.IReadOnlyDictionary<string, string> _publicKeys;

        public UpdateManifestVerifier(System.Collections.Generic.IReadOnlyDictionary<string, string> publicKeys)
        {
            if (publicKeys == null) throw new ArgumentNullException("publicKeys");
            _publicKeys = publicKeys;
        }
        public void Verify(UpdateManifest manifest)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            // Both fields are required, so a manifest without a signature is rejected rather than
            // accepted.
            if (string.IsNullOrWhiteSpace(manifest.KeyId) || string.IsNullOrWhiteSpace(manifest.Signature))
                throw new CryptographicException("更新清单缺少签名或密钥编号。");
            string publicKeyXml;
            // With the default key set the lookup is ordinal and case-sensitive; a known id mapped
            // to a blank key is treated as unknown.
            if (!_publicKeys.TryGetValue(manifest.KeyId, out publicKeyXml) || string.IsNullOrWhiteSpace(publicKeyXml))
                throw new CryptographicException("更新清单使用了未知签名密钥：" + manifest.KeyId);

            byte[] signature;
            try { signature = Convert.FromBase64String(manifest.Signature); }
            catch (FormatException ex) { throw new CryptographicException("更新清单签名格式无效。", ex); }
            // The signature covers the canonical text, not the raw JSON, so field order,
            // whitespace and extra unsigned fields in the manifest do not affect the result.
            byte[] payload = Encoding.UTF8.GetBytes(CreateCanonicalPayload(manifest));
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being stored in a Windows key container.
                rsa.PersistKeyInCsp = false;
                try { rsa.FromXmlString(publicKeyXml); }
                catch (CryptographicException ex) { throw new CryptographicException("更新签名公钥格式无效。", ex); }
                // Expects an RSA PKCS#1 v1.5 signature over the SHA-256 of the UTF-8 payload.
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("更新清单签名验证失败。");
            }
        }

        /// <summary>
        /// Builds the exact text the signer must sign: a fixed header line, then one key=value line
        /// per field in this order, joined by \n with no trailing newline. Notes are Base64-encoded
        /// so line breaks inside them cannot add or fake lines. The URL appears in Uri.AbsoluteUri
        /// form, and a mandatory update appears as mandatory=true.
        /// </summary>
        public static string CreateCanonicalPayload(UpdateManifest manifest)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            string notes = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest.Notes ?? string.Empty));
            string packageUrl = manifest.PackageUri == null ? string.Empty : manifest.PackageUri.AbsoluteUri;
            return string.Join("\n", new[]
            {
                "DRAVIDEX-UPDATE-MANIFEST-V1",
                "version=" + manifest.Version,
                "architecture=" + manifest.Architecture,
                "url=" + packageUrl,
                "sha256=" + manifest.Sha256,
                "mandatory=" + (manifest.Mandatory ? "true" : "false"),
                "key_id=" + manifest.KeyId,
                "notes_base64=" + notes
            });
        }

        private static System.Collections.Generic.IReadOnlyDictionary<string, string> LoadEmbeddedPublicKeys()
        {
            // Must match the embedded resource's manifest name exactly, or loading fails below.
            const string resourceName = "DraviDex.Api.Win7LiteUpdateSigningPublicKeys.xml";
            using (var resource = typeof(UpdateManifestVerifier).Assembly.GetManifestResourceStream(resourceName))
            {
                if (resource == null) throw new InvalidOperationException("Embedded update signing public keys were not found.");
                var document = System.Xml.Linq.XDocument.Load(resource);
                var keys = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                var root = document.Root ?? throw new InvalidDataException("Update signing public key document is empty.");
                // Each key child of the root supplies an id attribute and, as its trimmed text,
                // the public key XML later given to FromXmlString; elements with other names are
                // ignored.
                foreach (var key in root.Elements("key"))
                {
                    string id = ((string)key.Attribute("id") ?? string.Empty).Trim();
                    string publicKeyXml = key.Value.Trim();
                    // A blank id, a blank key or a repeated id makes the whole document invalid
                    // rather than skipping the entry.
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(publicKeyXml) || keys.ContainsKey(id))
                        throw new InvalidDataException("Update signing public key document is invalid.");
                    keys.Add(id, publicKeyXml);
                }
                if (keys.Count == 0) throw new InvalidDataException("No update signing public keys were configured.");
                return keys;
            }
        }
    }
}
