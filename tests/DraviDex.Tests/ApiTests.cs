/*
 * Exercises the DraviDex client services end to end against a Backend that each test instance
 * creates and disposes. Tests get logged-in clients from Backend helpers, build sales requests
 * with the shared Order helper, and check results both in the returned objects and through other
 * services reading the same server, such as shift totals, sales history and order lookup. Cache
 * and outbox tests point repositories at a fresh database path from TestSupport and open new
 * repository instances on it, so their assertions read what was stored rather than in-memory
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraviDex.Tests
{
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own backend and
        /// its own data; Dispose below releases it when the test ends.
        /// </summary>
        private readonly Backend _backend = new Backend();
        /// <summary>
        /// Shorthand so the many service calls can pass a non-cancelling token briefly.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        public void Dispose() => _backend.Dispose();

        /// <summary>
        /// Builds a one-item sale whose totals and line subtotal all equal quantity times price;
        /// with the defaults that is 2 × 2 = 4. A new ClientOrderId is generated on every call, so
        /// two calls are two distinct orders, while reusing one request object repeats the same id.
        /// </summary>
        internal static SalesOrderCreateRequest Order(string goodsId = "g1", decimal quantity = 2, decimal price = 2m, string payment = "cash")
            => new SalesOrderCreateRequest
            {
                ClientOrderId = Guid.NewGuid().ToString("N"), PaymentMethod = payment, Source = "pos", OrderType = "retail",
                TotalAmount = quantity * price, PayableAmount = quantity * price, EmployeeName = "Ann",
                Items = new List<SalesOrderItemRequest> { new SalesOrderItemRequest { GoodsId = goodsId, Name = goodsId, Quantity = quantity, UnitPrice = price, Subtotal = quantity * price, BoxQty = 1 } }
            };

        [Fact]
        public async Task LoginAsEmployeeOwnerFallbackAndMismatch()
        {
            // Employee and owner logins use the same merchant code; only the phone and password
            // pair decides which role comes back.
            var employee = await new AuthenticationService(_backend.NewClient()).LoginAsync(Backend.Merchant, Backend.CashierPhone, Backend.CashierPassword, None);
            Assert.False(employee.IsBoss);
            Assert.Equal("Ann", employee.EmployeeName);
            var owner = await new AuthenticationService(_backend.NewClient()).LoginAsync(Backend.Merchant, Backend.BossPhone, Backend.BossPassword, None);
            Assert.True(owner.IsBoss);
            Assert.True(owner.SupportsPaymentMethod("wechat_scan"));
            // An unknown merchant code must fail, but any exception type is accepted here, unlike
            // the wrong-password case below, which must be a DraviDexApiException carrying 401.
            await Assert.ThrowsAnyAsync<Exception>(() => new AuthenticationService(_backend.NewClient()).LoginAsync("M9999", Backend.BossPhone, Backend.BossPassword, None));
            var wrong = await Assert.ThrowsAsync<DraviDexApiException>(() => new AuthenticationService(_backend.NewClient()).LoginAsync(Backend.Merchant, Backend.CashierPhone, "nope", None));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }

        [Fact]
        public async Task GoodsAndCombosSyncAcrossPagesIntoTheCaches()
        {
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")));
            var goods = (JArray)seed["goods"];
            // Adds 230 generated goods to the seed's own list; the count of 234 asserted below
            // therefore requires the seed file to hold four goods of its own.
            for (int i = 0; i < 230; i++) goods.Add(new JObject { ["id"] = "x" + i, ["name"] = "Item " + i, ["selling_price"] = 1, ["stock"] = 5 });
            string seedPath = Path.Combine(TestSupport.NewFolder(), "seed.json");
            File.WriteAllText(seedPath, seed.ToString());
            // A separate Backend is started on the enlarged seed so the shared _backend keeps the
            // normal data set.
            using (var backend = new Backend(seedPath))
            {
                string db = TestSupport.NewDatabase();
                var client = backend.LoggedIn();
                Assert.Equal(234, await new GoodsSyncService(client, new GoodsCacheRepository(db)).SyncAllAsync(Backend.Merchant, None));
                // A new repository on the same database path reads what the sync wrote, checking
                // box price and box quantity survived the round trip.
                var cached = new GoodsCacheRepository(db).GetByBarcode(Backend.Merchant, "6901234567892");
                Assert.Equal(36m, cached.BoxPrice);
                Assert.Equal(24, cached.BoxQty);
                Assert.True(new GoodsCacheRepository(db).GetById(Backend.Merchant, "g3").IsWeighing);
                Assert.Equal(1, await new ComboSyncService(client, new ComboCacheRepository(db)).SyncAllAsync(Backend.Merchant, null, None));
                Assert.Equal(2, new ComboCacheRepository(db).GetByBarcode(Backend.Merchant, "6909999000011").Components.Count);
            }
        }

        [Fact]
        public async Task OrdersAreIdempotentAndTheOutboxDrains()
        {
            var client = _backend.LoggedIn();
            var orders = new SalesOrderService(client);
            var request = Order();
            // The same request, with the same ClientOrderId, is sent twice; an equal order_no and
            // a history count of one show the repeat did not create a second order.
            var first = await orders.CreateIdempotentAsync(request, None);
            var again = await orders.CreateIdempotentAsync(request, None);
            Assert.Equal((string)first.Order["order_no"], (string)again.Order["order_no"]);
            Assert.Equal(1, (await new ServerSalesHistoryService(client).ListAsync(DateTime.Today, DateTime.Today)).Count);

            string db = TestSupport.NewDatabase();
            var synced = new List<string>();
            // The callback records each synced pair as "clientOrderId=orderNo", which the
            // StartsWith check below relies on to see the server's SO-prefixed number.
            var outbox = new SalesOutboxService(Backend.Merchant, new SalesOutboxRepository(db), orders, (cid, no) => synced.Add(cid + "=" + no));
            var queued = Order("g2", 1, 3.5m);
            outbox.Enqueue(queued);
            Assert.Equal(1, await outbox.DrainAsync(10, None));
            Assert.StartsWith(queued.ClientOrderId + "=SO", Assert.Single(synced));
            // After a successful drain the pending list must be empty, and the order must be
            // findable on the server by its client id.
            Assert.Empty(new SalesOutboxRepository(db).GetPending(Backend.Merchant, 10));
            Assert.NotNull(await orders.FindByClientOrderIdAsync(queued.ClientOrderId, None));
        }

        [Fact]
        public async Task ReturnsWholeOrderOrByQuantityAndHistoryShowsThem()
        {
            var client = _backend.LoggedIn();
            var orders = new SalesOrderService(client);
            var returns = new SalesReturnService(client, orders);
            var byQuantity = Order("g1", 3, 2m);
            var created = (await orders.CreateIdempotentAsync(byQuantity, None)).Order;
            string id = (string)created["id"], itemId = (string)created["items"][0]["id"];
            // Three units at 2 each; returning one unit of that line gives a partial return
            // refunding 1 × 2 = 2 in cash.
            var part = await returns.ReturnByOrderIdAsync(id, null, new Dictionary<string, decimal> { [itemId] = 1 }, None);
            Assert.True(part.Partial);
            Assert.Equal(2m, part.RefundCash);
            // With one of three units already returned, asking to return all three exceeds what is
            // left, so the server must refuse.
            await Assert.ThrowsAsync<DraviDexApiException>(() => returns.ReturnByOrderIdAsync(id, null, new Dictionary<string, decimal> { [itemId] = 3 }, None));
            var detail = await new ServerSalesHistoryService(client).GetAsync(id);
            Assert.Equal(1m, (decimal)detail["items"][0]["returned_quantity"]);

            var whole = Order("g2", 1, 3.5m);
            await orders.CreateIdempotentAsync(whole, None);
            // The null is cast to pick the overload taking a list of item ids; passing no list
            // returns the whole order, hence Partial is false and the refund is the full 3.5.
            var all = await returns.ReturnByClientOrderIdAsync(whole.ClientOrderId, null, (IReadOnlyList<string>)null, None);
            Assert.False(all.Partial);
            Assert.Equal(3.5m, all.RefundTotal);
            // A client order id that was never sent to the server yields an unsuccessful result
            // rather than an exception.
            var unsynced = await returns.ReturnByClientOrderIdAsync(Guid.NewGuid().ToString("N"), null, (IReadOnlyList<string>)null, None);
            Assert.False(unsynced.Success);
        }

        [Fact]
        public async Task ShiftCurrentCloseAndHistory()
        {
            var client = _backend.LoggedIn();
            await new SalesOrderService(client).CreateIdempotentAsync(Order("g1", 2, 2m), None);
            await new SalesOrderService(client).CreateIdempotentAsync(Order("g2", 1, 3.5m), None);
            var shifts = new ShiftService(client);
            var current = await shifts.GetCurrentAsync(None);
            Assert.Equal(2, current.OrderCount);
            // Both orders use the default cash payment: 2 × 2 + 1 × 3.5 = 7.5.
            Assert.Equal(7.5m, current.CashTotal);
            var closed = await shifts.CloseAsync("Ann", None);
            Assert.Equal(2, closed.OrderCount);
            // Closing the shift starts a new one, so the current shift counts no orders
            // afterwards.
            Assert.Equal(0, (await shifts.GetCurrentAsync(None)).OrderCount);
            var history = Assert.Single(await shifts.GetHistoryAsync(1, 20, None));
            Assert.Equal("Ann", history.EmployeeName);
        }

        [Fact]
        public async Task MembersPointsAndCreditRepayment()
        {
            var client = _backend.LoggedIn();
            var members = new MemberLookupService(client);
            Assert.Equal("张三", Assert.Single(await members.SearchAsync("13700000001", None)).Name);
            var created = await members.CreateAsync("Nur", "13711112222");
            Assert.Equal("member", created.CustomerType);
            // An empty search term lists every member, and the expected three includes the one
            // just created.
            Assert.Equal(3, (await members.SearchAsync("", None)).Count);
            // Creating a second member with the same phone number must be rejected.
            await Assert.ThrowsAsync<DraviDexApiException>(() => members.CreateAsync("Nur", "13711112222"));

            var points = new PointsMallService(client);
            Assert.Equal(2, (await points.GetGoodsAsync()).Count);
            Assert.Equal(500, (await points.GetMemberAsync("c-m1")).Points);
            // The member starts with 500 points; the expected 300 means two units of p1 cost 200
            // points in the seed data.
            Assert.Equal(300, await points.RedeemAsync("c-m1", "p1", 2, "E1", "Ann"));
            await Assert.ThrowsAsync<DraviDexApiException>(() => points.RedeemAsync("c-m1", "p2", 1, "E1", "Ann"));
            // A negative grant deducts points: 300 − 50 = 250.
            Assert.Equal(250, await points.GrantPointsAsync("c-m1", -50, "adjust", "E1", "Ann"));

            var repay = await new CreditRepaymentService(client).RepayAsync("c-w1", 50m, "cash", "Ann", "", null);
            // The expected 1850 after repaying 50 implies a prior balance of 1900 for this
            // customer; the larger repayment below must be refused by the server.
            Assert.Equal(1850m, repay.Balance);
            await Assert.ThrowsAsync<DraviDexApiException>(() => new CreditRepaymentService(client).RepayAsync("c-w1", 200m, "cash", "Ann", "", null));
        }

        [Fact]
        public async Task WeChatCodePayStaysUnpaidUntilTheCodeIsMarkedAndThenRefunds()
        {
            var pay = new WeChatPaymentService(_backend.LoggedIn());
            var pending = await pay.CodePayAsync("134500000000000001", 5m, "test", "o-1", None);
            // A code not yet marked paid stays in the user-paying state, and querying the order
            // reports NOTPAY.
            Assert.True(pending.IsUserPaying);
            Assert.Equal("NOTPAY", (await pay.QueryAsync("o-1", None)).TradeState);
            // ContinueWith folds a thrown error and a false result into false, so refunding an
            // unpaid order passes either way.
            Assert.False(await pay.RefundAsync("o-1", 5m, "x", None).ContinueWith(t => !t.IsFaulted && t.Result));
            // The code is marked paid before it is used, so the next code pay succeeds immediately
            // with a transaction id.
            _backend.MarkPaid("134500000000000002");
            var paid = await pay.CodePayAsync("134500000000000002", 5m, "test", "o-2", None);
            Assert.True(paid.IsSuccess);
            Assert.NotEmpty(paid.TransactionId);
            Assert.True(await pay.RefundAsync("o-2", 5m, "order failed", None));
        }

        [Fact]
        public async Task QuickSaleReportScaleLabelAndMerchantProfile()
        {
            var client = _backend.LoggedIn();
            await new SalesOrderService(client).CreateIdempotentAsync(Order("quick_abc", 2, 4m), None);
            var row = Assert.Single(await new QuickSaleReportService(client).QueryAsync(DateTime.Today, DateTime.Today, null, null, None));
            // One quick-sale order of 2 × 4 gives a single report row of amount 8.
            Assert.Equal(8m, row.Amount);
            Assert.Equal(1, row.OrderCount);

            var label = await new ScaleBarcodeService(client).ResolveAsync("4900120012508", None);
            Assert.True(label.Found);
            Assert.Equal("g3", label.GoodsId);
            // The label resolves to goods g3 with 1.25 kg and a 7.5 total; the second code below
            // must not resolve to any goods.
            Assert.Equal(1.25m, label.QuantityKg);
            Assert.Equal(7.5m, label.TotalPrice);
            Assert.False((await new ScaleBarcodeService(client).ResolveAsync("4999999012508", None)).Found);

            var profile = await new MerchantProfileService(client).GetAsync(Backend.Merchant, None);
            Assert.Equal("0991-1234567", profile.ReceiptPhone);
        }

        [Fact]
        public async Task PromoUploadSessionListsAndDownloadsAnUploadedImage()
        {
            using (var promo = new PromoUploadService(_backend.LoggedIn()))
            {
                var session = await promo.CreateSessionAsync(None);
                byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
                // The upload goes through a plain HttpClient with no login, straight to the
                // session's public URL.
                using (var http = new HttpClient())
                using (var form = new MultipartFormDataContent())
                {
                    var part = new ByteArrayContent(png);
                    part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                    form.Add(part, "file", "slide.png");
                    (await http.PostAsync(session.PublicUrl, form)).EnsureSuccessStatusCode();
                }
                var listed = await promo.ListFilesAsync(session.Token, None);
                var file = Assert.Single(listed.Files);
                Assert.True(file.IsImage);
                Assert.Equal("slide.png", file.FileName);
                // The downloaded bytes must match the uploaded ones exactly.
                Assert.Equal(png, await promo.DownloadImageAsync(file, None));
            }
        }

        [Fact]
        public async Task TestModeIsForTheOwnerAndSwitchesTheBusinessDataSet()
        {
            var owner = _backend.LoggedIn(boss: true);
            var business = _backend.LoggedIn();
            // The first client is not the owner's, so enabling test mode is refused even though
            // canManage is true.
            var refused = new TestModeService(_backend.LoggedIn(), business, canManage: true);
            Assert.False(await refused.SetEnabledAsync(true, None));
            var testMode = new TestModeService(owner, business, canManage: true);
            Assert.True(await testMode.SetEnabledAsync(true, None));
            Assert.True(testMode.Status.Active);
            await new SalesOrderService(business).CreateIdempotentAsync(Order(), None);
            // While test mode is on, the order lands in the shift that the business client sees.
            Assert.Equal(1, (await new ShiftService(business).GetCurrentAsync(None)).OrderCount);
            Assert.True(await testMode.SetEnabledAsync(false, None));
            // The business client's own flag is switched back as well, after which its current
            // shift shows none of the test-mode orders.
            business.SetTestMode(false);
            Assert.Equal(0, (await new ShiftService(business).GetCurrentAsync(None)).OrderCount);
        }

        [Fact]
        public async Task SessionStoreKeepsTheLogin()
        {
            var session = await new AuthenticationService(_backend.NewClient()).LoginAsync(Backend.Merchant, Backend.BossPhone, Backend.BossPassword, None);
            // A fresh folder keeps this store file separate from other tests.
            var store = new SessionStore(Path.Combine(TestSupport.NewFolder(), "session.bin"));
            store.Save(session);
            var loaded = store.Load();
            Assert.Equal(session.AccessToken, loaded.AccessToken);
            Assert.True(loaded.IsBoss);
            // After Clear, Load must report no session by returning null.
            store.Clear();
            Assert.Null(store.Load());
        }
    }
}
