/*
 * Totals a list of cart lines by summing each line's gross and base-unit quantity, then
 * subtracting discount and round-off to get the net, and refuses any input that would give a
 * negative amount.
 */
using System;
using System.Collections.Generic;

namespace DraviDex.Core
{
    public static class CartCalculator
    {
        public static CartTotals Calculate(
            IReadOnlyList<CartLine> lines,
            Money discount,
            Money roundOff)
        {
            if (lines == null)
            {
                throw new ArgumentNullException(nameof(lines));
            }

            if (discount.Amount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(discount));
            }

            if (roundOff.Amount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(roundOff));
            }

            var gross = Money.Zero;
            decimal baseUnitQuantity = 0;
            foreach (var line in lines)
            {
                if (line == null)
                {
                    throw new ArgumentException("Cart lines cannot contain null.", nameof(lines));
                }

                gross += line.Gross;
                baseUnitQuantity += line.BaseUnitQuantity;
            }

            // Example: gross 10.00, discount 2.00 and round-off 0.50 give net 7.50, while a
            // discount of 11.00 throws. An empty list has gross zero, so only a zero discount and
            // zero round-off pass.
            var net = gross - discount - roundOff;
            if (net.Amount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(discount),
                    "Discount and round-off exceed gross total.");
            }

            return new CartTotals(gross, discount, roundOff, net, baseUnitQuantity);
        }
    }
}
