/*
 * Turns a login response into an immutable merchant session and answers permission, feature and
 * payment questions from it. FromResponse checks the token and merchant number, reads boolean
 * flags with their defaults, and passes the raw JSON containers to the constructor. The
 * constructor replaces each missing container with an empty one, so the check methods never meet
 * null. Employee checks search the grouped FeaturePermissions object and the flat Permissions
 * array through ContainsValue, which also honours wildcards. A boss passes every employee check
 * but is still bound by the merchant-level EnabledFeatures gate.
 */
using System;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>
    /// 已登录的商户会话。
    ///
    /// AccessToken 是后续业务请求的凭证；MerchantId 与 ShopName 用于桌面端本地数据隔离和门店展示。
    /// 登录前客户端只知道输入的线上商户号，登录响应回来后用本类持有权威身份信息，避免调用方自行拼凑。
    /// </summary>
    public sealed class LoginSession
    {
        public LoginSession(string accessToken, string merchantId, string shopName,
            string employeeId, string employeeName, bool isBoss, bool wholesaleEnabled,
            JObject featurePermissions, JObject enabledFeatures,
            JArray permissions = null, JArray paymentMethods = null, bool hasWxPay = false, bool wxPayBindingKnown = false,
            MerchantSubscriptionInfo subscription = null)
        {
            AccessToken = accessToken ?? string.Empty;
            MerchantId = merchantId ?? string.Empty;
            ShopName = shopName ?? string.Empty;
            EmployeeId = employeeId ?? string.Empty;
            EmployeeName = employeeName ?? string.Empty;
            IsBoss = isBoss;
            WholesaleEnabled = wholesaleEnabled;
            FeaturePermissions = featurePermissions ?? new JObject();
            EnabledFeatures = enabledFeatures ?? new JObject();
            Permissions = permissions ?? new JArray();
            // This must be read from the raw argument before the next line swaps null for an empty
            // array; after that swap, an omitted list and an explicitly empty one look the same.
            PaymentMethodsKnown = paymentMethods != null;
            PaymentMethods = paymentMethods ?? new JArray();
            HasWxPay = hasWxPay;
            WxPayBindingKnown = wxPayBindingKnown;
            Subscription = subscription ?? new MerchantSubscriptionInfo();
        }

        public string AccessToken { get; }
        public string MerchantId { get; }
        public string ShopName { get; }
        public string EmployeeId { get; }
        public string EmployeeName { get; }
        public bool IsBoss { get; }
        public bool WholesaleEnabled { get; }
        public JObject FeaturePermissions { get; }
        /// <summary>
        /// 商户级功能开关只由老板能力决定；员工操作权限必须再叠加 role_permissions。
        /// </summary>
        public JObject EnabledFeatures { get; }
        /// <summary>
        /// 数组权限响应，例如 user:read、points:spend；与财务对象化权限分开保存。
        /// </summary>
        public JArray Permissions { get; }
        public JArray PaymentMethods { get; }
        /// <summary>
        /// 区分服务端明确声明“不支持任何支付”与旧版未下发字段；前者必须阻断收银。
        /// </summary>
        public bool PaymentMethodsKnown { get; }
        public bool HasWxPay { get; }
        /// <summary>
        /// has_wxpay=true 只表示当前商户已绑定实际可用的微信通道；catalog 中的支持/待配置状态单独判断。
        /// </summary>
        public bool WxPayBindingKnown { get; }
        public MerchantSubscriptionInfo Subscription { get; }

        /// <summary>
        /// Looks only in the grouped FeaturePermissions object, not the flat Permissions array. The
        /// boss shortcut runs before the blank-key test, so a boss gets true even for an empty key.
        /// </summary>
        public bool HasFeaturePermission(string permissionKey)
        {
            if (IsBoss) return true;
            if (string.IsNullOrWhiteSpace(permissionKey)) return false;
            return ContainsPermission(FeaturePermissions, permissionKey);
        }

        public bool HasAnyPermission(params string[] permissionKeys)
        {
            if (IsBoss) return true;
            // A null or empty key list yields false for a non-boss. Blank entries are skipped, and
            // the first key found in either permission store returns true.
            if (permissionKeys == null) return false;
            foreach (var permission in permissionKeys)
            {
                if (string.IsNullOrWhiteSpace(permission)) continue;
                if (ContainsPermission(FeaturePermissions, permission) ||
                    ContainsValue(Permissions, permission)) return true;
            }
            return false;
        }

        /// <summary>
        /// 返回服务端商户级 feature 的明确状态；本地不再按 VIP 等级自行解锁。
        /// </summary>
        public bool HasEnabledFeature(string featureKey)
        {
            if (string.IsNullOrWhiteSpace(featureKey)) return false;
            // An absent or empty enabled_features object unlocks every feature. Once the server
            // sends any entry, only listed keys pass: {"g":["a"]} allows "a" and refuses "b".
            if (EnabledFeatures.Count == 0) return true;
            return ContainsPermission(EnabledFeatures, featureKey);
        }

        public bool CanUseFeature(string merchantFeatureKey, params string[] employeePermissionKeys)
        {
            // The merchant gate is checked first, so even a boss is refused a feature the server
            // has switched off.
            if (!HasEnabledFeature(merchantFeatureKey)) return false;
            return IsBoss || HasAnyPermission(employeePermissionKeys);
        }

        public bool SupportsPaymentMethod(string paymentMethod)
        {
            if (string.IsNullOrWhiteSpace(paymentMethod)) return false;
            // Without a payment_methods list, every non-blank method is allowed; with an empty
            // list, every method is refused.
            if (!PaymentMethodsKnown) return true;
            return ContainsValue(PaymentMethods, paymentMethod);
        }

        public static LoginSession FromResponse(JObject response, string enteredMerchantId, bool ownerLogin = false)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            // The token comes from access_token, or from token when the first is missing or blank.
            var accessToken = Text(response, "access_token", "token");
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new InvalidOperationException("登录失败：服务端未返回访问令牌。");

            var serverMerchantId = Text(response, "merchant_id");
            // The comparison is ordinal, so a difference in case counts as a mismatch. A response
            // without merchant_id skips the check and keeps the entered number.
            if (!string.IsNullOrWhiteSpace(serverMerchantId) &&
                !string.Equals(serverMerchantId, enteredMerchantId, StringComparison.Ordinal))
                throw new InvalidOperationException("商户号不匹配，请确认登录商户。");

            var capabilities = response["capabilities"] as JObject;
            var wholesale = capabilities?["wholesale_management"];
            // Wholesale stays enabled when capabilities, the key or its value is missing; only an
            // explicit false turns it off.
            var wholesaleEnabled = wholesale == null ||
                wholesale.Type == JTokenType.Null || wholesale.Value<bool>();
            var wxPay = response["has_wxpay"];
            // A has_wxpay of false gives HasWxPay false with WxPayBindingKnown true, which tells a
            // confirmed missing binding apart from an absent field.
            var wxPayBinding = wxPay != null && wxPay.Type != JTokenType.Null && wxPay.Value<bool>();

            return new LoginSession(
                accessToken,
                string.IsNullOrWhiteSpace(serverMerchantId) ? enteredMerchantId : serverMerchantId,
                Text(response, "shop_name"),
                Text(response, "employee_id"),
                Text(response, "employee_name"),
                ownerLogin || (response["is_boss"] != null && response["is_boss"].Type != JTokenType.Null && response["is_boss"].Value<bool>()),
                wholesaleEnabled,
                response["feature_permissions"] as JObject,
                response["enabled_features"] as JObject,
                response["permissions"] as JArray,
                response["payment_methods"] as JArray,
                wxPayBinding,
                wxPay != null && wxPay.Type != JTokenType.Null,
                MerchantSubscriptionInfo.FromResponse(response));
        }

        /// <summary>
        /// Group names are ignored and only array-valued properties are searched, so {"g":["a"]}
        /// matches "a", while a string or object value never matches.
        /// </summary>
        private static bool ContainsPermission(JObject permissions, string required)
        {
            foreach (var property in permissions.Properties())
            {
                var values = property.Value as JArray;
                if (values != null && ContainsValue(values, required)) return true;
            }
            return false;
        }

        private static bool ContainsValue(JArray values, string required)
        {
            foreach (var token in values)
            {
                var value = token == null ? string.Empty : token.ToString();
                if (string.Equals(value, required, StringComparison.Ordinal)) return true;
                // 角色包兼容全通配与尾部通配，未来角色编码不需要同步更新 UI 判断。
                if (value == "*") return true;
                // For example, "points:*" drops the star and matches "points:spend" or any other
                // key starting with "points:".
                if (value.EndsWith("*", StringComparison.Ordinal) &&
                    required.StartsWith(value.Substring(0, value.Length - 1), StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first listed name whose value is present and not blank, so a whitespace-only
        /// value falls through to the next name; if none is found, the result is an empty string.
        /// </summary>
        private static string Text(JObject response, params string[] names)
        {
            foreach (var name in names)
            {
                var token = response[name];
                if (token == null || token.Type == JTokenType.Null) continue;
                var text = token.ToString();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
            return string.Empty;
        }
    }
}
