/*
 * Builds the printable return receipt from the order detail, the server's return result and the
 * chosen quantity for each item id. Header fields come from the result and the detail, with zero
 * or empty defaults when either is null. Lines are produced only for items that have a positive
 * entry in the quantities map. Each line's refund is the base-unit price times the returned
 * quantity, both rounded to two decimals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DraviDex.Api;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public static class ServerReturnReceiptMapper
    {
        public static ReturnReceiptPrintData Map(JObject? detail,
            SalesReturnResult? result,
            IReadOnlyDictionary<string, decimal> quantities,
            string shopName,
            string reason,
            string? signaturePath,
            string? companyPhone = null,
            string? companyAddress = null)
        {
            var print = new ReturnReceiptPrintData
            {
                CompanyName = shopName ?? string.Empty,
                CompanyPhone = companyPhone ?? string.Empty,
                CompanyAddress = companyAddress ?? string.Empty,
                ReturnNumber = TokenText(result?.Raw, "return_id"),
                OrderNumber = TokenText(detail, "order_number"),
                DateTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                CustomerName = TokenText(detail, "customer_name"),
                Reason = reason ?? string.Empty,
                RefundStatus = RefundStatusText(result?.RefundStatus ?? string.Empty),
                RefundTotal = result?.RefundTotal ?? 0m,
                RefundCash = result?.RefundCash ?? 0m,
                RefundOnline = result?.RefundOnline ?? 0m,
                RefundBalance = result?.RefundBalance ?? 0m,
                SignatureReference = string.IsNullOrWhiteSpace(signaturePath)
                    ? string.Empty
                    : Path.GetFileNameWithoutExtension(signaturePath)
            };
            // A null detail or missing items produces a receipt with no lines.
            var items = detail?["items"] as JArray ?? new JArray();
            foreach (var item in items.OfType<JObject>())
            {
                var itemId = TokenText(item, "id");
                // An item is skipped when its id is blank, the map is null, or it has no positive
                // quantity. A null map therefore yields no lines at all.
                if (string.IsNullOrWhiteSpace(itemId) ||
                    quantities == null ||
                    !quantities.TryGetValue(itemId, out var returnQuantity) ||
                    returnQuantity <= 0m)
                    continue;
                var isBoxSale = Boolean(item, "is_box_sale");
                // The cast truncates box_qty. Non-box lines, and box sizes of 1 or less, use a
                // factor of 1.
                var boxQty = (int)Number(item, "box_qty");
                var factor = isBoxSale && boxQty > 1 ? boxQty : 1;
                // unit_price is per box for box sales, so it is divided down to a base-unit price.
                // For example, 24.00 with box_qty 12 gives 2.00.
                var unitPrice = Round(Number(item, "unit_price") / factor);
                print.Items.Add(new ReturnReceiptPrintLine
                {
                    Name = TokenText(item, "goods_name", "name"),
                    QuantityText = returnQuantity.ToString("0.###"),
                    Unit = TokenText(item, "base_unit", "unit"),
                    UnitPrice = unitPrice,
                    RefundAmount = Round(unitPrice * returnQuantity)
                });
            }
            // When the server reports no positive refund total, the sum of the line refunds is
            // used instead.
            if (print.RefundTotal <= 0m) print.RefundTotal = print.Items.Sum(item => item.RefundAmount);
            return print;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Unknown statuses are shown as given, and
        /// blank statuses show "已受理".
        /// </summary>
        public static string RefundStatusText(string status) => (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "success" => "退款成功",
            "pending" or "processing" => "退款处理中",
            "failed" or "closed" or "abnormal" => "退款异常，请商户核对",
            "not_required" => "现金/赊账已处理",
            _ => string.IsNullOrWhiteSpace(status) ? "已受理" : status
        };

        private static string TokenText(JObject? body, params string[] names)
        {
            if (body == null) return string.Empty;
            foreach (var name in names)
            {
                var token = body[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    var text = token.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            return string.Empty;
        }

        private static decimal Number(JObject item, string name)
        {
            var token = item[name];
            return token != null && token.Type != JTokenType.Null &&
                   decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0m;
        }

        private static bool Boolean(JObject item, string name)
        {
            var token = item[name];
            return token != null && token.Type != JTokenType.Null &&
                   ((bool.TryParse(token.ToString(), out var value) && value) || token.ToString() == "1");
        }

        /// <summary>
        /// Rounds to cents with halves going away from zero: 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
