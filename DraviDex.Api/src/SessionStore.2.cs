/*
 * Persists one login session to a single file encrypted with Windows DPAPI for the current user,
 * and reads it back. Save copies the session into a private DTO, serializes it to JSON, encrypts
 * the UTF-8 bytes and swaps them in through a .tmp file. Load reverses those steps and turns any
 * failure into null. Clear deletes both the file and any leftover .tmp. All three methods work on
 * the one path fixed in the constructor.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class SessionStore
    {
        private readonly string _path;

        public SessionStore(string path = null)
        {
            // A null, empty or blank path falls back to session.bin in a DRAVIDEX-Lite folder
            // under the user's local application data.
            _path = string.IsNullOrWhiteSpace(path) ?
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVIDEX-Lite", "session.bin") :
                path;
        }

        public void Save(LoginSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            // GetFullPath resolves a relative path against the current directory before its folder
            // is created.
            string folder = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var data = new SessionDto
            {
                AccessToken = session.AccessToken,
                MerchantId = session.MerchantId,
                ShopName = session.ShopName,
                EmployeeId = session.EmployeeId,
                EmployeeName = session.EmployeeName,
                IsBoss = session.IsBoss,
                WholesaleEnabled = session.WholesaleEnabled,
                FeaturePermissions = session.FeaturePermissions,
                EnabledFeatures = session.EnabledFeatures,
                Permissions = session.Permissions,
                PaymentMethods = session.PaymentMethods,
                PaymentMethodsKnown = session.PaymentMethodsKnown,
                HasWxPay = session.HasWxPay,
                WxPayBindingKnown = session.WxPayBindingKnown
            };
            string json = JsonConvert.SerializeObject(data);
            // No extra entropy is passed, so any process running as the same Windows user can
            // decrypt the file.
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            string temp = _path + ".tmp";
            // The whole payload goes to the .tmp file first and is then swapped in, so a failed
            // write leaves the previous session file untouched.
            File.WriteAllBytes(temp, encrypted);
            if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
        }

        public LoginSession Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                // Unprotect throws when the file was written by another Windows user or is
                // corrupt; the catch below turns that into null, the same as having no saved
                // session.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
                SessionDto data = JsonConvert.DeserializeObject<SessionDto>(Encoding.UTF8.GetString(plain));
                // A DTO with a blank token counts as no session. Payment methods are passed on
                // only when PaymentMethodsKnown was saved as true, so an unknown list comes back
                // as null rather than as whatever was stored.
                return data == null || string.IsNullOrWhiteSpace(data.AccessToken) ? null :
                    new LoginSession(
                        data.AccessToken,
                        data.MerchantId,
                        data.ShopName,
                        data.EmployeeId,
                        data.EmployeeName,
                        data.IsBoss,
                        data.WholesaleEnabled,
                        data.FeaturePermissions,
                        data.EnabledFeatures,
                        data.Permissions,
                        data.PaymentMethodsKnown ? data.PaymentMethods : null,
                        data.HasWxPay,
                        data.WxPayBindingKnown);
            }
            catch { return null; }
        }

        public void Clear()
        {
            // Also removes the .tmp file, so a write interrupted before the swap leaves no
            // encrypted copy behind.
            if (File.Exists(_path)) File.Delete(_path);
            string temp = _path + ".tmp";
            if (File.Exists(temp)) File.Delete(temp);
        }

        private sealed class SessionDto
        {
            public string AccessToken { get; set; }
            public string MerchantId { get; set; }
            public string ShopName { get; set; }
            public string EmployeeId { get; set; }
            public string EmployeeName { get; set; }
            public bool IsBoss { get; set; }
            public bool WholesaleEnabled { get; set; }
            public JObject FeaturePermissions { get; set; }
            public JObject EnabledFeatures { get; set; }
            public JArray Permissions { get; set; }
            public JArray PaymentMethods { get; set; }
            public bool PaymentMethodsKnown { get; set; }
            public bool HasWxPay { get; set; }
            public bool WxPayBindingKnown { get; set; }
        }
    }
}
