/*
 * Holds one immutable priced cart line and builds the key that PosCart merges on. It rejects a
 * missing goods id, a negative quantity, a box sale with a box size of 1 or less, and a combo sold
 * by the box. Unlike CartAddRequest, it allows a quantity of zero. Gross and base-unit quantity
 * are computed on each read.
 */
using System;

namespace DraviDex.Core
{
    public sealed class CartLine
    {
        public CartLine(
            string goodsId,
            string name,
            decimal quantity,
            Money unitPrice,
            bool isBoxSale,
            int boxQty,
            string comboId = null,
            string imageUrl = null)
        {
            if (string.IsNullOrWhiteSpace(goodsId))
            {
                throw new ArgumentException("Goods id is required.", nameof(goodsId));
            }

            if (quantity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity));
            }

            if (isBoxSale && boxQty <= 1)
            {
                throw new ArgumentOutOfRangeException(nameof(boxQty));
            }

            GoodsId = goodsId;
            Name = name ?? string.Empty;
            Quantity = quantity;
            UnitPrice = unitPrice;
            IsBoxSale = isBoxSale;
            // Unit sales always hold BoxQty 1, so BaseUnitQuantity equals Quantity for them.
            BoxQty = isBoxSale ? boxQty : 1;
            ComboId = string.IsNullOrWhiteSpace(comboId) ? null : comboId;
            ImageUrl = imageUrl ?? string.Empty;

            if (ComboId != null && isBoxSale)
            {
                throw new ArgumentException("Combo items cannot use box sale.", nameof(isBoxSale));
            }

            LineKey = BuildKey(goodsId, unitPrice, IsBoxSale, BoxQty, ComboId);
        }

        public string GoodsId { get; }
        public string Name { get; }
        public decimal Quantity { get; }
        public Money UnitPrice { get; }
        public bool IsBoxSale { get; }
        public int BoxQty { get; }
        public string ComboId { get; }
        public string ImageUrl { get; }
        public bool IsCombo => ComboId != null;
        public bool IsQuickSale => GoodsId.StartsWith("quick_", StringComparison.Ordinal);
        public string LineKey { get; }
        /// <summary>
        /// Money rounds the product to two places; for example, 0.99 times 1.5 is 1.485, which
        /// becomes 1.49.
        /// </summary>
        public Money Gross => UnitPrice * Quantity;
        /// <summary>
        /// Counts in single units: 3 boxes of 12 give 36.
        /// </summary>
        public decimal BaseUnitQuantity => Quantity * BoxQty;

        public static string BuildKey(
            string goodsId,
            Money price,
            bool isBoxSale,
            int boxQty,
            string comboId = null)
        {
            // Combo lines are keyed by combo id instead of goods id. For example, goods A1 at 2.50
            // gives goods|A1|2.50|unit, or goods|A1|2.50|box12 when sold in boxes of 12.
            return (string.IsNullOrWhiteSpace(comboId) ? ("goods|" + goodsId) : ("combo|" + comboId)) +
                   "|" +
                   price.Amount.ToString("0.00") +
                   "|" +
                   (isBoxSale ? "box" + boxQty : "unit");
        }
    }
}
