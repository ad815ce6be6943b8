/*
 * Keeps the till's editable basket. Add merges an item into an existing line when its key matches,
 * and SetQuantity changes or removes a line by key. Totals come from read-only CartLine snapshots
 * passed to CartCalculator. The mutable lines stay private, so all changes go through these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviDex.Core
{
    public sealed class PosCart
    {
        private readonly List<MutableLine> _lines = new List<MutableLine>();

        /// <summary>
        /// Builds new CartLine copies on every read, so a list obtained earlier does not show later
        /// changes, and each copy runs CartLine's checks again.
        /// </summary>
        public IReadOnlyList<CartLine> Lines =>
            _lines.Select(line => line.Snapshot()).ToList();

        public void Add(CartAddRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The key depends on the goods or combo id, the rounded price and the sale mode, so
            // the same goods at a different price, or sold by the box, gets its own line.
            var key = CartLine.BuildKey(
                request.GoodsId,
                request.UnitPrice,
                request.IsBoxSale,
                request.BoxQty,
                request.ComboId);
            var existing = _lines.FirstOrDefault(line => line.Key == key);
            if (existing == null)
            {
                _lines.Add(new MutableLine(
                    key,
                    request.GoodsId,
                    request.Name,
                    request.Quantity,
                    request.UnitPrice,
                    request.IsBoxSale,
                    request.BoxQty,
                    request.ComboId,
                    request.ImageUrl));
                return;
            }

            // On a merge only the quantity grows and a missing image is filled in; the name and
            // other fields stay as first added. Example: adding 2 and then 3 of the same goods at
            // 1.20 gives one line of 5.
            existing.Quantity += request.Quantity;
            if (string.IsNullOrWhiteSpace(existing.ImageUrl) && !string.IsNullOrWhiteSpace(request.ImageUrl))
            {
                existing.ImageUrl = request.ImageUrl;
            }
        }

        /// <summary>
        /// Takes the key from a line's LineKey, which matches the stored key because both come from
        /// BuildKey with the same values. A quantity of zero removes the line, and an unknown key
        /// throws.
        /// </summary>
        public void SetQuantity(string key, decimal quantity)
        {
            if (quantity < 0m)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity));
            }

            var existing = _lines.FirstOrDefault(item => item.Key == key);
            if (existing == null)
            {
                throw new KeyNotFoundException("Cart line was not found: " + key);
            }

            if (quantity == 0m)
            {
                _lines.Remove(existing);
                return;
            }

            existing.Quantity = quantity;
        }

        public void Clear()
        {
            _lines.Clear();
        }

        public CartTotals Calculate(Money discount, Money roundOff)
        {
            return CartCalculator.Calculate(Lines, discount, roundOff);
        }

        private sealed class MutableLine
        {
            public MutableLine(
                string key,
                string goodsId,
                string name,
                decimal quantity,
                Money unitPrice,
                bool isBoxSale,
                int boxQty,
                string comboId,
                string imageUrl)
            {
                Key = key;
                GoodsId = goodsId;
                Name = name;
                Quantity = quantity;
                UnitPrice = unitPrice;
                IsBoxSale = isBoxSale;
                BoxQty = boxQty;
                ComboId = comboId;
                ImageUrl = imageUrl ?? string.Empty;
            }

            public string Key { get; }
            public string GoodsId { get; }
            public string Name { get; }
            public decimal Quantity { get; set; }
            public Money UnitPrice { get; }
            public bool IsBoxSale { get; }
            public int BoxQty { get; }
            public string ComboId { get; }
            public string ImageUrl { get; set; }

            public CartLine Snapshot()
            {
                return new CartLine(GoodsId, Name, Quantity, UnitPrice, IsBoxSale, BoxQty, ComboId, ImageUrl);
            }
        }
    }
}
