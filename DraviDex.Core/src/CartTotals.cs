/*
 * Immutable result of CartCalculator.Calculate: the summed gross, the discount and round-off
 * subtracted from it, the resulting net, and the total quantity counted in single units.
 */
namespace DraviDex.Core
{
    public sealed class CartTotals
    {
        public CartTotals(Money gross, Money discount, Money roundOff, Money net, decimal baseUnitQuantity)
        {
            Gross = gross;
            Discount = discount;
            RoundOff = roundOff;
            Net = net;
            BaseUnitQuantity = baseUnitQuantity;
        }

        public Money Gross { get; }
        public Money Discount { get; }
        public Money RoundOff { get; }
        public Money Net { get; }
        public decimal BaseUnitQuantity { get; }
    }
}
