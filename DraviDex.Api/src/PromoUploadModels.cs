/*
 * Immutable data holders for a promo upload session and the files uploaded in it. Constructors
 * turn null strings into empty ones and a null file list into an empty array, so callers never
 * need to check for null.
 */
using System;
using System.Collections.Generic;

namespace DraviDex.Api
{
    /// <summary>
    /// 一次性动态素材鉴权。Token 只放在 POST /upload/?token= query；它不是 access_token。
    /// PublicUrl 仅用于生成二维码；Minutes 对应 expires_in。
    /// </summary>
    public sealed class PromoUploadSession
    {
        /// <summary>
        /// minutes and maxUploads are kept as given, with no range check.
        /// </summary>
        public PromoUploadSession(string token, string publicUrl, int minutes, int maxUploads)
        {
            Token = token ?? string.Empty;
            PublicUrl = publicUrl ?? string.Empty;
            Minutes = minutes;
            MaxUploads = maxUploads;
        }

        public string Token { get; }
        public string PublicUrl { get; }
        public int Minutes { get; }
        public int MaxUploads { get; }
    }

    /// <summary>
    /// 文件的批次内 id、path、filename 都只能用于当前 used_files.files；没有它们时不能合并或上传成品目录。
    /// 成品 file_info 的字段名与 id 均以线上最终实现为准。
    /// </summary>
    public sealed class PromoUploadedFile
    {
        public PromoUploadedFile(string id, string url, string fileName, string contentType)
        {
            Id = id ?? string.Empty;
            Url = url ?? string.Empty;
            FileName = fileName ?? string.Empty;
            ContentType = contentType ?? string.Empty;
        }

        public string Id { get; }
        public string Url { get; }
        public string FileName { get; }
        public string ContentType { get; }
        /// <summary>
        /// The prefix test ignores case, so "Image/PNG" counts; an empty content type is never an
        /// image.
        /// </summary>
        public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class PromoUploadedFileResult
    {
        public PromoUploadedFileResult(int used, int remaining, int maxUploads,
            IReadOnlyList<PromoUploadedFile> files)
        {
            // Used, Remaining and MaxUploads are stored as received and are not checked against
            // each other.
            Used = used;
            Remaining = remaining;
            MaxUploads = maxUploads;
            Files = files ?? Array.Empty<PromoUploadedFile>();
        }

        public int Used { get; }
        public int Remaining { get; }
        public int MaxUploads { get; }
        public IReadOnlyList<PromoUploadedFile> Files { get; }
    }
}
