/*
 * Saves the login session to one file encrypted with Windows DPAPI for the current user, and reads
 * it back when the program starts. Save copies a LoginSession into the private SessionDto,
 * serializes it to JSON, encrypts it and swaps it into place through a temporary file. Load
 * reverses those steps and returns null on any failure. Clear deletes both the file and any
 * leftover temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>
    /// 把登录态加密保存到 Windows 用户配置目录；瘦客户端重启后可直接继续收银。
    /// 没有第二份凭据，仅保存设备终端 token 和最小身份字段。
    /// </summary>
    public sealed class SessionStore
    {
        /// <summary>
        /// The property names here become the JSON keys, so renaming one makes older files load
        /// that field with its default value.
        /// </summary>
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
            /// <summary>
            /// Load passes PaymentMethods on only when this flag is true, and null otherwise, so an
            /// unknown list stays distinct from a known one.
            /// </summary>
            public bool PaymentMethodsKnown { get; set; }
            public bool HasWxPay { get; set; }
            public bool WxPayBindingKnown { get; set; }
            public MerchantSubscriptionInfo Subscription { get; set; }
        }

        private readonly string _path;

        public SessionStore(string path = null)
        {
            // The default location is under the per-user local application data folder.
            _path = string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVIDEX-Lite", "session.bin")
                : path;
        }

        public void Save(LoginSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            // GetFullPath lets a relative path resolve to a real directory, which is created
            // before anything is written.
            string directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var dto = new SessionDto
            { AccessToken = session.AccessToken, MerchantId = session.MerchantId, ShopName = session.ShopName,
                EmployeeId = session.EmployeeId, EmployeeName = session.EmployeeName, IsBoss = session.IsBoss,
                WholesaleEnabled = session.WholesaleEnabled, FeaturePermissions = session.FeaturePermissions,
                EnabledFeatures = session.EnabledFeatures, Permissions = session.Permissions,
                PaymentMethods = session.PaymentMethods, PaymentMethodsKnown = session.PaymentMethodsKnown,
                HasWxPay = session.HasWxPay, WxPayBindingKnown = session.WxPayBindingKnown,
                Subscription = session.Subscription };
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dto));
            // With CurrentUser scope, only the same Windows user can decrypt the file. Under
            // another account Unprotect fails, and Load returns null.
            byte[] protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            string temp = _path + ".tmp";
            // Writing to the temporary file first leaves any previous session file untouched if
            // the write fails. File.Replace needs an existing target, so a first save moves the
            // file instead.
            File.WriteAllBytes(temp, protectedBytes);
            if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
        }

        public LoginSession Load()
        {
            try
            {
                // Every failure, such as a failed decryption or corrupt JSON, is caught below and
                // returns null, the same as having no saved session.
                if (!File.Exists(_path)) return null;
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
                SessionDto dto = JsonConvert.DeserializeObject<SessionDto>(Encoding.UTF8.GetString(data));
                // A blank token is treated as no session.
                if (dto == null || string.IsNullOrWhiteSpace(dto.AccessToken)) return null;
                return new LoginSession(dto.AccessToken, dto.MerchantId, dto.ShopName, dto.EmployeeId,
                    dto.EmployeeName, dto.IsBoss, dto.WholesaleEnabled, dto.FeaturePermissions, dto.EnabledFeatures,
                    dto.Permissions, dto.PaymentMethodsKnown ? dto.PaymentMethods : null,
                    dto.HasWxPay, dto.WxPayBindingKnown, dto.Subscription);
            }
            catch
            {
                return null;
            }
        }

        public void Clear()
        {
            if (File.Exists(_path)) File.Delete(_path);
            string temp = _path + ".tmp";
            // This also removes a temporary file left by a Save that failed before the swap.
            // Unlike Load, errors from Delete are not caught.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
