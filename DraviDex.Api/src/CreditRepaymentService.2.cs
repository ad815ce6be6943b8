/*
 * Posts a credit repayment for one wholesale customer and turns the loosely shaped JSON reply into
 * a CreditRepaymentResult. RepayAsync validates its inputs and builds the request body with
 * defaults for missing fields. It then reads the balance, amount and message from the reply with
 * tolerant lookups that accept alternative field names.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>
    /// Result of a repayment; Raw keeps the whole reply object for fields not mapped here.
    /// </summary>
    public sealed class CreditRepaymentResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public decimal Balance { get; set; }
        public decimal Amount { get; set; }
        public JObject Raw { get; set; } = new JObject();
    }

    public sealed class CreditRepaymentService
    {
        private readonly DraviDexHttpClient _client;
        public CreditRepaymentService(DraviDexHttpClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));
        public async Task<CreditRepaymentResult> RepayAsync(string customerId, decimal amount,
            string paymentMethod, string collectedBy, string remark, string orderId,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(customerId)) throw new ArgumentException("客户 ID 不能为空。", nameof(customerId));
            // Zero or negative amounts are rejected before any request is sent. A null payment
            // method defaults to "cash", and the other null strings become empty.
            if (amount <= 0m) throw new ArgumentOutOfRangeException(nameof(amount));
            var body = new JObject
            {
                ["amount"] = amount,
                ["payment_method"] = paymentMethod ?? "cash",
                ["collected_by"] = collectedBy ?? string.Empty,
                ["remark"] = remark ?? string.Empty
            };
            // The "order_id" key is added only for a non-blank id, so a blank id omits the key
            // rather than sending an empty string.
            if (!string.IsNullOrWhiteSpace(orderId)) body["order_id"] = orderId;
            ApiResponse response = await _client.PostAsync("wholesale-customers/" +
                Uri.EscapeDataString(customerId) + "/repay/", body, cancellationToken).ConfigureAwait(false);
            var item = response.Body as JObject ?? new JObject();
            string message = Text(item, "message");
            // Success is always true here because failures arrive as DraviDexApiException. Amount
            // falls back to the requested amount when neither "amount" nor "repaid_amount" parses.
            // Balance falls back to 0.
            return new CreditRepaymentResult
            {
                Success = true,
                Balance = Number(item, "credit_balance", "balance"),
                Amount = Number(item, "amount", "repaid_amount", amount),
                Message = string.IsNullOrWhiteSpace(message) ? "赊账还款成功。" : message,
                Raw = item
            };
        }
        private static string Text(JObject item, string name)
        { var token = item[name]; return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString(); }
        /// <summary>
        /// Tries firstName, then secondName, and takes the first non-null value that parses as an
        /// invariant-culture number. For example, {"amount": null, "repaid_amount": "12.50"} gives
        /// 12.50, while text like "abc" in both falls through to fallback.
        /// </summary>
        private static decimal Number(JObject item, string firstName, string secondName, decimal fallback = 0m)
        { foreach (var name in new[]{firstName, secondName}) { var token=item[name];
                if(token!=null&&token.Type!=JTokenType.Null&&decimal.TryParse(token.ToString(),NumberStyles.Number,CultureInfo.InvariantCulture,out decimal value))return value; } return fallback; }
    }
}
