/*
 * Stand-in for the update publishing side of the back-end: packs files into an update zip, signs a
 * manifest for it with the private key in update-signing-private.xml (RSA PKCS#1 v1.5, SHA-256,
 * over the canonical manifest text), and has the stand-in server serve both under /updates/. The
 * manifest names the package by the stand-in's https address on 127.0.0.1, as the client demands https.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DraviDex.StandInServer
{
    public static class UpdatePublisher
    {
        public const string KeyId = "standin-2026";

        /// <summary>Publishes the files as version's package; returns the manifest's https address.</summary>
        public static Uri Publish(StandInServer server, string version, IDictionary<string, byte[]> files, string architecture = "x64", string notes = "", bool mandatory = false)
        {
            byte[] package;
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    foreach (var file in files)
                        using (var entry = zip.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
                package = buffer.ToArray();
            }
            string sha256;
            using (var hash = SHA256.Create()) sha256 = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            string packagePath = "updates/package-" + version + ".zip";
            var packageUri = new Uri(server.HttpsRoot + packagePath);
            string canonical = string.Join("\n", "DRAVIDEX-UPDATE-MANIFEST-V1", "version=" + version, "architecture=" + architecture.ToLowerInvariant(),
                "url=" + packageUri.AbsoluteUri, "sha256=" + sha256, "mandatory=" + (mandatory ? "true" : "false"), "key_id=" + KeyId,
                "notes_base64=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(notes)));
            string signature;
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-signing-private.xml")));
                signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            var manifest = new JObject
            {
                ["version"] = version, ["architecture"] = architecture, ["url"] = packageUri.AbsoluteUri, ["sha256"] = sha256,
                ["mandatory"] = mandatory, ["notes"] = notes, ["key_id"] = KeyId, ["signature"] = signature
            };
            server.Publish(packagePath, "application/zip", package);
            server.Publish("updates/manifest.json", "application/json", Encoding.UTF8.GetBytes(manifest.ToString()));
            return new Uri(server.HttpsRoot + "updates/manifest.json");
        }
    }
}
