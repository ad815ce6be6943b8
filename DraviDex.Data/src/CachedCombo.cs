/*
 * Immutable view of one bundle that normalizes its input when built. A blank id throws, null texts
 * become empty strings, a negative set count becomes zero, and components are merged by goods id.
 * ComponentsText turns the merged list into a single display line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviDex.Data
{
    public sealed class CachedCombo
    {
        public CachedCombo(
            string comboId,
            string name,
            string barcode,
            decimal sellingPrice,
            decimal memberPrice,
            string imageUrl,
            int availableSets,
            IEnumerable<CachedComboComponent> components)
        {
            if (string.IsNullOrWhiteSpace(comboId))
                throw new ArgumentException("Combo id is required.", nameof(comboId));
            ComboId = comboId;
            Name = name ?? string.Empty;
            Barcode = barcode ?? string.Empty;
            SellingPrice = sellingPrice;
            MemberPrice = memberPrice;
            ImageUrl = imageUrl ?? string.Empty;
            AvailableSets = Math.Max(0, availableSets);
            // Null components are dropped, then entries with the same goods id are merged,
            // compared ordinally so case matters. For example, G1×2 and G1×3 become one G1×5,
            // named by the first non-blank name in the group. Groups keep the order in which each
            // goods id first appeared.
            Components = (components ?? Enumerable.Empty<CachedComboComponent>())
                .Where(component => component != null)
                .GroupBy(component => component.GoodsId, StringComparer.Ordinal)
                .Select(group => new CachedComboComponent(
                    group.Key,
                    group.Select(component => component.GoodsName)
                        .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)) ?? string.Empty,
                    group.Sum(component => component.Quantity)))
                .ToList();
        }

        public string ComboId { get; }
        public string Name { get; }
        public string Barcode { get; }
        public decimal SellingPrice { get; }
        public decimal MemberPrice { get; }
        public string ImageUrl { get; }
        public int AvailableSets { get; }
        public IReadOnlyList<CachedComboComponent> Components { get; }

        public string ComponentsText
        {
            get
            {
                // Joins the parts with " + " and uses the goods id when a name is blank, giving
                // for example Cola×2 + G7×1; with no components the result is an empty string.
                return string.Join(" + ", Components.Select(component =>
                    (string.IsNullOrWhiteSpace(component.GoodsName)
                        ? component.GoodsId
                        : component.GoodsName) + "×" + component.Quantity));
            }
        }
    }
}
