/*
 * Turns a server order JSON object into receipt print data. Each field is read from the first
 * usable key among alternatives, and a missing field gives empty text or zero instead of an error.
 * Each item becomes a print line whose quantity label and detail text depend on whether it is a
 * combo or a box sale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public static class ServerReceiptMapper
    {
        public static ReceiptPrintData Map(JObject order, string companyName)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            // Subtotal prefers total_amount, then gross_amount. Total prefers payable_amount, then
            // total_amount, so an order that has only total_amount prints the same value for both.
            var receipt = new ReceiptPrintData
            {
                CompanyName = companyName ?? string.Empty,
                OrderNumber = Text(order, "order_number", "order_no", "id"),
                DateTimeText = Text(order, "created_at"),
                CustomerName = Text(order, "customer_name"),
                CustomerPhone = Text(order, "customer_phone"),
                PaymentMethod = Text(order, "payment_method"),
                Discount = Number(order, "discount"),
                RoundOff = Number(order, "round_off"),
                Subtotal = Number(order, "total_amount", "gross_amount"),
                Total = Number(order, "payable_amount", "total_amount")
            };
            // A missing or non-array items value gives a receipt with no lines.
            var items = order["items"] as JArray;
            if (items != null)
            {
                foreach (JObject item in items)
                {
                    decimal qty = Number(item, "quantity");
                    bool isCombo = string.Equals(Text(item, "item_type"), "combo", StringComparison.OrdinalIgnoreCase);
                    bool isBox = Boolean(item, "is_box_sale");
                    decimal price = Number(item, "unit_price", "price");
                    string details = ComboDetails(item);
                    // Combo details take priority. Box details are built only when there is no
                    // combo text and is_box_sale is true. box_qty is truncated by the int cast, so
                    // 12.9 becomes 12.
                    if (string.IsNullOrWhiteSpace(details) && isBox)
                    {
                        details = ReceiptPrintLine.BuildBoxDetails(price,
                            (int)Number(item, "box_qty"), Text(item, "base_unit", "unit"));
                    }
                    // "0.###" in the invariant culture drops trailing zeros, so 2.500 becomes
                    // "2.5". The combo suffix 套 takes priority over the box suffix 箱, for example
                    // "2套".
                    receipt.Items.Add(new ReceiptPrintLine(
                        Text(item, "goods_name", "name"),
                        qty.ToString("0.###", CultureInfo.InvariantCulture) + (isCombo ? "套" : (isBox ? "箱" : string.Empty)),
                        price,
                        Number(item, "subtotal", "amount"),
                        details));
                }
            }
            return receipt;
        }

        /// <summary>
        /// Returns the value of the first key that is present and not blank, in the order given. A
        /// blank value falls through to the next key, and if no key qualifies the result is empty.
        /// </summary>
        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                string value = item[name]?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, which allows a sign, a
        /// decimal point and thousands separators but no exponent. An unparseable value falls
        /// through to the next key, so "abc" in unit_price falls back to price. If no key parses,
        /// the result is 0.
        /// </summary>
        private static decimal Number(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token != null && token.Type != JTokenType.Null &&
                    decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out decimal value))
                {
                    return value;
                }
            }
            return 0M;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case. Otherwise only the exact
        /// text "1" counts as true, so 0, "yes" or a missing key gives false.
        /// </summary>
        private static bool Boolean(JObject item, string name)
        {
            JToken token = item[name];
            if (token == null || token.Type == JTokenType.Null) return false;
            return bool.TryParse(token.ToString(), out bool value) ? value : token.ToString() == "1";
        }
        /// <summary>
        /// Skips entries that are not objects, have no name, or have a non-positive quantity.
        /// quantity_per_set is preferred over quantity. For example, Cola 1 and Fries 0.5 give
        /// "Cola×1 + Fries×0.5", and the result is empty when no entry qualifies.
        /// </summary>
        private static string ComboDetails(JObject item)
        {
            var components = item["combo_components"] as JArray;
            if (components == null || components.Count == 0) return string.Empty;
            var parts = new List<string>();
            foreach (JToken token in components)
            {
                var component = token as JObject;
                if (component == null) continue;
                string name = Text(component, "goods_name", "name");
                decimal quantity = Number(component, "quantity_per_set", "quantity");
                if (!string.IsNullOrWhiteSpace(name) && quantity > 0M)
                    parts.Add(name + "×" + quantity.ToString("0.###", CultureInfo.InvariantCulture));
            }
            return string.Join(" + ", parts);
        }
    }
}
