/*
 * Builds selectable return options from a server order detail, one option for each line that still
 * has quantity left to return. Box-sale lines are converted between boxes and base units. The
 * ordered quantity is multiplied by the box size before the already-returned base quantity is
 * subtracted, and lines with nothing left or no id are dropped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public static class ServerReturnItemMapper
    {
        public static IEnumerable<ServerReturnItemOption> Map(JObject? detail)
        {
            // A null detail or a missing or non-array items value yields an empty sequence.
            if (detail?["items"] is not JArray items) yield break;
            // OfType silently skips array elements that are not JSON objects.
            foreach (var item in items.OfType<JObject>())
            {
                var itemId = Text(item, "id");
                var orderedNumber = Number(item, "quantity");
                var returnedNumber = Number(item, "returned_quantity");
                var isBoxSale = Boolean(item, "is_box_sale");
                // The cast truncates, so a box_qty of 12.7 becomes 12. Box sizes of 1 or less, or
                // any non-box line, use a factor of 1 below.
                var boxQty = (int)Number(item, "box_qty");
                var factor = isBoxSale && boxQty > 1 ? boxQty : 1;
                // Example: a box sale with quantity 2, box_qty 12 and returned_quantity 5 gives 2
                // × 12 − 5 = 19 base units remaining. That is shown as 19/12 boxes remaining and
                // 5/12 boxes returned.
                var remainingBase = (isBoxSale ? orderedNumber * factor : orderedNumber) - returnedNumber;
                // Fully returned lines (remaining 0 or less) and lines without an id are not
                // offered.
                if (remainingBase <= 0m || string.IsNullOrWhiteSpace(itemId)) continue;
                yield return new ServerReturnItemOption
                {
                    Id = itemId,
                    Name = Text(item, "goods_name", "name"),
                    Quantity = orderedNumber,
                    ReturnedQuantity = isBoxSale ? returnedNumber / factor : returnedNumber,
                    RemainingQuantity = isBoxSale ? remainingBase / factor : remainingBase,
                    RemainingBaseQuantity = remainingBase,
                    IsBoxSale = isBoxSale,
                    BoxQty = factor,
                    BaseUnit = Text(item, "base_unit", "unit"),
                    ReturnQuantityText = remainingBase.ToString("0.###")
                };
            }
        }

        private static string Text(JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var token = item[name];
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
            // Numeric JValues are formatted invariantly before parsing, so a decimal value
            // round-trips even on a machine whose culture uses a comma separator.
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
    }
}
