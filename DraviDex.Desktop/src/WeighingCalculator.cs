/*
 * Converts between weight and price for weighed goods, clamping negative inputs to zero and
 * rounding midpoints away from zero.
 */
using System;

namespace DraviDex.Desktop
{
    public static class WeighingCalculator
    {
        public static decimal AmountFromWeight(decimal weight, decimal unitPrice)
        {
            // For example, 1.235 × 3 = 3.705, which rounds to 3.71.
            return Math.Round(Math.Max(0m, weight) * Math.Max(0m, unitPrice), 2, MidpointRounding.AwayFromZero);
        }

        public static decimal WeightFromAmount(decimal amount, decimal unitPrice)
        {
            // A zero or negative unit price returns 0 instead of dividing; 10 at a unit price of 3
            // gives 3.333.
            if (unitPrice <= 0m)
            {
                return 0m;
            }

            return Math.Round(Math.Max(0m, amount) / unitPrice, 3, MidpointRounding.AwayFromZero);
        }
    }
}
