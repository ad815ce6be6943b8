/*
 * Calls the server's shift endpoints to read the running totals and orders of the current shift,
 * to close the shift, and to page through closed shifts. Each method makes one request and maps
 * the JSON into the plain ServerShift classes. The private Text, Decimal and Integer readers give
 * an empty string or zero for missing, null or unparseable fields. Time fields are parsed with any
 * UTC marker kept and then converted to local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>云端班次服务：当前班次汇总、交班日结与交班历史。</summary>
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
            // Here a body that is not an object raises an error, whereas CloseAsync treats it as a
            // failed close.
            var body = response.Body as JObject ?? throw new InvalidOperationException("交班汇总响应不是对象。");
            // A missing or unparseable since leaves the default DateTime.
            DateTime.TryParse(Text(body, "since"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var since);
            var summary = new ServerShiftSummary
            {
                OrderCount = Integer(body, "order_count"),
                TotalAmount = Decimal(body, "total_amount"),
                CashTotal = Decimal(body, "cash_total"),
                WeChatTotal = Decimal(body, "wxpay_total"),
                CreditTotal = Decimal(body, "credit_total"),
                Since = since.ToLocalTime()
            };
            // When orders is missing or not an array, the summary keeps its empty order list.
            var orders = body["orders"] as JArray;
            if (orders != null)
            {
                foreach (JObject order in orders)
                {
                    DateTime.TryParse(Text(order, "created_at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var created);
                    summary.Orders.Add(new ServerShiftOrder
                    {
                        Id = Text(order, "id"),
                        OrderNumber = Text(order, "order_number", "order_no"),
                        CreatedAt = created.ToLocalTime(),
                        PaymentMethod = Text(order, "payment_method"),
                        TotalAmount = Decimal(order, "net_amount"),
                        Discount = Decimal(order, "discount"),
                        Status = Text(order, "status"),
                        ItemCount = Integer(order, "item_count")
                    });
                }
            }
            return summary;
        }

        public async Task<ServerShiftCloseResult> CloseAsync(string employeeName, CancellationToken cancellationToken)
        {
            // The employee name goes in the query string, trimmed and escaped, and null is sent as
            // an empty value. The posted body is an empty object.
            var response = await _client.PostAsync("shift/close/?employee_name=" + Uri.EscapeDataString((employeeName ?? string.Empty).Trim()), new { }, cancellationToken).ConfigureAwait(false);
            // A reply that is not an object becomes an empty object, so the result reports failure
            // instead of throwing.
            var body = response.Body as JObject ?? new JObject();
            // Success requires ok to be present, non-null and true.
            bool success = body["ok"] != null && body["ok"].Type != JTokenType.Null && body["ok"].Value<bool>();
            return new ServerShiftCloseResult
            {
                Success = success,
                ShiftId = Text(body, "shift_id"),
                OrderCount = Integer(body, "order_count"),
                TotalAmount = Decimal(body, "total_amount"),
                Message = success ? "交班日结成功。" : "交班日结未确认成功。"
            };
        }

        /// <summary>
        /// page and size are passed through unchecked, and only that one page is returned. The
        /// total count is not exposed.
        /// </summary>
        public async Task<IReadOnlyList<ServerShiftHistoryItem>> GetHistoryAsync(int page, int size, CancellationToken cancellationToken)
        {
            var response = await _client.GetAsync($"shift/history/?page={page}&size={size}", cancellationToken).ConfigureAwait(false);
            var result = new List<ServerShiftHistoryItem>();
            foreach (JObject item in response.Items)
            {
                // A missing start time leaves the default DateTime, while a missing end time
                // leaves EndedAt null below.
                DateTime.TryParse(Text(item, "start_time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var started);
                DateTime? ended = null;
                if (DateTime.TryParse(Text(item, "end_time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedEnd))
                    ended = parsedEnd.ToLocalTime();
                result.Add(new ServerShiftHistoryItem
                {
                    Id = Text(item, "id"),
                    EmployeeName = Text(item, "employee_name"),
                    StartedAt = started.ToLocalTime(),
                    EndedAt = ended,
                    CashTotal = Decimal(item, "cash_total"),
                    WeChatTotal = Decimal(item, "wxpay_total"),
                    CreditTotal = Decimal(item, "credit_total"),
                    TotalAmount = Decimal(item, "total_amount"),
                    OrderCount = Integer(item, "order_count")
                });
            }
            return result;
        }

        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Missing, null or unparseable values all give 0.
        /// </summary>
        private static decimal Decimal(JObject item, string name)
        {
            JToken token = item[name];
            return token == null || token.Type == JTokenType.Null || !decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ? 0 : value;
        }

        private static int Integer(JObject item, string name)
        {
            JToken token = item[name];
            return token == null || token.Type == JTokenType.Null || !int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? 0 : value;
        }
    }
}
