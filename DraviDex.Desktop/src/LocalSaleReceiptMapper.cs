/*
 * Builds ReceiptPrintData for reprinting a saved sale. Company fields come from the parameters,
 * the header and totals come from the record, and item lines are parsed back out of the record's
 * plain DetailsText. A text line of the form "name × qty [unit] ￥subtotal" becomes an item, and a
 * following "箱规:" line is attached to the previous item as its extra text. Any other line is
 * dropped. If nothing matches but text exists, the whole text is printed as a single catch-all
 * item so the details still appear.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using DraviDex.Data;
using DraviDex.Hardware.Printing;

namespace DraviDex.Desktop
{
    public static class LocalSaleReceiptMapper
    {
        /// <summary>
        /// The match is anchored, the name is lazy, and the unit may only be 套 or 箱. For example,
        /// "Tea × 2 箱 ￥36.00" gives the name Tea, quantity 2, unit 箱 and subtotal 36.00.
        /// </summary>
        private static readonly Regex LinePattern = new Regex(
            @"^(?<name>.+?)\s+×\s+(?<quantity>[0-9.]+)(?:\s+(?<unit>套|箱))?\s+￥(?<subtotal>[0-9.]+)$",
            RegexOptions.Compiled);

        public static ReceiptPrintData Map(
            LocalSaleRecord record,
            string companyName,
            string companyPhone = "",
            string companyAddress = "")
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            // The pre-discount subtotal is rebuilt by adding the discount and round-off back to
            // the total. For example, total 95, discount 5 and round-off 0 give 100, and a
            // negative sum is clamped to 0 in the initializer.
            var subtotal = record.Total + record.Discount + record.RoundOff;
            var data = new ReceiptPrintData
            {
                CompanyName = companyName ?? string.Empty,
                CompanyPhone = companyPhone ?? string.Empty,
                CompanyAddress = companyAddress ?? string.Empty,
                OrderNumber = record.DisplayNumber,
                DateTimeText = record.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                CustomerName = record.CustomerName,
                CustomerPhone = record.CustomerPhone,
                PaymentMethod = record.PaymentMethod,
                Subtotal = Math.Max(0m, subtotal),
                Discount = record.Discount,
                RoundOff = record.RoundOff,
                Total = record.Total
            };
            foreach (var line in ParseLines(record.DetailsText))
            {
                data.Items.Add(line);
            }
            // This fallback fires only when the text exists but no line matched the pattern.
            if (data.Items.Count == 0 && !string.IsNullOrWhiteSpace(record.DetailsText))
            {
                // The fallback line uses ItemCount as its quantity text, a zero unit price and the
                // record total as its subtotal, and carries the whole details text as its extra
                // text.
                data.Items.Add(new ReceiptPrintLine(
                    "历史销售明细",
                    record.ItemCount.ToString(CultureInfo.InvariantCulture),
                    0m,
                    record.Total,
                    record.DetailsText));
            }
            return data;
        }

        private static System.Collections.Generic.List<ReceiptPrintLine> ParseLines(string detailsText)
        {
            var result = new System.Collections.Generic.List<ReceiptPrintLine>();
            var separators = new[] { '\r', '\n' };
            // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF text from producing
            // blank lines.
            var rawLines = (detailsText ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in rawLines)
            {
	                var line = rawLine.Trim();
	                var match = LinePattern.Match(line);
	                if (!match.Success)
	                {
	                    // A 箱规 line is attached only after an item exists, so one that appears
	                    // before any item is discarded. The earlier line is replaced by a copy
	                    // that carries this text.
	                    if (result.Count > 0 && line.StartsWith("箱规:", StringComparison.Ordinal))
	                    {
	                        ReceiptPrintLine previous = result[result.Count - 1];
	                        result[result.Count - 1] = new ReceiptPrintLine(
	                            previous.Name,
	                            previous.QuantityText,
	                            previous.UnitPrice,
	                            previous.Subtotal,
	                            line);
	                    }
	                    continue;
	                }
                var unit = match.Groups["unit"].Value;
	                // The pattern accepts strings such as "1.2.3", which ParseDecimal turns into
	                // 0.
	                var quantity = ParseDecimal(match.Groups["quantity"].Value);
                var subtotal = ParseDecimal(match.Groups["subtotal"].Value);
                // The quantity is printed with up to three decimals followed by the unit, so 2 and
                // 箱 give "2箱". The unit price is the subtotal divided by the quantity, rounded
                // half away from zero, so 10 ÷ 3 gives 3.33. A zero quantity gives 0 and avoids
                // dividing by zero.
                result.Add(new ReceiptPrintLine(
                    match.Groups["name"].Value.Trim(),
                    quantity.ToString("0.###", CultureInfo.InvariantCulture) + unit,
                    quantity > 0m ? decimal.Round(subtotal / quantity, 2, MidpointRounding.AwayFromZero) : 0m,
	                    subtotal,
	                    string.Empty));
	            }
            return result;
        }

        private static decimal ParseDecimal(string value)
        {
            // Unparseable text counts as 0 instead of throwing.
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                return 0m;
            }
            return parsed;
        }
    }
}
