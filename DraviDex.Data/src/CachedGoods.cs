/*
 * Immutable cached product record that the goods repository writes and reads back. The constructor
 * throws only on a null goods id, turns null texts into empty strings and stores every number
 * exactly as given. Blank top-category fields are filled from the plain category.
 */
using System;

namespace DraviDex.Data
{
    public sealed class CachedGoods
    {
        /// <summary>
        /// Every parameter after boxQty is optional, so callers passing only the first eleven
        /// values get a zero box price, a non-weighed item and empty categories.
        /// </summary>
        public CachedGoods(string goodsId, string name, string barcode,
            decimal stock, decimal sellingPrice, decimal memberPrice,
            decimal wholesalePrice, string unit, string imageUrl,
            bool isBoxable, int boxQty, decimal boxPrice = 0m, bool isWeighing = false,
            string categoryId = "", string categoryName = "",
            string topCategoryId = "", string topCategoryName = "", int topCategorySortOrder = 0)
        {
            // Unlike the combo types, an empty or whitespace id is accepted here; only null
            // throws.
            GoodsId = goodsId ?? throw new ArgumentNullException(nameof(goodsId));
            Name = name ?? string.Empty;
            Barcode = barcode ?? string.Empty;
            Stock = stock;
            SellingPrice = sellingPrice;
            MemberPrice = memberPrice;
            WholesalePrice = wholesalePrice;
            Unit = unit ?? string.Empty;
            ImageUrl = imageUrl ?? string.Empty;
            IsBoxable = isBoxable;
            BoxQty = boxQty;
            BoxPrice = boxPrice;
            IsWeighing = isWeighing;
            CategoryId = categoryId ?? string.Empty;
            CategoryName = categoryName ?? string.Empty;
            // A blank top category falls back to the already-normalized category: categoryId "C7"
            // with topCategoryId "" gives TopCategoryId "C7". The name follows the same rule on
            // the next line.
            TopCategoryId = string.IsNullOrWhiteSpace(topCategoryId) ? CategoryId : topCategoryId;
            TopCategoryName = string.IsNullOrWhiteSpace(topCategoryName) ? CategoryName : topCategoryName;
            TopCategorySortOrder = topCategorySortOrder;
        }

        public string GoodsId { get; }
        public string Name { get; }
        public string Barcode { get; }
        public decimal Stock { get; }
        public decimal SellingPrice { get; }
        public decimal MemberPrice { get; }
        public decimal WholesalePrice { get; }
        public string Unit { get; }
        public string ImageUrl { get; }
        public bool IsBoxable { get; }
        public int BoxQty { get; }
        public decimal BoxPrice { get; }
        public bool IsWeighing { get; }
        public string CategoryId { get; }
        public string CategoryName { get; }
        public string TopCategoryId { get; }
        public string TopCategoryName { get; }
        public int TopCategorySortOrder { get; }
    }
}
