/*
 * Tests for the SQLite-backed repositories; each test opens a fresh database from
 * TestSupport.NewDatabase. They check that rows are scoped by merchant, that cache replacement is
 * whole-merchant, and that stock counters only decrease. They also walk held orders, local sales
 * and the sales outbox through their status changes. Shift audits, return receipts and wholesale
 * customers are checked by saving a record and reading it back.
 */
using System;
using System.Linq;
using DraviDex.Data;
using Xunit;

namespace DraviDex.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Merchant id used to scope every query. The tests use "other" to prove rows never leak
        /// across merchants.
        /// </summary>
        private const string M = "m1";

        [Fact]
        public void InitializeCreatesSchemaAndIsRepeatable()
        {
            string db = TestSupport.NewDatabase();
            SqliteBootstrapper.Initialize(db);
            // Initializing must not leave any .bak file next to the database.
            Assert.Empty(System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(db), "*.bak"));
            Assert.Empty(new GoodsCacheRepository(db).GetAll(M));
        }

        [Fact]
        public void GoodsAndComboCachesReplacePerMerchantAndDecrease()
        {
            string db = TestSupport.NewDatabase();
            var goods = new GoodsCacheRepository(db);
            goods.ReplaceMerchantGoods(M, new[]
            {
                new CachedGoods("g1", "Tea", "690001", 10, 3, 2.8m, 2.5m, "瓶", "", true, 12, 30m, categoryId: "c1", categoryName: "Drinks"),
                new CachedGoods("g2", "Rice", "690002", 5, 6, 6, 6, "kg", "", false, 1, isWeighing: true)
            });
            // Replacing another merchant's goods leaves M's two rows untouched.
            goods.ReplaceMerchantGoods("other", new[] { new CachedGoods("x", "X", "1", 1, 1, 1, 1, "", "", false, 1) });
            Assert.Equal(2, goods.GetAll(M).Count);
            var tea = goods.GetByBarcode(M, "690001");
            Assert.Equal(30m, tea.BoxPrice);
            // The categoryId passed in is reported back as TopCategoryId.
            Assert.Equal("c1", tea.TopCategoryId);
            // Stock 10 minus 3 leaves 7.
            goods.DecreaseStock(M, "g1", 3);
            Assert.Equal(7m, goods.GetById(M, "g1").Stock);
            // Replacement is total for the merchant: g1 is missing from the new list, so it is
            // gone.
            goods.ReplaceMerchantGoods(M, new[] { new CachedGoods("g2", "Rice", "690002", 5, 6, 6, 6, "kg", "", false, 1) });
            Assert.Null(goods.GetById(M, "g1"));

            var combos = new ComboCacheRepository(db);
            // Two components share g1 and are merged into one with quantity 1 + 1 = 2, so the
            // combo holds 2 distinct components.
            combos.ReplaceMerchantCombos(M, new[] { new CachedCombo("k1", "Set", "790001", 8, 7, "", 3,
                new[] { new CachedComboComponent("g1", "Tea", 1), new CachedComboComponent("g1", "", 1), new CachedComboComponent("g2", "Rice", 2) }) });
            var combo = combos.GetByBarcode(M, "790001");
            Assert.Equal(2, combo.Components.Count);
            Assert.Equal(2, combo.Components.Single(c => c.GoodsId == "g1").Quantity);
            // Decreasing 3 available sets by 5 stops at 0 instead of going negative.
            combos.DecreaseAvailableSets(M, "k1", 5);
            Assert.Equal(0, combos.GetAll(M).Single().AvailableSets);
        }

        [Fact]
        public void HeldOrdersAreKeptPerEmployeeAndTakenOnce()
        {
            var held = new HeldOrderRepository(TestSupport.NewDatabase());
            held.Save(new HeldOrderRecord(M, "h1", "e1", "Ann", DateTime.Now, 2, 9.5m, "{\"lines\":[]}"));
            held.Save(new HeldOrderRecord(M, "h2", "e1", "Ann", DateTime.Now, 1, 1m, "{}"));
            // Held orders are filtered by employee, so e2 sees none of e1's orders.
            Assert.Empty(held.GetAll(M, "e2"));
            Assert.Equal(2, held.GetAll(M, "e1").Count);
            // Take returns the saved JSON and removes the order, so a second Take returns null.
            Assert.Equal("{\"lines\":[]}", held.Take(M, "e1", "h1"));
            Assert.Null(held.Take(M, "e1", "h1"));
            held.Delete(M, "e1", "h2");
            Assert.Empty(held.GetAll(M, "e1"));
        }

        [Fact]
        public void LocalSalesListByRangeAndMarkSynced()
        {
            var sales = new LocalSalesRepository(TestSupport.NewDatabase());
            var today = DateTime.Today.AddHours(10);
            sales.Upsert(new LocalSaleRecord(M, "c1", "", today, 12m, 1m, 0m, "cash", "pending", 2, "Tea x2", "Ann", "138", "member"));
            sales.Upsert(new LocalSaleRecord(M, "c2", "SO-1", today.AddDays(-3), 5m, 0m, 0m, "cash", "synced", 1));
            // The range runs from today's midnight to tomorrow's. It keeps c1 at 10:00 today and
            // excludes c2 from three days ago.
            var range = sales.ListRange(M, DateTime.Today, DateTime.Today.AddDays(1), 50);
            Assert.Equal("c1", Assert.Single(range).ClientOrderId);
            Assert.Equal("Ann", range[0].CustomerName);
            // Marking c1 synced stores the server order number and switches its status from
            // pending to synced.
            sales.MarkSynced(M, "c1", "SO-9", DateTime.UtcNow);
            var synced = sales.ListRecent(M, 10).Single(r => r.ClientOrderId == "c1");
            Assert.Equal("SO-9", synced.OrderNumber);
            Assert.Equal("synced", synced.Status);
        }

        [Fact]
        public void OutboxMovesBetweenPendingConflictAndVoided()
        {
            var outbox = new SalesOutboxRepository(TestSupport.NewDatabase());
            outbox.Enqueue(M, "c1", "{\"a\":1}", DateTime.UtcNow);
            // A second enqueue for the same client order id keeps the first payload rather than
            // replacing it.
            outbox.Enqueue(M, "c1", "{\"a\":2}", DateTime.UtcNow);
            outbox.Enqueue(M, "c2", "{}", DateTime.UtcNow);
            Assert.Equal("{\"a\":1}", outbox.GetPending(M, 10).Single(e => e.ClientOrderId == "c1").Payload);
            // A failed attempt raises AttemptCount to 1 but leaves the entry pending.
            outbox.MarkAttemptFailed(M, "c1", "timeout", DateTime.UtcNow);
            Assert.Equal(1, outbox.GetPending(M, 10).Single(e => e.ClientOrderId == "c1").AttemptCount);
            // A conflict leaves pending. Restoring it brings it back beside c2, giving 2 pending
            // entries.
            outbox.MarkConflict(M, "c1", "409", DateTime.UtcNow);
            Assert.Equal("c1", Assert.Single(outbox.GetConflicts(M, 10)).ClientOrderId);
            outbox.RestoreConflict(M, "c1", DateTime.UtcNow);
            Assert.Equal(2, outbox.GetPending(M, 10).Count);
            // Voiding a pending entry has no effect. Only after c2 is put into conflict does the
            // void take.
            outbox.MarkVoided(M, "c2", "duplicate", DateTime.UtcNow);
            Assert.Empty(outbox.GetVoided(M, 10));
            outbox.MarkConflict(M, "c2", "409", DateTime.UtcNow);
            outbox.MarkVoided(M, "c2", "duplicate", DateTime.UtcNow);
            outbox.MarkSynced(M, "c1", "SO-1", DateTime.UtcNow);
            Assert.Empty(outbox.GetPending(M, 10));
            Assert.Equal("c2", Assert.Single(outbox.GetVoided(M, 10)).ClientOrderId);
            // History lists both entries whatever their final state, one synced and one voided.
            Assert.Equal(2, outbox.GetHistory(M, 10).Count);
        }

        [Fact]
        public void ShiftAuditsReturnReceiptsAndWholesaleCustomersRoundTrip()
        {
            string db = TestSupport.NewDatabase();
            var audits = new ShiftAuditRepository(db);
            audits.Begin(new ShiftAuditRecord { MerchantId = M, AuditId = "a1", EmployeeName = "Ann", StartedAt = DateTime.UtcNow, ExpectedCash = 100, CountedCash = 95, Variance = -5, VarianceReason = "change" });
            // Closing records the server shift id and close time, and keeps the variance given at
            // Begin.
            audits.MarkClosed(M, "a1", "s9", DateTime.UtcNow, 3, 120m);
            var audit = Assert.Single(audits.ListRecent(M, 10));
            Assert.Equal("s9", audit.ServerShiftId);
            Assert.Equal(-5m, audit.Variance);
            Assert.NotNull(audit.ClosedAt);

            var receipts = new ReturnReceiptRepository(db);
            receipts.Save(new ReturnReceiptRecord { MerchantId = M, ReturnId = "r1", OrderId = "o1", CreatedAt = DateTime.UtcNow, RefundTotal = 6, RefundCash = 6, ReceiptJson = "{}" });
            Assert.Equal(6m, Assert.Single(receipts.ListRecent(M, 10)).RefundTotal);

            var customers = new WholesaleCustomerCacheRepository(db);
            customers.UpsertMany(M, new[]
            {
                new CachedWholesaleCustomer("w1", "Bazaar Shop", "13800000001", "East St", 200, 1000, "wholesale"),
                new CachedWholesaleCustomer("w2", "Corner", "13900000002", "West St", 0, 500, "wholesale")
            });
            // Search matches the address text "East". A whitespace-only query returns every
            // customer.
            Assert.Equal("w1", Assert.Single(customers.Search(M, "East", 20)).Id);
            Assert.Equal(2, customers.Search(M, " ", 20).Count);
            // A limit of 201 is refused even with an empty query.
            Assert.Throws<ArgumentOutOfRangeException>(() => customers.Search(M, "", 201));
        }
    }
}
