/*
 * Calls the server's WeChat Pay endpoints for payment-code charges, order status queries and
 * refunds. CodePayAsync and QueryAsync map the JSON object reply into a WeChatCodePayResult whose
 * trade state is upper-cased, while RefundAsync reduces the reply to a bool. The OutTradeNo
 * returned by a charge is the key that QueryAsync and RefundAsync take.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class WeChatCodePayResult
    {
        /// <summary>
        /// The comparison ignores case, though Map already upper-cases the state; any state other
        /// than SUCCESS or USERPAYING leaves both flags false.
        /// </summary>
        public bool IsSuccess { get { return string.Equals(TradeState, "SUCCESS", StringComparison.OrdinalIgnoreCase); } }
        public bool IsUserPaying { get { return string.Equals(TradeState, "USERPAYING", StringComparison.OrdinalIgnoreCase); } }
        public string TradeState { get; set; } = string.Empty;
        public string OutTradeNo { get; set; } = string.Empty;
        public string TransactionId { get; set; } = string.Empty;
        /// <summary>
        /// Keeps the whole response so that fields not mapped here stay reachable.
        /// </summary>
        public JObject Raw { get; set; } = new JObject();
    }

    public sealed class WeChatPaymentService
    {
        private readonly DraviDexHttpClient _client;

        public WeChatPaymentService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");
        }

        public async Task<WeChatCodePayResult> CodePayAsync(string authCode, decimal amount, string description, string orderId, CancellationToken cancellationToken)
        {
            // Validation throws before any request is sent; description and order id may be null
            // and are then sent as empty strings.
            if (string.IsNullOrWhiteSpace(authCode)) throw new ArgumentException("付款码不能为空。", "authCode");
            if (amount <= 0) throw new ArgumentOutOfRangeException("amount");
            var response = await _client.PostAsync("wxpay/codepay/", new
            {
                auth_code = authCode.Trim(),
                amount = amount,
                body = description ?? string.Empty,
                order_id = orderId ?? string.Empty
            }, cancellationToken).ConfigureAwait(false);
            return Map(response.Body as JObject);
        }

        public async Task<WeChatCodePayResult> QueryAsync(string outTradeNo, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(outTradeNo)) throw new ArgumentException("微信商户单号不能为空。", "outTradeNo");
            var response = await _client.GetAsync("wxpay/order-query/?out_trade_no=" + Uri.EscapeDataString(outTradeNo.Trim()), cancellationToken).ConfigureAwait(false);
            return Map(response.Body as JObject);
        }

        public async Task<bool> RefundAsync(string outTradeNo, decimal amount, string reason, CancellationToken cancellationToken)
        {
            // Invalid input returns false without contacting the server, unlike the other two
            // calls, which throw.
            if (string.IsNullOrWhiteSpace(outTradeNo) || amount <= 0) return false;
            var response = await _client.PostAsync("wxpay/refund/", new
            {
                out_trade_no = outTradeNo.Trim(),
                amount = amount,
                reason = string.IsNullOrWhiteSpace(reason) ? "POS order creation failed" : reason
            }, cancellationToken).ConfigureAwait(false);
            JObject body = response.Body as JObject;
            // Reads status, falling back to refund_status; a non-object body gives an empty
            // status.
            string status = body == null ? string.Empty : Text(body, "status", "refund_status");
            // An empty status counts as accepted, as do SUCCESS and PROCESSING in any letter case;
            // any other value, e.g. FAIL, yields false.
            return string.IsNullOrWhiteSpace(status) || string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "PROCESSING", StringComparison.OrdinalIgnoreCase);
        }

        private static WeChatCodePayResult Map(JObject body)
        {
            // A missing or non-object body throws; missing fields map to empty strings, giving a
            // result that is neither a success nor paying.
            if (body == null) throw new InvalidOperationException("微信支付响应不是 JSON 对象。");
            return new WeChatCodePayResult
            {
                TradeState = Text(body, "trade_state").ToUpperInvariant(),
                OutTradeNo = Text(body, "out_trade_no"),
                TransactionId = Text(body, "transaction_id"),
                Raw = body
            };
        }

        private static string Text(JObject body, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = body[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            return string.Empty;
        }
    }
}
