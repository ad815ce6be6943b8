/*
 * Validates the user's return selections and turns them into a map from item id to base-unit
 * quantity. Unselected items are ignored. The first unparsable, non-positive or excessive quantity
 * stops the process with an error message naming the item, and an empty selection is also an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraviDex.Desktop
{
    public static class ServerReturnSelection
    {
        public static bool TryBuild(IEnumerable<ServerReturnItemOption> items,
            out IReadOnlyDictionary<string, decimal> quantities,
            out string error)
        {
            // Ids are compared ordinally, so ids differing only by case stay separate keys.
            var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // A null sequence is treated as empty, which ends in the "select at least one" error
            // below.
            foreach (var item in items ?? Array.Empty<ServerReturnItemOption>())
            {
                if (item == null || !item.IsSelected) continue;
                // The text is parsed with the machine culture, without group separators, first and
                // falls back to the invariant culture only when that fails.
                if (!decimal.TryParse((item.ReturnQuantityText ?? string.Empty).Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands,
                        CultureInfo.CurrentCulture, out var quantity) &&
                    !decimal.TryParse((item.ReturnQuantityText ?? string.Empty).Trim(), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out quantity))
                {
                    quantities = null;
                    error = $"请输入有效的退货数量：{item.Name}";
                    return false;
                }
                // Zero and negative quantities are rejected, including those that parsed
                // successfully.
                if (quantity <= 0m)
                {
                    quantities = null;
                    error = $"退货数量必须大于 0：{item.Name}";
                    return false;
                }
                // The cap is RemainingBaseQuantity, so the entered text is read as base units even
                // for box sales.
                if (quantity > item.RemainingBaseQuantity)
                {
                    quantities = null;
                    error = $"退货数量超过剩余数量：{item.Name}";
                    return false;
                }
                // When two selected options share an Id, the later quantity replaces the earlier
                // one.
                result[item.Id] = quantity;
            }
            // This is reached both when nothing is selected and when the input sequence is empty
            // or null.
            if (result.Count == 0)
            {
                quantities = null;
                error = "请至少勾选一个退货商品。";
                return false;
            }
            quantities = result;
            error = string.Empty;
            return true;
        }
    }
}
