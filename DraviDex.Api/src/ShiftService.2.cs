/*
 * Wraps two shift endpoints of the DraviDex HTTP client: reading the running totals of the current
 * shift and closing it under an employee name. Both read the response body as a JSON object. They
 * pull fields through the tolerant Text, Decimal and Integer helpers, which yield an empty string
 * or zero instead of throwing on missing or malformed values.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class ShiftService
    {
        private readonly DraviDexHttpClient _client;

        public ShiftService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");
        }

        public async Task<ServerShiftSummary> GetCurrentAsync(CancellationToken cancellationToken)
        {
            var response = await _client.GetAsync("shift/current/", cancellationToken).ConfigureAwait(false);
            JObject item = response.Body as JObject ?? throw new InvalidOperationException("交班汇总响应不是对象。");
            DateTime parsedSince;
            // The since value is parsed with its offset or Z kept, then converted to local time; a
            // missing or unreadable value falls back to DateTime.MinValue.
            if (!DateTime.TryParse(Text(item, "since"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedSince))
                parsedSince = DateTime.MinValue;
            return new ServerShiftSummary
            {
                OrderCount = Integer(item, "order_count"),
                TotalAmount = Decimal(item, "total_amount"),
                CashTotal = Decimal(item, "cash_total"),
                WeChatTotal = Decimal(item, "wxpay_total"),
                CreditTotal = Decimal(item, "credit_total"),
                Since = parsedSince.ToLocalTime()
            };
        }

        public async Task<ServerShiftCloseResult> CloseAsync(string employeeName, CancellationToken cancellationToken)
        {
            // The employee name is trimmed and URL-escaped into the query string while the request
            // body is an empty object; a null name sends an empty parameter.
            var response = await _client.PostAsync(
                "shift/close/?employee_name=" + Uri.EscapeDataString((employeeName ?? string.Empty).Trim()),
                new { }, cancellationToken).ConfigureAwait(false);
            // A non-object body is treated as an empty object, so the result reports failure with
            // zero counts instead of throwing.
            JObject item = response.Body as JObject ?? new JObject();
            bool ok = item["ok"] != null && item["ok"].Type != JTokenType.Null && item["ok"].Value<bool>();
            return new ServerShiftCloseResult
            {
                Success = ok,
                ShiftId = Text(item, "shift_id"),
                OrderCount = Integer(item, "order_count"),
                TotalAmount = Decimal(item, "total_amount"),
                Message = ok ? "交班日结成功。" : "交班日结未确认成功。"
            };
        }

        /// <summary>
        /// Returns the first listed field that is present, non-null and not blank, untrimmed. For
        /// example, names a and b with a blank a yield the text of b, and none found gives an empty
        /// string.
        /// </summary>
        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken value = item[name];
                if (value != null && value.Type != JTokenType.Null)
                {
                    string text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            return string.Empty;
        }

        private static decimal Decimal(JObject item, string name)
        {
            JToken value = item[name];
            decimal parsed;
            // Accepts numbers or numeric strings such as "12.50" in the invariant culture; null,
            // missing or unparseable values such as "abc" give 0.
            return value == null || value.Type == JTokenType.Null ||
                !decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
                ? 0m : parsed;
        }

        private static int Integer(JObject item, string name)
        {
            JToken value = item[name];
            int parsed;
            // A fractional value such as "3.5" fails integer parsing and becomes 0, as does a
            // missing field.
            return value == null || value.Type == JTokenType.Null ||
                !int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? 0 : parsed;
        }
    }
}
