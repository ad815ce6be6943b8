/*
 * Validated goods-and-quantity pair inside a bundle: construction throws on a blank goods id or a
 * quantity of zero or less, and a null name becomes empty, so every instance has a usable id and a
 * positive count.
 */
using System;

namespace DraviDex.Data
{
    public sealed class CachedComboComponent
    {
        public CachedComboComponent(string goodsId, string goodsName, int quantity)
        {
            if (string.IsNullOrWhiteSpace(goodsId))
                throw new ArgumentException("Combo component goods id is required.", nameof(goodsId));
            if (quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(quantity));
            GoodsId = goodsId;
            GoodsName = goodsName ?? string.Empty;
            Quantity = quantity;
        }

        public string GoodsId { get; }
        public string GoodsName { get; }
        public int Quantity { get; }
    }
}
