/*
 * Records a repayment of a wholesale customer's credit by posting to that customer's repay
 * endpoint, then summarises the reply in a CreditRepaymentResult. Failed requests surface as
 * exceptions from DraviDexHttpClient, so a returned result always has Success set to true.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class CreditRepaymentResult
    {
        public bool Success { get; set; }
        public decimal Balance { get; set; }
        public decimal Amount { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Keeps the whole response object for fields that are not copied into the typed
        /// properties.
        /// </summary>
        public JObject Raw { get; set; } = new JObject();
    }

    public sealed class CreditRepaymentService
    {
        private readonly DraviDexHttpClient _client;

        public CreditRepaymentService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<CreditRepaymentResult> RepayAsync(string customerId, decimal amount, string paymentMethod, string collectedBy, string remark, string orderId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(customerId)) throw new ArgumentException("客户 ID 不能为空。", nameof(customerId));
            // Zero and negative amounts are rejected before any request is sent.
            if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));
            // A null payment method defaults to cash, and other null text fields become empty
            // strings.
            var body = new JObject
            {
                ["amount"] = amount,
                ["payment_method"] = paymentMethod ?? "cash",
                ["collected_by"] = collectedBy ?? string.Empty,
                ["remark"] = remark ?? string.Empty
            };
            if (!string.IsNullOrWhiteSpace(orderId)) body["order_id"] = orderId;
            // The customer id is escaped so characters such as / or ? cannot change the route.
            var response = await _client.PostAsync("wholesale-customers/" + Uri.EscapeDataString(customerId) + "/repay/", body, cancellationToken).ConfigureAwait(false);
            var data = response.Body as JObject ?? new JObject();
            // Balance prefers credit_balance, then balance, and defaults to 0. Amount prefers
            // amount, then repaid_amount, and defaults to the requested amount, so a reply without
            // either field echoes the input.
            return new CreditRepaymentResult
            {
                Success = true,
                Balance = Number(data, "credit_balance", "balance"),
                Amount = Number(data, "amount", "repaid_amount", amount),
                Message = string.IsNullOrWhiteSpace(Text(data, "message")) ? "赊账还款成功。" : Text(data, "message"),
                Raw = data
            };
        }

        private static string Text(JObject item, string name)
        {
            var value = item[name];
            return value == null || value.Type == JTokenType.Null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Checks the two names in order and returns the first that parses as an invariant-culture
        /// decimal. For example, credit_balance "abc" with balance 12.5 gives 12.5.
        /// </summary>
        private static decimal Number(JObject item, string firstName, string secondName, decimal fallback = 0m)
        {
            foreach (var name in new[] { firstName, secondName })
            {
                var value = item[name];
                if (value != null && value.Type != JTokenType.Null && decimal.TryParse((value as JValue)?.ToString(CultureInfo.InvariantCulture) ?? value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return parsed;
            }
            return fallback;
        }
    }
}
