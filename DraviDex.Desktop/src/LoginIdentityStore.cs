/*
 * Keeps the last merchant ID and phone in a file encrypted with Windows DPAPI for the current
 * user. Save writes "merchantId\nphone" as UTF-8, protects it and swaps it in through a temporary
 * file. Load reverses these steps and returns null for a missing, unreadable, undecryptable or
 * malformed file, so every failure looks like having no saved identity.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DraviDex.Desktop
{
    public sealed class SavedLoginIdentity
    {
        /// <summary>
        /// Null arguments become empty strings, so the properties are never null.
        /// </summary>
        public SavedLoginIdentity(string merchantId, string phone)
        {
            MerchantId = merchantId ?? string.Empty;
            Phone = phone ?? string.Empty;
        }

        public string MerchantId { get; }
        public string Phone { get; }
    }

    public sealed class LoginIdentityStore
    {
        private readonly string _path;

        public LoginIdentityStore(string path)
        {
            _path = path;
        }

        public SavedLoginIdentity Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return null;
                }
                var protectedBytes = File.ReadAllBytes(_path);
                // CurrentUser scope means only the same Windows account can decrypt the file. For
                // anyone else Unprotect throws, and the catch returns null.
                var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                var parts = Encoding.UTF8.GetString(plainBytes).Split('\n');
                // Any content other than exactly one newline-separated pair counts as no identity.
                if (parts.Length != 2)
                {
                    return null;
                }
                return new SavedLoginIdentity(parts[0], parts[1]);
            }
            catch
            {
                return null;
            }
        }

        public void Save(string merchantId, string phone)
        {
            // Blank input writes nothing and leaves any existing file untouched.
            if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(phone))
            {
                return;
            }
            // The path is made absolute first so that a bare relative file name still yields a
            // directory to create.
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var plain = Encoding.UTF8.GetBytes(merchantId.Trim() + "\n" + phone.Trim());
            var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            // The data is written to a sibling .tmp file and then moved over the target.
            // File.Replace needs the target to exist and File.Move needs it to be absent, which is
            // why there are two branches.
            var tempPath = _path + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            if (File.Exists(_path))
            {
                File.Replace(tempPath, _path, null);
            }
            else
            {
                File.Move(tempPath, _path);
            }
        }
    }
}
