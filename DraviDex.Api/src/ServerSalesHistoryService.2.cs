/*
 * Reads sales-order history and single orders from the server. ListAsync requests pages of 100 for
 * a date range and maps each item with Map into a ServerSalesOrderSummary, keeping one summary per
 * id. It stops on an empty page, when the count collected reaches the server's total, or after 100
 * pages, then sorts the orders newest first. Map and its readers take the first usable field among
 * alternative names.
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
    public sealed class ServerSalesOrderSummary
    {
        public string Id { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;
        /// <summary>
        /// Falls back to Id when no order number was read.
        /// </summary>
        public string DisplayNumber => string.IsNullOrWhiteSpace(OrderNumber) ? Id : OrderNumber;
        public DateTime CreatedAt { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public JObject Raw { get; set; } = new JObject();
    }

    public sealed class ServerSalesHistoryService
    {
        private const int PageSize = 100;
        /// <summary>
        /// With both limits, one call gathers at most 100 pages of 100, so 10,000 orders.
        /// </summary>
        private const int MaximumPages = 100;
        private readonly DraviDexHttpClient _client;

        public ServerSalesHistoryService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<IReadOnlyList<ServerSalesOrderSummary>> ListAsync(
            DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
        {
            // Only the date parts are compared, and only dates are sent in the query, so the times
            // of day have no effect.
            if (endDate.Date < startDate.Date) throw new ArgumentException("结束日期不能早于开始日期。");
            Dictionary<string, ServerSalesOrderSummary> orders = new Dictionary<string, ServerSalesOrderSummary>(StringComparer.Ordinal);
            for (int page = 1; page <= MaximumPages; page++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ApiResponse response = await _client.GetAsync("sales-orders/?page=" + page +
                    "&size=" + PageSize +
                    "&start_date=" + Uri.EscapeDataString(startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) +
                    "&end_date=" + Uri.EscapeDataString(endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    cancellationToken).ConfigureAwait(false);
                foreach (JObject item in response.Items)
                {
                    ServerSalesOrderSummary summary = Map(item);
                    // Orders without an id are dropped. A later copy of the same id overwrites the
                    // earlier one, so an order seen on two pages counts once.
                    if (!string.IsNullOrWhiteSpace(summary.Id)) orders[summary.Id] = summary;
                }
                // Because dropped and duplicate items lower the count, it may never reach Total.
                // The empty-page check or the page cap then ends the loop. For example, with Total
                // 250 and unique ids, the loop stops after page 3.
                if (response.Items.Count == 0 || orders.Count >= response.Total) break;
            }
            // Orders whose date could not be parsed carry the converted minimum date and sort to
            // the end.
            return orders.Values.OrderByDescending(item => item.CreatedAt).ToList();
        }

        public async Task<JObject> GetAsync(string id, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Order id is required.", nameof(id));
            ApiResponse response = await _client.GetAsync("sales-orders/" + Uri.EscapeDataString(id) + "/", cancellationToken).ConfigureAwait(false);
            // A non-object detail body throws instead of returning null.
            return response.Body as JObject ?? throw new InvalidOperationException("订单详情响应不是对象。");
        }

        private static ServerSalesOrderSummary Map(JObject item)
        {
            // created_at is preferred over date. RoundtripKind keeps the kind implied by a
            // timestamp's suffix, so ToLocalTime converts from the right zone.
            if (!DateTime.TryParse(Text(item, "created_at", "date"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTime created))
            {
                created = DateTime.MinValue;
            }
            JArray items = item["items"] as JArray;
            return new ServerSalesOrderSummary
            {
                Id = Text(item, "id", "order_id"),
                OrderNumber = Text(item, "order_number", "order_no"),
                CreatedAt = created.ToLocalTime(),
                CustomerName = Text(item, "customer_name", "name"),
                PaymentMethod = Text(item, "payment_method"),
                TotalAmount = Decimal(item, "payable_amount", "total_amount", "total"),
                Status = Text(item, "status"),
                ItemCount = items == null ? 0 : items.Count,
                Raw = item,
            };
        }

        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token == null || token.Type == JTokenType.Null) continue;
                string value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Unlike Text, a present but unparseable value is skipped in favour of the next name. For
        /// example {"payable_amount":"n/a","total":"30"} gives 30. It returns 0 when no name
        /// parses.
        /// </summary>
        private static decimal Decimal(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token != null && token.Type != JTokenType.Null
                    && decimal.TryParse(token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
                {
                    return value;
                }
            }
            return 0m;
        }
    }
}
