/*
 * Turns a customer return into a POST to the order's return endpoint and summarizes the refund the
 * server reports. Callers can start from the till's client order id, which SalesOrderService
 * resolves to the server order first, or from a server order id directly. The item-id overload
 * names whole lines and the quantity overload gives a quantity per key. Every path ends in
 * PostReturnAsync, which reads refund status and amounts leniently and builds a cashier message.
 * An order the lookup cannot find comes back as a failed result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>
    /// Success defaults to false while Status defaults to returned, so callers must check Success
    /// first; strings start empty and Raw starts as a fresh object, so a failure result never holds
    /// nulls.
    /// </summary>
    public sealed class SalesReturnResult
    {
        public bool Success { get; set; }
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

    public sealed class SalesReturnService
    {
        private readonly DraviDexHttpClient _client;
        private readonly SalesOrderService _orders;

        public SalesReturnService(DraviDexHttpClient client, SalesOrderService orders)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _orders = orders ?? throw new ArgumentNullException(nameof(orders));
        }

        public async Task<SalesReturnResult> ReturnByClientOrderIdAsync(
            string clientOrderId,
            string reason,
            CancellationToken cancellationToken)
        {
            // Passing null item ids leaves item_ids out of the request.
            return await ReturnByClientOrderIdAsync(clientOrderId, reason, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SalesReturnResult> ReturnByClientOrderIdAsync(
            string clientOrderId,
            string reason,
            IReadOnlyList<string> itemIds,
            CancellationToken cancellationToken)
        {
            // A blank id throws ArgumentException from the lookup; a 404 comes back as null and is
            // reported as a failed result saying the order has not reached the server yet.
            var order = await _orders.FindByClientOrderIdAsync(clientOrderId, cancellationToken).ConfigureAwait(false);
            if (order == null)
            {
                return new SalesReturnResult
                {
                    Success = false,
                    Message = "订单尚未同步到服务端，暂不能退货退款。"
                };
            }

            // The server id is read from id, falling back to order_id when id is missing, null or
            // blank.
            var orderId = Text(order, "id", "order_id");
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return new SalesReturnResult
                {
                    Success = false,
                    Message = "服务端订单缺少 ID，不能退货退款。"
                };
            }

            return await ReturnByOrderIdAsync(orderId, reason, itemIds, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SalesReturnResult> ReturnByOrderIdAsync(
            string orderId,
            string reason,
            IReadOnlyList<string> itemIds,
            CancellationToken cancellationToken)
        {
            // A blank reason is replaced by a default reason text, and item_ids is sent only for a
            // non-empty list, so null or empty sends just the reason.
            var request = new JObject
            {
                ["reason"] = string.IsNullOrWhiteSpace(reason) ? "POS 客户退货退款" : reason
            };
            if (itemIds != null && itemIds.Count > 0) request["item_ids"] = new JArray(itemIds);
            return await PostReturnAsync(orderId, request, cancellationToken).ConfigureAwait(false);
        }

        public async Task<SalesReturnResult> ReturnByOrderIdAsync(
            string orderId,
            string reason,
            IReadOnlyDictionary<string, decimal> itemQuantities,
            CancellationToken cancellationToken)
        {
            // Every entry is checked while the request is built, before anything is sent: a blank
            // key or a quantity of zero or less throws, so {a: 1.5, b: 0} fails as a whole instead
            // of returning only a.
            if (itemQuantities == null || itemQuantities.Count == 0) throw new ArgumentException("Item quantities are required.", nameof(itemQuantities));
            var quantities = new JObject();
            foreach (var kind in itemQuantities)
            {
                if (string.IsNullOrWhiteSpace(kind.Key) || kind.Value <= 0) throw new ArgumentException("Each return quantity must be positive.");
                quantities[kind.Key] = kind.Value;
            }
            var request = new JObject { ["reason"] = string.IsNullOrWhiteSpace(reason) ? "POS 客户拆量退货" : reason, ["item_quantities"] = quantities };
            return await PostReturnAsync(orderId, request, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// The order id is escaped into the path, so a value containing slashes stays one path
        /// segment. Exceptions from PostAsync propagate unchanged, and any response that does
        /// arrive is treated as a completed return, so Success is always true here.
        /// </summary>
        private async Task<SalesReturnResult> PostReturnAsync(string orderId, JObject request, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new ArgumentException("Order id is required.", nameof(orderId));
            }
            var response = await _client.PostAsync(
                "sales-orders/" + Uri.EscapeDataString(orderId) + "/return/",
                request,
                cancellationToken).ConfigureAwait(false);

            // A missing or non-object body becomes an empty object, so every field below reads as
            // empty or zero and the message falls back to the generic accepted text.
            var body = response.Body as JObject ?? new JObject();
            var refundStatus = Text(body, "refund_status");
            // Status is lowercased with the invariant culture, so FAILED, Closed or abnormal all
            // count as abnormal. That keeps Success true but sets Status to refund_abnormal and a
            // message telling the cashier that stock was returned but the refund must be checked
            // on the merchant side.
            var normalizedStatus = refundStatus.ToLowerInvariant();
            var abnormal = normalizedStatus == "failed"
                          || normalizedStatus == "closed"
                          || normalizedStatus == "abnormal";
            var refundTotal = Money(body, "refund_total");
            var refundCash = Money(body, "refund_cash");
            var refundOnline = Money(body, "refund_online");
            var refundBalance = Money(body, "refund_balance");
            // Partial is true only when the partial field is present, non-null and converts to
            // true; Value<bool> throws for a value it cannot convert.
            return new SalesReturnResult
            {
                Success = true,
                Status = abnormal ? "refund_abnormal" : "returned",
                PaymentMethod = Text(body, "payment_method"),
                RefundStatus = refundStatus,
                Partial = body["partial"] != null
                          && body["partial"].Type != JTokenType.Null
                          && body["partial"].Value<bool>(),
                RefundTotal = refundTotal,
                RefundCash = refundCash,
                RefundOnline = refundOnline,
                RefundBalance = refundBalance,
                Message = abnormal
                    ? "库存已退货，但退款状态异常，请立即在商户端核对。"
                    : BuildSuccessMessage(Text(body, "payment_method"), refundTotal, refundCash, refundOnline, refundBalance),
                Raw = body
            };
        }

        /// <summary>
        /// Each positive amount adds one part to the message, and zero or negative amounts are
        /// skipped. For total 30, cash 10, online 20 with wechat_scan and balance 0, three parts
        /// are joined by a full-width semicolon and closed with a full stop, and the online part is
        /// labelled as a WeChat original-route refund. With every amount zero, a generic accepted
        /// message is returned.
        /// </summary>
        private static string BuildSuccessMessage(
            string paymentMethod,
            decimal total,
            decimal cash,
            decimal online,
            decimal balance)
        {
            var parts = new List<string>();
            if (total > 0M)
            {
                // ToString("0.00") always shows two decimals, so 30 shows as 30.00; the separator
                // follows the current culture.
                parts.Add("本次退货 ￥" + total.ToString("0.00"));
            }
            if (cash > 0M)
            {
                parts.Add("现金退 ￥" + cash.ToString("0.00"));
            }
            if (online > 0M)
            {
                var onlineLabel = paymentMethod == "wechat_scan"
                    ? "微信原路退款"
                    : "线上退款";
                parts.Add(onlineLabel + " ￥" + online.ToString("0.00"));
            }
            if (balance > 0M)
            {
                parts.Add("赊账额度恢复 ￥" + balance.ToString("0.00"));
            }
            return parts.Count > 0 ? string.Join("；", parts) + "。" : "退货退款已受理。";
        }

        /// <summary>
        /// Tries the names in order and returns the first value that is present, non-null and not
        /// blank; if none qualifies it returns an empty string.
        /// </summary>
        private static string Text(JObject body, params string[] names)
        {
            foreach (var name in names)
            {
                var token = body[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    var value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses the token's text under the invariant culture; a missing, null or unparsable value
        /// gives 0, so reading a refund amount never throws.
        /// </summary>
        private static decimal Money(JObject body, string name)
        {
            var token = body[name];
            return token != null && token.Type != JTokenType.Null
                   && decimal.TryParse(
                       (token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(),
                       NumberStyles.Number,
                       CultureInfo.InvariantCulture,
                       out var value)
                ? value
                : 0M;
        }
    }
}
