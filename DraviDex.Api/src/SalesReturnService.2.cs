/*
 * Returns goods and refunds money for orders that exist on the server, and turns the reply into a
 * SalesReturnResult. A return by client order id first resolves the server id through
 * SalesOrderService, then goes through the item-id overload. The item-id overload and the per-item
 * quantity overload each build a request body and end in PostReturnAsync. PostReturnAsync posts to
 * the order's return endpoint and reads the refund fields. An unsynced order or one with no id
 * comes back as a result with Success false, while bad arguments throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class SalesReturnResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Defaults keep an unfilled result free of nulls: Status is "returned", the strings are
        /// empty and Raw is an empty object.
        /// </summary>
        public string Status { get; set; } = "returned";
        public string PaymentMethod { get; set; } = string.Empty;
        public string RefundStatus { get; set; } = string.Empty;
        public bool Partial { get; set; }
        public decimal RefundTotal { get; set; }
        public decimal RefundCash { get; set; }
        public decimal RefundOnline { get; set; }
        public decimal RefundBalance { get; set; }
        public string Message { get; set; } = string.Empty;
        public JObject Raw { get; set; } = new JObject();
    }

    /// <summary>
    /// Returns and refunds a server-side sales order. Orders that have not yet been
    /// synchronized to the server are refused.
    /// </summary>
    public sealed class SalesReturnService
    {
        private readonly DraviDexHttpClient _client;
        private readonly SalesOrderService _orders;

        public SalesReturnService(DraviDexHttpClient client, SalesOrderService orders)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _orders = orders ?? throw new ArgumentNullException(nameof(orders));
        }

        public async Task<SalesReturnResult> ReturnByClientOrderIdAsync(string clientOrderId,
            string reason, CancellationToken cancellationToken)
        {
            // Passing null item ids means the request is sent with no item_ids field.
            return await ReturnByClientOrderIdAsync(clientOrderId, reason, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SalesReturnResult> ReturnByClientOrderIdAsync(string clientOrderId,
            string reason, IReadOnlyList<string> itemIds, CancellationToken cancellationToken)
        {
            // The lookup returns null only for a 404. A blank id throws ArgumentException, and
            // other API errors propagate out of this method.
            JObject order = await _orders.FindByClientOrderIdAsync(clientOrderId, cancellationToken)
                .ConfigureAwait(false);
            if (order == null)
            {
                return new SalesReturnResult
                {
                    Success = false,
                    Message = "订单尚未同步到服务端，暂不能退货退款。",
                };
            }
            // The server id is read from id first, then from order_id.
            string orderId = Text(order, "id", "order_id");
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return new SalesReturnResult { Success = false, Message = "服务端订单缺少 ID，不能退货退款。" };
            }
            return await ReturnByOrderIdAsync(orderId, reason, itemIds, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SalesReturnResult> ReturnByOrderIdAsync(string orderId, string reason,
            IReadOnlyList<string> itemIds, CancellationToken cancellationToken)
        {
            // A blank reason is replaced by a fixed default text. Any other reason is sent exactly
            // as given, without trimming.
            JObject request = new JObject
            {
                ["reason"] = string.IsNullOrWhiteSpace(reason) ? "POS 客户退货退款" : reason,
            };
            // An empty list is treated like null, so item_ids is added only when at least one id
            // is given.
            if (itemIds != null && itemIds.Count > 0)
            {
                request["item_ids"] = new JArray(itemIds);
            }
            return await PostReturnAsync(orderId, request, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SalesReturnResult> ReturnByOrderIdAsync(string orderId, string reason,
            IReadOnlyDictionary<string, decimal> itemQuantities, CancellationToken cancellationToken)
        {
            // The quantity overload needs at least one entry, unlike the item-id overload, where
            // none is allowed.
            if (itemQuantities == null || itemQuantities.Count == 0)
            {
                throw new ArgumentException("Item quantities are required.", nameof(itemQuantities));
            }
            JObject quantities = new JObject();
            foreach (KeyValuePair<string, decimal> pair in itemQuantities)
            {
                // One blank key or non-positive quantity rejects the whole call before any request
                // is sent. For example {"a":1,"b":0} throws.
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value <= 0m)
                {
                    throw new ArgumentException("Each return quantity must be positive.");
                }
                quantities[pair.Key] = pair.Value;
            }
            JObject request = new JObject
            {
                ["reason"] = string.IsNullOrWhiteSpace(reason) ? "POS 客户拆量退货" : reason,
                ["item_quantities"] = quantities,
            };
            return await PostReturnAsync(orderId, request, cancellationToken).ConfigureAwait(false);
        }

        private async Task<SalesReturnResult> PostReturnAsync(string orderId, JObject request,
            CancellationToken cancellationToken)
        {
            // Both overloads share this check because they both end here.
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new ArgumentException("Order id is required.", nameof(orderId));
            }
            ApiResponse response = await _client.PostAsync("sales-orders/" + Uri.EscapeDataString(orderId) +
                "/return/", request, cancellationToken).ConfigureAwait(false);
            // A non-object body becomes an empty object. With no fields the result is still
            // Success true, Status "returned", all amounts 0, and the fixed accepted message from
            // BuildSuccessMessage.
            JObject body = response.Body as JObject ?? new JObject();
            string refundStatus = Text(body, "refund_status");
            // Lower-casing makes the check case-insensitive, so "FAILED" counts as abnormal.
            string normalizedRefundStatus = refundStatus.ToLowerInvariant();
            // Only failed, closed and abnormal mark the refund as abnormal. Any other status,
            // including an empty one, leaves Status "returned".
            bool refundAbnormal = normalizedRefundStatus == "failed" || normalizedRefundStatus == "closed"
                || normalizedRefundStatus == "abnormal";
            decimal total = Money(body, "refund_total");
            decimal cash = Money(body, "refund_cash");
            decimal online = Money(body, "refund_online");
            decimal balance = Money(body, "refund_balance");
            return new SalesReturnResult
            {
                Success = true,
                Status = refundAbnormal ? "refund_abnormal" : "returned",
                PaymentMethod = Text(body, "payment_method"),
                RefundStatus = refundStatus,
                Partial = body["partial"] != null && body["partial"].Type != JTokenType.Null
                    && body["partial"].Value<bool>(),
                RefundTotal = total,
                RefundCash = cash,
                RefundOnline = online,
                RefundBalance = balance,
                Message = refundAbnormal
                    ? "库存已退货，但退款状态异常，请立即在商户端核对。"
                    : BuildSuccessMessage(Text(body, "payment_method"), total, cash, online, balance),
                Raw = body,
            };
        }

        /// <summary>
        /// Builds one part for each positive amount, in the order total, cash, online, balance, and
        /// joins the parts with a full-width semicolon. For example, total 10, cash 4 and online 6
        /// give three parts. Zero or negative amounts are skipped, and if all are skipped a fixed
        /// accepted message is returned.
        /// </summary>
        private static string BuildSuccessMessage(string paymentMethod, decimal total,
            decimal cash, decimal online, decimal balance)
        {
            List<string> parts = new List<string>();
            if (total > 0m)
            {
                parts.Add("本次退货 ￥" + total.ToString("0.00"));
            }
            if (cash > 0m)
            {
                parts.Add("现金退 ￥" + cash.ToString("0.00"));
            }
            if (online > 0m)
            {
                // Only the exact, case-sensitive value wechat_scan selects the original-route
                // refund wording. Every other method gets the generic online wording.
                parts.Add((paymentMethod == "wechat_scan" ? "微信原路退款 ￥" : "线上退款 ￥")
                    + online.ToString("0.00"));
            }
            if (balance > 0m)
            {
                parts.Add("赊账额度恢复 ￥" + balance.ToString("0.00"));
            }
            return parts.Count == 0 ? "退货退款已受理。" : string.Join("；", parts) + "。";
        }

        /// <summary>
        /// Returns the first field among names that is present, not null and not blank. Otherwise
        /// it returns an empty string.
        /// </summary>
        private static string Text(JObject body, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = body[name];
                if (token == null || token.Type == JTokenType.Null)
                {
                    continue;
                }
                string value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A JValue's underlying value is converted with the invariant culture before parsing, so a
        /// number such as 12.5 keeps a dot separator. A missing, null or unparseable field gives 0.
        /// NumberStyles.Number allows a sign and thousands separators, so "1,234.50" parses as
        /// 1234.50.
        /// </summary>
        private static decimal Money(JObject body, string name)
        {
            JToken token = body[name];
            decimal amount;
            return token == null || token.Type == JTokenType.Null
                || !decimal.TryParse(token is JValue value
                        ? Convert.ToString(value.Value, CultureInfo.InvariantCulture)
                        : token.ToString(), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out amount)
                ? 0m : amount;
        }
    }
}
