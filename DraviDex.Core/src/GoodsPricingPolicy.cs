/*
 * Picks a price for one goods item. It uses the box price when box mode is asked for and the item
 * supports it. Otherwise it uses the selling price or, if one is set, the member or wholesale tier
 * price. The quote's box size is 1 for unit sales.
 */
using System;

namespace DraviDex.Core
{
    public sealed class GoodsPricingInput
    {
        public decimal SellingPrice { get; set; }
        public decimal MemberPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal BoxPrice { get; set; }
        public bool IsBoxable { get; set; }
        public int BoxQty { get; set; }
    }

    public enum GoodsPriceTier
    {
        Retail,
        Member,
        Wholesale
    }

    public sealed class GoodsPriceQuote
    {
        public GoodsPriceQuote(Money unitPrice, bool isBoxSale, int boxQty)
        {
            UnitPrice = unitPrice;
            IsBoxSale = isBoxSale;
            BoxQty = isBoxSale ? boxQty : 1;
        }

        public Money UnitPrice { get; }
        public bool IsBoxSale { get; }
        public int BoxQty { get; }
    }

    public static class GoodsPricingPolicy
    {
        public static GoodsPriceQuote Select(
            GoodsPricingInput goods,
            GoodsPriceTier tier,
            bool boxMode)
        {
            if (goods == null)
            {
                throw new ArgumentNullException(nameof(goods));
            }

            // Every condition must hold; box mode with BoxQty 1 or BoxPrice 0 falls back to tier
            // pricing.
            if (boxMode && goods.IsBoxable && goods.BoxQty > 1 && goods.BoxPrice > 0)
            {
                return new GoodsPriceQuote(
                    Money.FromDecimal(goods.BoxPrice),
                    true,
                    goods.BoxQty);
            }

            var unitPrice = goods.SellingPrice;
            // A tier price of zero or less counts as unset, so Member with MemberPrice 0 keeps
            // SellingPrice.
            if (tier == GoodsPriceTier.Member && goods.MemberPrice > 0)
            {
                unitPrice = goods.MemberPrice;
            }
            else if (tier == GoodsPriceTier.Wholesale && goods.WholesalePrice > 0)
            {
                unitPrice = goods.WholesalePrice;
            }

            return new GoodsPriceQuote(Money.FromDecimal(unitPrice), false, 1);
        }
    }
}
