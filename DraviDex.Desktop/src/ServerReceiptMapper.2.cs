/*
 * Converts a server order JSON object into receipt print data. Header fields and lines come from a
 * few small lookup helpers, each of which tries several key names in order and takes the first
 * usable value. Missing text becomes empty and missing numbers become zero, so a sparse order
 * still produces a receipt rather than an error.
 */
using System;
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
            // Each field takes the first key that has a non-blank or parseable value. OrderNumber
            // tries order_number, then order_no, then id. Total prefers payable_amount and falls
            // back to total_amount, which is also Subtotal's first choice.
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

            // A missing or non-array items value produces a receipt with no lines.
            if (order["items"] is JArray items)
            {
                // The explicit cast in this foreach throws InvalidCastException for any element
                // that is not a JSON object.
                foreach (JObject item in items)
                {
                    // The quantity is formatted invariantly with up to three decimals: 2.500
                    // becomes "2.5", and "2.5箱" when is_box_sale is true.
                    var quantity = Number(item, "quantity");
                    receipt.Items.Add(new ReceiptPrintLine(
                        Text(item, "goods_name", "name"),
                        quantity.ToString("0.###", CultureInfo.InvariantCulture) + (Boolean(item, "is_box_sale") ? "箱" : string.Empty),
                        Number(item, "unit_price", "price"),
                        Number(item, "subtotal", "amount")));
                }
            }
            return receipt;
        }

        private static string Text(JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var token = item[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    var text = token.ToString();
                    // Null tokens and blank strings are skipped, so the next key in the list is
                    // tried.
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            return string.Empty;
        }

        private static decimal Number(JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var token = item[name];
                // A value that fails to parse moves on to the next key instead of ending the
                // search. Only when every key fails does the result become 0.
                if (token != null && token.Type != JTokenType.Null &&
                    decimal.TryParse(token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                    return value;
            }
            return 0m;
        }

        private static bool Boolean(JObject item, string name)
        {
            var token = item[name];
            if (token == null || token.Type == JTokenType.Null) return false;
            // The value counts as true when it parses as a bool true ("true", "True") or is
            // exactly "1". Everything else, including "yes" and 0, is false.
            return (bool.TryParse(token.ToString(), out var value) && value) || token.ToString() == "1";
        }
    }
}
