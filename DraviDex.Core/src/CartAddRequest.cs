/*
 * Carries one item that a caller asks PosCart to add, validated on creation: a goods id is
 * required, the quantity must be above zero, a box sale needs a box size above 1, and a combo item
 * may not be a box sale. A whitespace combo id becomes null, and a null name or image becomes empty.
 */
using System;

namespace DraviDex.Core
{
    public sealed class CartAddRequest
    {
        public CartAddRequest(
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

            if (quantity <= 0)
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
            // BoxQty is kept as given; CartLine later forces it to 1 for unit sales and rejects a
            // box sale with 1 or less.
            BoxQty = boxQty;
            ComboId = string.IsNullOrWhiteSpace(comboId) ? null : comboId;
            ImageUrl = imageUrl ?? string.Empty;

            if (ComboId != null && isBoxSale)
            {
                throw new ArgumentException("Combo items cannot use box sale.", nameof(isBoxSale));
            }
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
    }
}
