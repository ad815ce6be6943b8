/*
 * Defines the signed-in session built from a login reply and the request shapes serialized when
 * creating sales orders. LoginSession.FromResponse checks the reply for a token and a matching
 * merchant. It then stores feature permissions, enabled features, plain permissions and payment
 * methods, which the Has, Can and Supports methods query with exact or wildcard matching. Bosses
 * pass every permission check but are still bound by the merchant's enabled features.
 * SalesOrderCreateRequest.Validate checks required fields and amount ranges, then returns the same
 * instance so it can be chained.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class LoginSession
    {
        /// <summary>
        /// Null strings become empty strings and null JSON containers become empty ones. A null
        /// paymentMethods array is remembered through PaymentMethodsKnown rather than lost.
        /// </summary>
        public LoginSession(
            string accessToken,
            string merchantId,
            string shopName,
            string employeeId,
            string employeeName,
            bool isBoss,
            bool wholesaleEnabled,
            JObject featurePermissions,
            JObject enabledFeatures,
            JArray permissions = null,
            JArray paymentMethods = null,
            bool hasWxPay = false,
            bool wxPayBindingKnown = false)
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
            PaymentMethodsKnown = paymentMethods != null;
            PaymentMethods = paymentMethods ?? new JArray();
            HasWxPay = hasWxPay;
            WxPayBindingKnown = wxPayBindingKnown;
        }

        public string AccessToken { get; }
        public string MerchantId { get; }
        public string ShopName { get; }
        public string EmployeeId { get; }
        public string EmployeeName { get; }
        public bool IsBoss { get; }
        public bool WholesaleEnabled { get; }
        public JObject FeaturePermissions { get; }
        public JObject EnabledFeatures { get; }
        public JArray Permissions { get; }
        public JArray PaymentMethods { get; }
        public bool PaymentMethodsKnown { get; }
        public bool HasWxPay { get; }
        public bool WxPayBindingKnown { get; }

        /// <summary>
        /// Bosses pass regardless of the key. Otherwise the key must appear, exactly or by
        /// wildcard, in some array under FeaturePermissions. Unlike HasAnyPermission, this check
        /// does not consult the flat Permissions list.
        /// </summary>
        public bool HasFeaturePermission(string permissionKey)
        {
            if (IsBoss) return true;
            if (string.IsNullOrWhiteSpace(permissionKey)) return false;
            return ContainsPermission(FeaturePermissions, permissionKey);
        }

        /// <summary>
        /// Returns true as soon as one non-blank key is found in FeaturePermissions or in
        /// Permissions. Blank keys are skipped, and an empty or null key list gives false for
        /// non-bosses.
        /// </summary>
        public bool HasAnyPermission(params string[] permissionKeys)
        {
            if (IsBoss) return true;
            if (permissionKeys == null) return false;
            foreach (string required in permissionKeys)
            {
                if (!string.IsNullOrWhiteSpace(required) &&
                    (ContainsPermission(FeaturePermissions, required) || ContainsValue(Permissions, required)))
                    return true;
            }
            return false;
        }

        public bool HasEnabledFeature(string featureKey)
        {
            if (string.IsNullOrWhiteSpace(featureKey)) return false;
            // An empty EnabledFeatures object, as when the reply lacked enabled_features, means
            // every feature is enabled. Otherwise the key must be listed under one of its
            // properties.
            if (EnabledFeatures.Count == 0) return true;
            return ContainsPermission(EnabledFeatures, featureKey);
        }

        /// <summary>
        /// Requires the merchant to have the feature enabled, then either a boss login or any of
        /// the given employee permissions. Called with no permission keys, it admits only bosses.
        /// </summary>
        public bool CanUseFeature(string merchantFeatureKey, params string[] employeePermissionKeys)
        {
            return HasEnabledFeature(merchantFeatureKey) &&
                (IsBoss || HasAnyPermission(employeePermissionKeys));
        }

        public bool SupportsPaymentMethod(string paymentMethod)
        {
            if (string.IsNullOrWhiteSpace(paymentMethod)) return false;
            // When the reply had no payment_methods array, every non-blank method is treated as
            // supported.
            if (!PaymentMethodsKnown) return true;
            return ContainsValue(PaymentMethods, paymentMethod);
        }

        public static LoginSession FromResponse(
            JObject response,
            string enteredMerchantId,
            bool ownerLogin = false)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            string token = Text(response, "access_token", "token");
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("登录失败：服务端未返回访问令牌。");

            string actualMerchant = Text(response, "merchant_id");
            // A server merchant id that differs from the entered one, compared case-sensitively,
            // rejects the login. A missing id is accepted, and the entered id is kept.
            if (!string.IsNullOrWhiteSpace(actualMerchant) &&
                !string.Equals(actualMerchant, enteredMerchantId, StringComparison.Ordinal))
                throw new InvalidOperationException("商户号不匹配，请确认登录商户。");

            var capabilities = response["capabilities"] as JObject;
            var wholesale = capabilities?["wholesale_management"];
            // wholesale_management counts as enabled when capabilities or the flag is missing or
            // null.
            bool wholesaleEnabled = wholesale == null || wholesale.Type == JTokenType.Null ||
                                    wholesale.Value<bool>();
            var hasWxPayToken = response["has_wxpay"];
            bool hasWxPay = hasWxPayToken != null && hasWxPayToken.Type != JTokenType.Null &&
                            hasWxPayToken.Value<bool>();
            // An owner login is a boss even if the reply says otherwise.
            bool isBoss = ownerLogin || (response["is_boss"] != null && response["is_boss"].Type != JTokenType.Null &&
                response["is_boss"].Value<bool>());

            return new LoginSession(
                token,
                string.IsNullOrWhiteSpace(actualMerchant) ? enteredMerchantId : actualMerchant,
                Text(response, "shop_name"),
                Text(response, "employee_id"),
                Text(response, "employee_name"),
                isBoss,
                wholesaleEnabled,
                response["feature_permissions"] as JObject,
                response["enabled_features"] as JObject,
                response["permissions"] as JArray,
                response["payment_methods"] as JArray,
                hasWxPay,
                hasWxPayToken != null && hasWxPayToken.Type != JTokenType.Null);
        }

        private static bool ContainsPermission(JObject permissions, string required)
        {
            // Property names are ignored and each array-valued property is searched, so {"sales":
            // ["order.create"]} grants "order.create".
            foreach (var property in permissions.Properties())
            {
                var values = property.Value as JArray;
                if (values != null && ContainsValue(values, required)) return true;
            }
            return false;
        }

        private static bool ContainsValue(JArray values, string required)
        {
            foreach (var value in values)
            {
                // Matching rules, in order, are exact equality, a lone "*" that grants everything,
                // or a trailing-star prefix. For example, "order.*" grants "order.create", but
                // since its prefix is "order." it does not grant "orders".
                string permission = value == null ? string.Empty : value.ToString();
                if (string.Equals(permission, required, StringComparison.Ordinal)) return true;
                if (permission == "*") return true;
                if (permission.EndsWith("*", StringComparison.Ordinal) &&
                    required.StartsWith(permission.Substring(0, permission.Length - 1), StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first listed field whose value is non-null and non-blank, so "token" is used
        /// only when "access_token" is missing, null or blank.
        /// </summary>
        private static string Text(JObject response, params string[] names)
        {
            foreach (string name in names)
            {
                var token = response[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Serialized as the order-creation body. client_order_id and items are marked required for
    /// Json.NET, and the customer, employee, warehouse, notes, transaction and payments fields are
    /// omitted when null.
    /// </summary>
    public sealed class SalesOrderCreateRequest
    {
        [JsonProperty("client_order_id", Required = Required.Always)]
        public string ClientOrderId { get; set; }

        [JsonProperty("items", Required = Required.Always)]
        public IList<SalesOrderItemRequest> Items { get; set; }

        [JsonProperty("payment_method")]
        public string PaymentMethod { get; set; }

        [JsonProperty("total_amount")]
        public decimal TotalAmount { get; set; }

        [JsonProperty("payable_amount")]
        public decimal PayableAmount { get; set; }

        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        [JsonProperty("round_off")]
        public decimal RoundOff { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("order_type")]
        public string OrderType { get; set; }

        [JsonProperty("customer_id", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerId { get; set; }

        [JsonProperty("customer_name", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerName { get; set; }

        [JsonProperty("customer_phone", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerPhone { get; set; }

        [JsonProperty("customer_type", NullValueHandling = NullValueHandling.Ignore)]
        public string CustomerType { get; set; }

        [JsonProperty("employee_id", NullValueHandling = NullValueHandling.Ignore)]
        public string EmployeeId { get; set; }

        [JsonProperty("employee_name", NullValueHandling = NullValueHandling.Ignore)]
        public string EmployeeName { get; set; }

        [JsonProperty("warehouse_id", NullValueHandling = NullValueHandling.Ignore)]
        public string WarehouseId { get; set; }

        [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)]
        public string Notes { get; set; }

        [JsonProperty("payment_transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string PaymentTransactionId { get; set; }

        [JsonProperty("payments", NullValueHandling = NullValueHandling.Ignore)]
        public IList<SalesOrderPaymentRequest> Payments { get; set; }

        public SalesOrderCreateRequest Validate()
        {
            if (string.IsNullOrWhiteSpace(ClientOrderId))
                throw new ArgumentException("Client order id is required.", nameof(ClientOrderId));
            if (Items == null || Items.Count == 0)
                throw new ArgumentException("At least one order item is required.", nameof(Items));
            if (TotalAmount < 0m || PayableAmount < 0m || Discount < 0m || RoundOff < 0m)
                throw new ArgumentOutOfRangeException(nameof(TotalAmount), "Order amounts cannot be negative.");
            // Payable may not exceed total minus discount minus round-off. With total 100,
            // discount 10 and round-off 0.5, a payable of 89.5 passes and 90 throws. Items are
            // checked only for presence, not for their contents.
            if (PayableAmount > TotalAmount - Discount - RoundOff)
                throw new ArgumentOutOfRangeException(nameof(PayableAmount), "Payable amount exceeds discounted total.");
            return this;
        }
    }

    /// <summary>
    /// One order line, sent as given, with no check that subtotal equals quantity times unit price.
    /// </summary>
    public sealed class SalesOrderItemRequest
    {
        [JsonProperty("goods_id")]
        public string GoodsId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("unit_price")]
        public decimal UnitPrice { get; set; }

        [JsonProperty("subtotal")]
        public decimal Subtotal { get; set; }

        [JsonProperty("is_box_sale")]
        public bool IsBoxSale { get; set; }

        [JsonProperty("box_qty")]
        public int BoxQty { get; set; }
    }

    /// <summary>
    /// One entry of the optional payments list; transaction_id is left out of the JSON when null.
    /// </summary>
    public sealed class SalesOrderPaymentRequest
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionId { get; set; }
    }
}
