/*
 * Fetches past sales orders from the server and maps each raw JSON order to a
 * ServerSalesOrderSummary for display, keeping the original JSON in Raw. ListAsync pages through
 * sales-orders for a date range, removes duplicates by id and sorts the orders newest first.
 * GetAsync returns one order's JSON unchanged. Map reads every field through a list of alternative
 * names, and the customer fields fall back from flat keys to a nested customer object. The
 * remaining classes are plain carriers for sales and shift results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>云端销售订单查询适配层：固定走 sales-orders 路由，并归一化历史字段。</summary>
    public sealed class ServerSalesHistoryService
    {
        /// <summary>
        /// Together with MaximumPages this caps a listing at 100 pages of 100, that is 10,000
        /// orders, even if the server reports more.
        /// </summary>
        private const int PageSize = 100;
        private const int MaximumPages = 100;
        private readonly DraviDexHttpClient _client;

        public ServerSalesHistoryService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<IReadOnlyList<ServerSalesOrderSummary>> ListAsync(
            DateTime startDate,
            DateTime endDate,
            CancellationToken cancellationToken = default)
        {
            // Only the date parts are compared, so both ends may fall on the same day whatever
            // their times are. The time part is also dropped when the dates are formatted.
            if (endDate.Date < startDate.Date)
                throw new ArgumentException("结束日期不能早于开始日期。");

            // Keyed by id, so an order returned on more than one page is kept once, and the later
            // copy wins.
            var byId = new Dictionary<string, ServerSalesOrderSummary>(StringComparer.Ordinal);
            for (var page = 1; page <= MaximumPages; page++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The dates are sent as yyyy-MM-dd in the invariant culture, so the terminal's
                // calendar settings cannot change their format.
                var response = await _client.GetAsync(
                    $"sales-orders/?page={page}&size={PageSize}&start_date={Uri.EscapeDataString(startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))}&end_date={Uri.EscapeDataString(endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))}",
                    cancellationToken).ConfigureAwait(false);
                foreach (JObject item in response.Items)
                {
                    var summary = Map(item);
                    // Orders without an id are dropped and never count toward the server's total.
                    if (!string.IsNullOrWhiteSpace(summary.Id)) byId[summary.Id] = summary;
                }
                // Stops on an empty page or once the distinct ids reach the reported total. For
                // example, with Total 230 the count is 100, then 200, then 230, so the loop stops
                // after page 3. If some orders lack ids, the count may never reach the total, and
                // paging continues until an empty page or the page cap.
                if (response.Items.Count == 0 || byId.Count >= response.Total) break;
            }
            // Orders whose date failed to parse carry a default time at or near the earliest
            // possible value, so they sort last.
            return byId.Values.OrderByDescending(item => item.CreatedAt).ToList();
        }

        public async Task<JObject> GetAsync(string id, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Order id is required.", nameof(id));
            var response = await _client.GetAsync($"sales-orders/{Uri.EscapeDataString(id)}/", cancellationToken).ConfigureAwait(false);
            // A body that is not an object raises an error rather than returning null.
            return response.Body as JObject ?? throw new InvalidOperationException("订单详情响应不是对象。");
        }

        private static ServerSalesOrderSummary Map(JObject item)
        {
            // A failed parse leaves created at its default value. RoundtripKind keeps a UTC
            // marker, so the later ToLocalTime shifts the time into the terminal's zone.
            DateTime.TryParse(Text(item, "created_at", "date"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var created);
            var items = item["items"] as JArray;
            var customer = item["customer"] as JObject;
            return new ServerSalesOrderSummary
            {
                Id = Text(item, "id", "order_id"),
                OrderNumber = Text(item, "order_number", "order_no"),
                CreatedAt = created.ToLocalTime(),
                CustomerName = Text(item, "customer_name", "customer_display_name", "name").IfEmpty(customer == null ? string.Empty : Text(customer, "name", "customer_name")),
                CustomerPhone = Text(item, "customer_phone", "phone").IfEmpty(customer == null ? string.Empty : Text(customer, "phone", "customer_phone")),
                CustomerType = Text(item, "customer_type").IfEmpty(customer == null ? string.Empty : Text(customer, "customer_type")),
                PaymentMethod = Text(item, "payment_method"),
                TotalAmount = Decimal(item, "payable_amount", "total_amount", "total"),
                Status = Text(item, "status"),
                ItemCount = items == null ? 0 : items.Count,
                Raw = item
            };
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
        /// Unlike Text, a name that is present but unparseable moves on to the next name. For
        /// example, payable_amount "abc" with total_amount "20" gives 20. If no name parses, the
        /// result is 0.
        /// </summary>
        private static decimal Decimal(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token != null && token.Type != JTokenType.Null && decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                    return value;
            }
            return 0;
        }
    }

    internal static class ServerSalesStringExtensions
    {
        public static string IfEmpty(this string value, string fallback)
        {
            // Whitespace counts as empty, and a null fallback becomes an empty string, so the
            // result is never null.
            return string.IsNullOrWhiteSpace(value) ? (fallback ?? string.Empty) : value;
        }
    }

    public sealed class ServerSalesOrderSummary
    {
        public string Id { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerType { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public int ItemCount { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Falls back to Id when the order number is blank.
        /// </summary>
        public string DisplayNumber => string.IsNullOrWhiteSpace(OrderNumber) ? Id : OrderNumber;
        public string CustomerDisplayText
        {
            get
            {
                // With no name, the label depends on the customer type: member gets the first
                // label and anything else the second. A phone, when present, is appended after a
                // middle dot, for example "label · phone".
                var name = string.IsNullOrWhiteSpace(CustomerName)
                    ? string.Equals(CustomerType, "member", StringComparison.OrdinalIgnoreCase) ? "会员" : "散客"
                    : CustomerName;
                return string.IsNullOrWhiteSpace(CustomerPhone) ? name : name + " · " + CustomerPhone;
            }
        }
        public string CustomerTypeText
        {
            get
            {
                if (string.Equals(CustomerType, "member", StringComparison.OrdinalIgnoreCase)) return "会员";
                if (string.Equals(CustomerType, "wholesale", StringComparison.OrdinalIgnoreCase)) return "批发客户";
                // An unknown or empty type gets the same label as a walk-in customer.
                return "散客";
            }
        }
        public Newtonsoft.Json.Linq.JObject Raw { get; set; } = new Newtonsoft.Json.Linq.JObject();
    }
    public sealed class ServerShiftOrder
    {
        public string Id { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string PaymentMethod { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public decimal Discount { get; set; }
        public string Status { get; set; } = string.Empty;
        public int ItemCount { get; set; }
    }

    public sealed class ServerShiftSummary
    {
        public int OrderCount { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal CashTotal { get; set; }
        /// <summary>
        /// ShiftService fills this from wxpay_total.
        /// </summary>
        public decimal WeChatTotal { get; set; }
        public decimal CreditTotal { get; set; }
        public DateTime Since { get; set; }
        public System.Collections.Generic.List<ServerShiftOrder> Orders { get; set; } = new System.Collections.Generic.List<ServerShiftOrder>();
    }

    public sealed class ServerShiftCloseResult
    {
        public bool Success { get; set; }
        public string ShiftId { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalAmount { get; set; }
        public string Message { get; set; } = string.Empty;
    }
    public sealed class ServerShiftHistoryItem
    {
        public string Id { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// ShiftService leaves this null when end_time is missing or cannot be parsed.
        /// </summary>
        public DateTime? EndedAt { get; set; }
        public decimal CashTotal { get; set; }
        public decimal WeChatTotal { get; set; }
        public decimal CreditTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public int OrderCount { get; set; }
    }
}
