/*
 * Tests the selling workflow through the CashierViewModel of a Till, covering every kind of
 * payment. The flows are product sync, scanning, cart edits, weighed and quick-sale lines,
 * wholesale box and member pricing, cash, WeChat and combined cash-plus-credit checkout, held
 * orders and the points mall. The Till supplies the session, stores and a Backend whose server can
 * be paused, which drives the offline outbox and cached customer paths. A new Till is built for
 * each test and disposed after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Desktop;
using Xunit;

namespace DraviDex.Tests
{
    /// <summary>The selling jobs through the cashier view model as the program wires it.</summary>
    public class SellingTests : IDisposable
    {
        private readonly Till _till = new Till();
        private CashierViewModel Cashier => _till.Cashier;

        public void Dispose() => _till.Dispose();

        /// <summary>
        /// Products must be synced before any goods can be looked up from the local cache; this
        /// returns one cached item by id.
        /// </summary>
        private async Task<CachedGoods> SyncedGoods(string id)
        {
            await Cashier.SyncProductsAsync();
            return _till.Session.Goods.GetById(Backend.Merchant, id);
        }

        [Fact]
        public async Task SyncScanTapAndEditTheCart()
        {
            await Cashier.SyncProductsAsync();
            // The sync fills the cache with four goods and one combo.
            Assert.Equal(4, _till.Session.Goods.GetAll(Backend.Merchant).Count);
            Assert.Single(Cashier.Combos);
            Cashier.ScanText = "6901234567892";
            await Cashier.SubmitScanAsync();
            // A scale label read where the comma is the decimal mark.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The scale label is read under German culture. The expected weight of 1.25 must not
            // depend on the culture's decimal mark.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            Cashier.ScanText = "4900120012508";
            await Cashier.SubmitScanAsync();
            System.Globalization.CultureInfo.CurrentCulture = culture;
            Assert.Equal(new[] { "矿泉水", "大米" }, Cashier.Lines.Select(l => l.Name));
            // Rice at 1.25 kg gives a subtotal of 7.50, i.e. 6.00 per kg, the same price the
            // weighing test uses.
            Assert.Equal(1.25m, Cashier.Lines[1].Quantity);
            Assert.Equal(7.50m, Cashier.Lines[1].Subtotal);
            Cashier.ScanText = "0000000000000";
            await Cashier.SubmitScanAsync();
            // The all-zero code adds no line.
            Assert.Equal(2, Cashier.Lines.Count);

            Cashier.AddCachedGoods(_till.Session.Goods.GetById(Backend.Merchant, "g1"));
            Assert.True(Cashier.AddCombo(Cashier.Combos[0]));
            // Adding the same goods again raises the existing line to quantity 2 rather than
            // adding a line.
            Assert.Equal(2m, Cashier.Lines[0].Quantity);
            // That is water 2 × 2.00, rice 7.50 and the combo at 7.50, for 19.00.
            Assert.Equal(2.00m + 2.00m + 7.50m + 7.50m, Cashier.NetTotal);
            Cashier.ChangeQuantity(Cashier.Lines[0], 5);
            Assert.Equal(10.00m, Cashier.Lines.Single(l => l.GoodsId == "g1").Subtotal);
            Cashier.ChangeQuantity(Cashier.Lines[0], 500);
            // Asking for 500 leaves the line at 5.
            Assert.Equal(5m, Cashier.Lines.Single(l => l.GoodsId == "g1").Quantity);
            // Setting a combo line to zero removes it.
            Cashier.ChangeQuantity(Cashier.Lines.Single(l => l.IsCombo), 0);
            Assert.Equal(2, Cashier.Lines.Count);
            Cashier.ClearCart();
            Assert.Empty(Cashier.Lines);
        }

        [Fact]
        public async Task WeighingQuickSaleDiscountAndRoundOff()
        {
            var rice = await SyncedGoods("g3");
            // 0.35 kg × 6.00 = 2.10, and 3.00 ÷ 6.00 = 0.5 kg back the other way.
            Assert.Equal(2.10m, WeighingCalculator.AmountFromWeight(0.35m, 6m));
            Assert.Equal(0.5m, WeighingCalculator.WeightFromAmount(3m, 6m));
            Assert.True(Cashier.AddWeighedGoods(rice, 0.35m));
            // An absurd weight is refused and no line is added.
            Assert.False(Cashier.AddWeighedGoods(rice, 9999m));
            Assert.True(Cashier.AddQuickSale("散装瓜子", 3.5m, 2m, "斤"));
            Assert.True(Cashier.Lines[1].IsQuickSale);
            // Gross total is rice 2.10 plus the quick sale 3.5 × 2 = 7.00, i.e. 9.10. The 1.00
            // discount and 0.10 round-off below bring it to 8.00.
            Assert.Equal(9.10m, Cashier.GrossTotal);
            Cashier.Discount = 1m;
            Cashier.RoundOff = 0.10m;
            Assert.Equal(8.00m, Cashier.NetTotal);
            Cashier.Discount = 50m;
            // A discount larger than the total does not take the net total below zero.
            Assert.True(Cashier.NetTotal >= 0m);
        }

        [Fact]
        public async Task BoxSaleForAWholesaleCustomerAndMemberPricing()
        {
            var water = await SyncedGoods("g1");
            var tea = _till.Session.Goods.GetById(Backend.Merchant, "g2");
            // The search must find exactly one customer.
            var customer = Assert.Single(await _till.Session.SearchCustomers("巴扎"));
            Cashier.SetWholesaleCustomer(customer);
            Cashier.IsBoxSaleMode = true;
            Cashier.AddCachedGoods(water);
            Cashier.AddCachedGoods(tea);
            Assert.True(Cashier.Lines[0].IsBoxSale);
            // In box mode with a wholesale customer, the water line is priced per box of 24 at
            // 36.00. Tea stays at a unit price of 3.00.
            Assert.Equal(36.00m, Cashier.Lines[0].UnitPrice);
            Assert.Equal(24, Cashier.Lines[0].BoxQty);
            Assert.Equal(3.00m, Cashier.Lines[1].UnitPrice);
            // Building the order request with a box line marks it as a wholesale box sale.
            Assert.Equal("wholesale_box", Cashier.BuildOrderRequest("cash").OrderType);

            Cashier.ClearCart();
            Cashier.IsBoxSaleMode = false;
            var member = (await _till.Session.MemberLookup.SearchAsync("张三", default)).Single();
            Cashier.SetMember(member);
            Cashier.AddCachedGoods(water);
            // With a member selected, water drops from 2.00 to the member price 1.80.
            Assert.Equal(1.80m, Cashier.Lines[0].UnitPrice);
            Assert.Equal("member", Cashier.BuildOrderRequest("cash").CustomerType);
        }

        [Fact]
        public async Task CashCheckoutSendsTheOrderJournalsPrintsAndQueuesWhenTheServerIsDown()
        {
            // The receipt printer must be saved in the session's store before checkout, or no
            // receipt would be spooled.
            _till.Session.PrinterStore.Save(new DraviDex.Hardware.Printing.PrinterPreferences { ReceiptPrinterName = PrintingTests.Printer, PaperSize = DraviDex.Hardware.Printing.ReceiptPaperSize.Mm58 });
            var water = await SyncedGoods("g1");
            Cashier.AddCachedGoods(water);
            Cashier.AddCachedGoods(water);
            PaymentCompletedEventArgs paid = null;
            Cashier.PaymentCompleted += (_, e) => paid = e;
            // The cash dialog's quick-add buttons, where the comma is the decimal mark.
            var cash = new CashPaymentViewModel(Cashier.NetTotal);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            cash.AddReceived(5m);
            cash.AddReceived(5m);
            System.Globalization.CultureInfo.CurrentCulture = culture;
            // Received is 5 + 5 = 10 against a total of 2 × 2.00, so change is 6.
            Assert.Equal(6m, cash.ChangeAmount);
            // The checkout runs synchronously inside Spooled, which gets -1 because the receipt
            // size is not known here, so only the single job is checked.
            byte[] receipt = PrintingTests.Spooled(() => { Cashier.CheckoutCashAsync(cash.ReceivedAmount, cash.ChangeAmount).GetAwaiter().GetResult(); return -1; });
            Assert.Empty(Cashier.Lines);
            Assert.Equal(PaymentAnnouncementKind.Cash, paid.Kind);
            Assert.Contains("找零", System.Text.Encoding.GetEncoding(936).GetString(receipt));
            var sale = Assert.Single(_till.Session.SalesRepository.ListRecent(Backend.Merchant, 10));
            Assert.Equal("synced", sale.Status);
            var order = await _till.Session.FindLocalSaleOrder(sale.ClientOrderId);
            Assert.Equal(sale.OrderNumber, (string)order["order_no"]);
            // Water stock goes from 200 to 198 after selling two.
            Assert.Equal(198m, _till.Session.Goods.GetById(Backend.Merchant, "g1").Stock);

            // While the server is paused, checkout still clears the cart and puts the order in the
            // outbox instead of failing.
            _till.Backend.Server.Pause();
            Cashier.AddCachedGoods(water);
            await Cashier.CheckoutCashAsync(2m, 0m);
            Assert.Empty(Cashier.Lines);
            var queued = Assert.Single(_till.Session.OutboxStore.GetPending(Backend.Merchant, 10));
            _till.Backend.Server.Resume();
            // Resuming and draining sends the one queued order, and its local record becomes
            // synced with a server order number.
            Assert.Equal(1, await _till.Session.DrainOutbox());
            var offline = _till.Session.SalesRepository.ListRecent(Backend.Merchant, 10).Single(r => r.ClientOrderId == queued.ClientOrderId);
            Assert.Equal("synced", offline.Status);
            Assert.StartsWith("SO", offline.OrderNumber);
        }

        [Fact]
        public async Task APaidSaleLeavesNoDiscountOrMemberToTheNext()
        {
            var water = await SyncedGoods("g1");
            Cashier.SetMember((await _till.Session.MemberLookup.SearchAsync("张三", default)).Single());
            Cashier.AddCachedGoods(water);
            Cashier.AddCachedGoods(water);
            Cashier.Discount = 0.5m;
            Cashier.RoundOff = 0.1m;
            await Cashier.CheckoutCashAsync(10m, 7.2m);
            Assert.StartsWith("收款成功", Cashier.StatusText);
            Cashier.AddCachedGoods(water);
            // The next sale is back to the 2.00 retail price with no discount, round-off or
            // member, because checkout cleared them.
            Assert.Equal(2.00m, Cashier.NetTotal);
            Assert.Equal(string.Empty, Cashier.SelectedCustomerId);
        }

        [Fact]
        public async Task WeChatPayStaysUnpaidUntilTheCodePays()
        {
            Cashier.AddCachedGoods(await SyncedGoods("g2"));
            // An unpaid code returns false, keeps the cart and records no sale.
            Assert.False(await Cashier.CheckoutWeChatAsync("134511112222333301"));
            Assert.Single(Cashier.Lines);
            Assert.Empty(_till.Session.SalesRepository.ListRecent(Backend.Merchant, 10));
            // Marks the next payment code as paid on the backend, so the retry below succeeds.
            _till.Backend.MarkPaid("134511112222333302");
            // The payment voice (System.Speech, Windows only) speaks for the kind each checkout raises.
            PaymentCompletedEventArgs paid = null;
            Cashier.PaymentCompleted += (_, e) => paid = e;
            Assert.True(await Cashier.CheckoutWeChatAsync("134511112222333302"));
            Assert.Equal(PaymentAnnouncementKind.WeChat, paid.Kind);
            Assert.Empty(Cashier.Lines);
            Assert.Equal(1, (await _till.Session.LoadShift()).OrderCount);
            // The shift now has one order and a WeChat total of 3.50, the price of the g2 line.
            Assert.Equal(3.5m, (await _till.Session.LoadShift()).WeChatTotal);

            // A cart changed while the customer pays is refunded what was charged, and no order is made.
            var water = await SyncedGoods("g2");
            Cashier.AddCachedGoods(water);
            var paying = Cashier.CheckoutWeChatAsync("134511112222333303");
            while (!Cashier.StatusText.StartsWith("等待顾客输入密码")) await Task.Delay(20);
            Cashier.AddCachedGoods(water);
            _till.Backend.MarkPaid("134511112222333303");
            Assert.False(await paying);
            Assert.StartsWith("微信已扣款但订单创建失败，已发起原路退款", Cashier.StatusText);
            // The cart keeps the added item at quantity 2, and the shift still counts only the one
            // earlier order.
            Assert.Equal(2, Cashier.Lines.Single().Quantity);
            Assert.Equal(1, (await _till.Session.LoadShift()).OrderCount);
        }

        [Fact]
        public async Task CombinedCashAndCreditThenCreditRepayment()
        {
            var water = await SyncedGoods("g1");
            // An empty search returns exactly one customer, the wholesale customer.
            Cashier.SetWholesaleCustomer(Assert.Single(await _till.Session.SearchCustomers("")));
            for (int i = 0; i < 10; i++) Cashier.AddCachedGoods(water);
            // Ten waters at the wholesale price come to 15.00.
            Assert.Equal(15.00m, Cashier.NetTotal);
            // Cash 5 plus credit 5 does not cover 15.00, so the checkout is refused.
            Assert.False(await Cashier.CheckoutCombinedAsync(5m, 5m));
            PaymentCompletedEventArgs paid = null;
            Cashier.PaymentCompleted += (_, e) => paid = e;
            Assert.True(await Cashier.CheckoutCombinedAsync(5m, 10m));
            Assert.Equal(PaymentAnnouncementKind.Combined, paid.Kind);
            Assert.Equal(15m, paid.Amount);
            var customer = Assert.Single(await _till.Session.SearchCustomers("巴扎"));
            // The credit balance drops by 10 from 1800 to 1790, with 210 outstanding below.
            Assert.Equal(1790m, customer.CreditBalance);
            _till.Backend.Server.Pause();
            // With the server paused, a search by another term still returns the updated balance
            // of 1790.
            Assert.Equal(1790m, Assert.Single(await _till.Session.SearchCustomers("二道桥")).CreditBalance);
            _till.Backend.Server.Resume();
            Cashier.SetWholesaleCustomer(customer);
            Assert.Equal(210m, Cashier.OutstandingCredit);
            // Repaying the whole 210 returns the new balance, which is pushed back into the
            // cashier to clear the outstanding credit.
            var repaid = await _till.Session.CreditRepayment.RepayAsync(customer.Id, 210m, "cash", "Ann", "", null);
            Cashier.UpdateSelectedCreditBalance(repaid.Balance);
            Assert.Equal(0m, Cashier.OutstandingCredit);
        }

        [Fact]
        public async Task ACreditOrderTheServerRefusesKeepsTheCartAndChangesNoStock()
        {
            var seed = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")));
            // Leaves the customer only 20.00 of credit, enough for one 15.00 credit sale but not
            // two.
            seed["customers"].Single(c => (string)c["id"] == "c-w1")["credit_balance"] = 20;
            string seedPath = Path.Combine(TestSupport.NewFolder(), "seed.json");
            File.WriteAllText(seedPath, seed.ToString());
            using (var first = new Till(backend: new Backend(seedPath)))
            using (var second = new Till(backend: first.Backend))
            {
                // Both tills pick the customer while 20.00 of credit is left; the first sale spends 15.00 of it.
                foreach (var till in new[] { first, second })
                {
                    await till.Cashier.SyncProductsAsync();
                    till.Cashier.SetWholesaleCustomer(Assert.Single(await till.Session.SearchCustomers("巴扎")));
                    for (int i = 0; i < 10; i++) till.Cashier.AddCachedGoods(till.Session.Goods.GetById(Backend.Merchant, "g1"));
                }
                Assert.True(await first.Cashier.CheckoutCombinedAsync(0m, 15m));
                // The second sale is refused by the server even though the till had accepted the
                // customer.
                Assert.False(await second.Cashier.CheckoutCombinedAsync(0m, 15m));
                Assert.Contains("超出赊账额度", second.Cashier.StatusText);
                Assert.Equal(10m, Assert.Single(second.Cashier.Lines).Quantity);
                await second.Cashier.SyncProductsAsync();
                // After a resync, stock is 200 less the 10 sold by the first till only.
                Assert.Equal(190m, second.Session.Goods.GetById(Backend.Merchant, "g1").Stock);
            }
        }

        [Fact]
        public async Task HoldResumeAndDeleteOrders()
        {
            var water = await SyncedGoods("g1");
            Cashier.AddCachedGoods(water);
            Assert.True(Cashier.HoldCurrentOrder());
            Assert.Empty(Cashier.Lines);
            Cashier.AddQuickSale("散装", 2m, 1m, "件");
            Assert.True(Cashier.HoldCurrentOrder());
            var held = Cashier.GetHeldOrders();
            Assert.Equal(2, held.Count);
            // The held order is identified by its 2.00 total and a payload that mentions g1.
            Assert.True(Cashier.ResumeHeldOrder(held.Single(h => h.Total == 2.00m && h.Payload.Contains("g1"))));
            Assert.Equal("矿泉水", Assert.Single(Cashier.Lines).Name);
            // After the resume, only the quick-sale order is still held.
            Assert.True(Cashier.DeleteHeldOrder(Cashier.GetHeldOrders().Single()));
            Assert.Empty(Cashier.GetHeldOrders());
        }

        [Fact]
        public async Task PointsMallRedeemsAndGrants()
        {
            var member = (await _till.Session.MemberLookup.SearchAsync("张三", default)).Single();
            var mall = new PointsMallViewModel(_till.Session.PointsMall, member.Id, member.Name, member.Phone, "E1", "Ann");
            await mall.LoadAsync();
            // The member starts with 500 points; two of p1 cost 200, leaving 300.
            Assert.Equal(500, mall.Points);
            mall.SelectedGoods = mall.Goods.First(g => g.Id == "p1");
            mall.QuantityText = "2";
            Assert.True(await mall.RedeemAsync());
            Assert.Equal(300, mall.Points);
            mall.SelectedGoods = mall.Goods.First(g => g.Id == "p2");
            mall.QuantityText = "1";
            // Redeeming one p2 is refused.
            Assert.False(await mall.RedeemAsync());
            mall.GrantPointsText = "25";
            Assert.True(await mall.GrantAsync());
            // Granting 25 points raises the balance from 300 to 325.
            Assert.Equal(325, mall.Points);
        }
    }
}
