/*
 * Tests for the point-of-sale cart, money rounding, goods price selection and platform readiness
 * checks. Each test builds its own values and asserts results directly, so no state is shared
 * between tests.
 */
using System;
using DraviDex.Core;
using DraviDex.Core.Platform;
using Xunit;

namespace DraviDex.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Builds an add request whose id also serves as its display name. It is a loose sale (not
        /// a box) with a box size of 1 unless the caller says otherwise.
        /// </summary>
        private static CartAddRequest Item(string id, decimal qty, decimal price, bool box = false, int boxQty = 1)
            => new CartAddRequest(id, id, qty, Money.FromDecimal(price), box, boxQty);

        [Fact]
        public void CartMergesSameKeyAndSeparatesBoxAndPrice()
        {
            var cart = new PosCart();
            // The first two adds share id, price and loose mode, so they merge into one line of 3.
            // The box add and the 3.00 add each start a new line, giving 3 lines.
            cart.Add(Item("g1", 1, 3.50m));
            cart.Add(Item("g1", 2, 3.50m));
            cart.Add(Item("g1", 1, 40m, true, 12));
            cart.Add(Item("g1", 1, 3.00m));
            Assert.Equal(3, cart.Lines.Count);
            Assert.Equal(3m, cart.Lines[0].Quantity);
            // Gross is 3×3.50 + 1×40 + 1×3.00 = 53.50. Both adjustments are subtracted from it:
            // 53.50 − 1.50 − 0.50 = 51.50.
            var totals = cart.Calculate(Money.FromDecimal(1.50m), Money.FromDecimal(0.50m));
            Assert.Equal(53.50m, totals.Gross.Amount);
            Assert.Equal(51.50m, totals.Net.Amount);
            // Counts a box sale as its box size: 3 loose + 1 box of 12 + 1 loose = 16 base units.
            Assert.Equal(3 + 12 + 1, totals.BaseUnitQuantity);
        }

        [Fact]
        public void SetQuantityChangesOrRemovesAndRejectsUnknownKeys()
        {
            var cart = new PosCart();
            cart.Add(Item("g1", 1, 2m));
            string key = cart.Lines[0].LineKey;
            cart.SetQuantity(key, 4);
            // After the quantity is set to 4 at price 2, net is 4 × 2 = 8.
            Assert.Equal(8m, cart.Calculate(Money.Zero, Money.Zero).Net.Amount);
            // A quantity of zero removes the line. The now-unknown key then throws
            // KeyNotFoundException.
            cart.SetQuantity(key, 0);
            Assert.Empty(cart.Lines);
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => cart.SetQuantity(key, 1));
            // The key no longer exists, yet the negative quantity still gives
            // ArgumentOutOfRangeException, so the range check runs before the key lookup.
            Assert.Throws<ArgumentOutOfRangeException>(() => cart.SetQuantity(key, -1));
        }

        [Fact]
        public void BoxSaleWithoutBoxSizeIsRefusedAndDoesNotPoisonTheCart()
        {
            var cart = new PosCart();
            cart.Add(Item("g1", 1, 2m));
            // A box sale with a box size of 1 is refused. The cart keeps its single earlier line
            // and its 2.00 net.
            Assert.ThrowsAny<ArgumentException>(() => cart.Add(Item("g2", 1, 20m, true, 1)));
            Assert.Single(cart.Lines);
            Assert.Equal(2m, cart.Calculate(Money.Zero, Money.Zero).Net.Amount);
        }

        [Fact]
        public void DiscountBeyondGrossAndNegativeAdjustmentsAreRefused()
        {
            var cart = new PosCart();
            cart.Add(Item("g1", 1, 2m));
            // A first adjustment of 3 on a gross of 2 is refused, and so is a negative one.
            Assert.Throws<ArgumentOutOfRangeException>(() => cart.Calculate(Money.FromDecimal(3m), Money.Zero));
            Assert.Throws<ArgumentOutOfRangeException>(() => cart.Calculate(Money.FromDecimal(-1m), Money.Zero));
            // The constructor itself rejects a request whose seventh argument repeats its own id
            // "c1".
            Assert.Throws<ArgumentException>(() => new CartAddRequest("c1", "combo", 1, Money.Zero, true, 6, "c1"));
        }

        [Fact]
        public void MoneyRoundsMidpointsAwayFromZeroOnEveryOperation()
        {
            // Midpoints round away from zero in both signs: 0.125 → 0.13 and −0.125 → −0.13. The
            // product 1.23 × 3.005 = 3.69615 rounds to 3.70.
            Assert.Equal(0.13m, Money.FromDecimal(0.125m).Amount);
            Assert.Equal(-0.13m, Money.FromDecimal(-0.125m).Amount);
            Assert.Equal(3.70m, (Money.FromDecimal(1.23m) * 3.005m).Amount);
            // Formatting always shows two decimal places.
            Assert.Equal("1.20", Money.FromDecimal(1.2m).ToString());
        }

        [Fact]
        public void PricingPolicyPicksBoxThenTierThenSelling()
        {
            var goods = new GoodsPricingInput { SellingPrice = 5, MemberPrice = 4.5m, WholesalePrice = 4, BoxPrice = 45, IsBoxable = true, BoxQty = 12 };
            // Box mode wins over the tier when goods are boxable with a box size of 12, so the box
            // price 45 is used.
            var box = GoodsPricingPolicy.Select(goods, GoodsPriceTier.Wholesale, boxMode: true);
            Assert.True(box.IsBoxSale);
            Assert.Equal(12, box.BoxQty);
            Assert.Equal(45m, box.UnitPrice.Amount);
            Assert.Equal(4m, GoodsPricingPolicy.Select(goods, GoodsPriceTier.Wholesale, false).UnitPrice.Amount);
            Assert.Equal(4.5m, GoodsPricingPolicy.Select(goods, GoodsPriceTier.Member, false).UnitPrice.Amount);
            // With no member price and a box size of 1, box mode is dropped and the member tier
            // falls back to the selling price of 5.
            goods.MemberPrice = 0;
            goods.BoxQty = 1;
            var noBox = GoodsPricingPolicy.Select(goods, GoodsPriceTier.Member, true);
            Assert.False(noBox.IsBoxSale);
            Assert.Equal(5m, noBox.UnitPrice.Amount);
        }

        [Fact]
        public void PlatformDiagnosticsReportsEachMissingRequirement()
        {
            Assert.True(PlatformDiagnostics.Evaluate(new Version(10, 0, 19045), true, PlatformDiagnostics.Net48Release, true).IsReady);
            // Build 6.1.7600 is Windows 7 without SP1. The issues come back in a fixed order: OS,
            // then .NET, then TLS.
            var win7 = PlatformDiagnostics.Evaluate(new Version(6, 1, 7600), false, 461808, false);
            Assert.False(win7.IsReady);
            Assert.Equal(new[] { "Windows 7 SP1 is required.", "Microsoft .NET Framework 4.8 is required.", "TLS 1.2 must be enabled." }, win7.Issues);
            // Version 6.0 fails only the minimum-OS check, with no SP1 message, even though the
            // other inputs pass.
            Assert.Equal(new[] { "Windows 7 or later is required." }, PlatformDiagnostics.Evaluate(new Version(6, 0, 6002), true, 528040, true).Issues);
        }
    }
}
