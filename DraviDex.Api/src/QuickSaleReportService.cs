/*
 * Builds a quick-sale report query from a date range and optional staff and goods filters, sends
 * it through the shared DraviDexHttpClient, and maps each returned item into an immutable
 * QuickSaleReportRow. The service holds nothing but the client, so calls do not affect each other.
 * Field parsing is lenient: a missing, null or unparsable field becomes an empty string or zero
 * instead of failing the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class QuickSaleReportRow
    {
        /// <summary>
        /// Null strings become empty strings, so consumers can bind or compare the text properties
        /// without null checks; numbers are stored as given.
        /// </summary>
        public QuickSaleReportRow(string saleDate, string goodsName, string employeeName, int orderCount, decimal quantity, decimal amount, string lastAt)
        {
            SaleDate = saleDate ?? string.Empty;
            GoodsName = goodsName ?? string.Empty;
            EmployeeName = employeeName ?? string.Empty;
            OrderCount = orderCount;
            Quantity = quantity;
            Amount = amount;
            LastAt = lastAt ?? string.Empty;
        }

        public string SaleDate { get; }
        public string GoodsName { get; }
        public string EmployeeName { get; }
        public int OrderCount { get; }
        public decimal Quantity { get; }
        public decimal Amount { get; }
        public string LastAt { get; }
    }

    public sealed class QuickSaleReportService
    {
        private readonly DraviDexHttpClient _client;
        public QuickSaleReportService(DraviDexHttpClient client) { _client = client ?? throw new ArgumentNullException(nameof(client)); }
        public async Task<IReadOnlyList<QuickSaleReportRow>> QueryAsync(DateTime startDate, DateTime endDate, string employeeName, string goodsName, CancellationToken cancellationToken)
        {
            // Only calendar days are compared, so an end on the same day as the start passes even
            // if its time is earlier; an end one day before the start throws.
            if (endDate.Date < startDate.Date) throw new ArgumentException("End date cannot be before start date.", nameof(endDate));
            // Both dates are written as yyyy-MM-dd with the invariant culture, so the query never
            // depends on the machine's locale or calendar, and the time of day is dropped.
            var path = "sales-orders/quick-sale-report/?start_date=" + Uri.EscapeDataString(startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + "&end_date=" + Uri.EscapeDataString(endDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Blank or whitespace-only filters are left out of the query entirely; present ones
            // are trimmed and escaped, so a name such as A&B is sent as A%26B and cannot split the
            // query string.
            if (!string.IsNullOrWhiteSpace(employeeName)) path += "&employee_name=" + Uri.EscapeDataString(employeeName.Trim());
            if (!string.IsNullOrWhiteSpace(goodsName)) path += "&name=" + Uri.EscapeDataString(goodsName.Trim());
            var response = await _client.GetAsync(path, cancellationToken).ConfigureAwait(false);
            var rows = new List<QuickSaleReportRow>();
            // Each element of Items is cast to JObject, so a non-object element throws rather than
            // being skipped.
            foreach (JObject item in response.Items)
            {
                rows.Add(new QuickSaleReportRow(Text(item, "sale_date"), Text(item, "goods_name"), Text(item, "employee_name"), Integer(item, "order_count"), Number(item, "quantity"), Number(item, "amount"), Text(item, "last_at")));
            }
            return rows;
        }
        private static string Text(JObject item, string name) { var v = item[name]; return v == null || v.Type == JTokenType.Null ? string.Empty : v.ToString(); }
        /// <summary>
        /// The text is parsed with int.TryParse under the invariant culture; a missing key or
        /// anything TryParse rejects, such as "abc", becomes 0.
        /// </summary>
        private static int Integer(JObject item, string name) { var v = item[name]; return v != null && int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0; }
        /// <summary>
        /// NumberStyles.Number accepts a sign, thousands separators and a decimal point, so
        /// "1,234.50" parses as 1234.50; missing or unparsable values become 0.
        /// </summary>
        private static decimal Number(JObject item, string name) { var v = item[name]; return v != null && decimal.TryParse((v as JValue)?.ToString(CultureInfo.InvariantCulture) ?? v.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0M; }
    }

    /// <summary>
    /// Settable data holder with no validation or defaults, so every property keeps its type's
    /// default until assigned.
    /// </summary>
    public sealed class ScaleBarcodeResolution
    {
        public bool Found { get; set; }
        public string Barcode { get; set; }
        public string GoodsId { get; set; }
        public string Name { get; set; }
        public decimal QuantityKg { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal MemberPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal TotalPrice { get; set; }
        public string Unit { get; set; }
        public string ImageUrl { get; set; }
        public bool IsBoxable { get; set; }
        public int BoxQty { get; set; }
    }
}
