/*
 * Produces a device identifier made of win- plus letters or digits and mirrors it to a file. A
 * hashed machine GUID takes priority, so the id stays the same as long as that registry value and
 * the machine name do. Only when the GUID is unavailable is the stored file used; failing that, a
 * random id is generated and saved. File and registry errors are swallowed, so GetOrCreate returns
 * an id even when nothing can be written.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DraviDex.Api
{
    public sealed class DeviceIdentityStore
    {
        private readonly string _path;

        public DeviceIdentityStore(string path)
        {
            // The path is resolved to a full path once, so later changes of the working directory
            // do not move the file.
            _path = !string.IsNullOrWhiteSpace(path)
                ? Path.GetFullPath(path)
                : throw new ArgumentException("Device identity path is required.", nameof(path));
        }

        public string GetOrCreate()
        {
            // The stable id wins over any stored value and overwrites the file on every call.
            var stable = CreateStableId();
            if (!string.IsNullOrWhiteSpace(stable))
            {
                Persist(stable);
                return stable;
            }

            try
            {
                if (File.Exists(_path))
                {
                    var existing = File.ReadAllText(_path).Trim();
                    // An invalid or unreadable stored value falls through to a new random id.
                    if (IsValid(existing)) return existing;
                }
            }
            catch
            {
            }

            // Gives win- plus 32 hex digits, which IsValid accepts.
            var value = "win-" + Guid.NewGuid().ToString("N");
            Persist(value);
            return value;
        }

        public static string CreateStableId()
        {
            var guid = ReadMachineGuid();
            if (string.IsNullOrWhiteSpace(guid)) return string.Empty;
            // The machine name is mixed into the hash, so renaming the computer changes the id.
            var source = guid.Trim() + "|" + Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                var builder = new StringBuilder("win-", 36);
                // Only the first 16 bytes of the hash are used, giving win- plus 32 hex
                // characters, 36 characters in all.
                for (var i = 0; i < 16; i++) builder.Append(hash[i].ToString("x2"));
                return builder.ToString();
            }
        }

        public static bool IsValid(string value)
        {
            var text = value ?? string.Empty;
            // Requires a length of 12 to 128, the win- prefix, and only letters, digits, hyphens
            // or underscores. char.IsLetterOrDigit also accepts non-ASCII letters.
            if (text.Length < 12 || text.Length > 128 || !text.StartsWith("win-", StringComparison.Ordinal)) return false;
            foreach (var ch in text)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_') return false;
            }
            return true;
        }

        /// <summary>
        /// Write failures are ignored: the caller still gets the id, but it is not stored.
        /// </summary>
        private void Persist(string value)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(_path, value);
            }
            catch
            {
            }
        }

        private static string ReadMachineGuid()
        {
            // Tries the 64-bit view first so a 32-bit process still reads the native value. An
            // exception in one view moves on to the next.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32, RegistryView.Default })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        var value = key == null ? null : key.GetValue("MachineGuid");
                        if (value != null && !string.IsNullOrWhiteSpace(value.ToString())) return value.ToString();
                    }
                }
                catch
                {
                }
            }
            return string.Empty;
        }
    }
}
