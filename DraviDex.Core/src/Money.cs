/*
 * Represents an amount of money that is always held at two decimal places. The constructor rounds
 * midpoints away from zero, and because every operator builds a new Money, each sum, difference
 * and product is rounded again. Equality and hashing compare the rounded amount.
 */
using System;

namespace DraviDex.Core
{
    public readonly struct Money : IEquatable<Money>
    {
        public Money(decimal amount)
        {
            // For example, 2.345 becomes 2.35 and -2.345 becomes -2.35.
            Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        public decimal Amount { get; }
        public static readonly Money Zero = new Money(0m);

        public static Money FromDecimal(decimal amount) => new Money(amount);

        public static Money operator +(Money left, Money right)
        {
            return new Money(left.Amount + right.Amount);
        }

        public static Money operator -(Money left, Money right)
        {
            return new Money(left.Amount - right.Amount);
        }

        public static Money operator *(Money money, decimal multiplier)
        {
            return new Money(money.Amount * multiplier);
        }

        public bool Equals(Money other) => Amount == other.Amount;

        public override bool Equals(object obj)
        {
            return obj is Money money && Equals(money);
        }

        public override int GetHashCode() => Amount.GetHashCode();
        public override string ToString() => Amount.ToString("0.00");
    }
}
