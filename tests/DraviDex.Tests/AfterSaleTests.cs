/*
 * Exercises the after-sale jobs end to end against a test till. Each test rings up sales through
 * the cashier view model and then drives one after-sale view model against the same session's
 * stores and server stubs: local history, server history with its returns and return receipts, the
 * quick-sale report, shift close and history, and the sales outbox. Printed receipts are captured
 * with PrintingTests.Spooled. Their text is checked by decoding them with code page 936.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Desktop;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json;
using Xunit;

namespace DraviDex.Tests
{
    /// <summary>The after-sale jobs through their view models, built as CashierWindow builds them on the session's services.</summary>
    public class AfterSaleTests : IDisposable
    {
        /// <summary>
        /// One till per test instance; xUnit builds a new instance for every fact, and Dispose
        /// tears the till down after each one.
        /// </summary>
        private readonly Till _till = new Till();
        private CashierSession S => _till.Session;

        public AfterSaleTests()
        {
            // Stores printer settings before any sale, with PrintAfterCashCheckout off. The
            // receipts that get asserted on are printed explicitly inside Spooled calls.
            S.PrinterStore.Save(new PrinterPreferences { ReceiptPrinterName = PrintingTests.Printer, PaperSize = ReceiptPaperSize.Mm58, PrintAfterCashCheckout = false });
        }

        public void Dispose() => _till.Dispose();

        /// <summary>
        /// Product sync runs only while the cashier has no combos, so repeated calls sync once. The
        /// goods are added count times, and the sale is paid with exactly the net total.
        /// </summary>
        private async Task<LocalSaleRecord> SellAsync(string goodsId, int count)
        {
            if (_till.Cashier.Combos.Count == 0) await _till.Cashier.SyncProductsAsync();
            var goods = S.Goods.GetById(Backend.Merchant, goodsId);
            for (int i = 0; i < count; i++) _till.Cashier.AddCachedGoods(goods);
            await _till.Cashier.CheckoutCashAsync(_till.Cashier.NetTotal, 0m);
            // Picks the newest of the last 50 local records by CreatedAt, which is the sale just
            // checked out.
            return S.SalesRepository.ListRecent(Backend.Merchant, 50).OrderByDescending(r => r.CreatedAt).First();
        }

        /// <summary>
        /// Wires the server history view model the way the cashier window would: list and detail
        /// come from the server history client, and reprint maps a detail to a receipt under the
        /// shop name. Returns go through ReturnServerOrder for this merchant.
        /// </summary>
        private ServerSalesHistoryViewModel ServerHistory() => new ServerSalesHistoryViewModel(
            (start, end) => S.ServerSalesHistory.ListAsync(start, end), id => S.ServerSalesHistory.GetAsync(id),
            detail => new EscPosPrintService().Print(S.PrinterStore.Load(), ServerReceiptMapper.Map(detail, _till.Cashier.ShopName)),
            S.ReturnServerOrder, Backend.Merchant);

        [Fact]
        public async Task LocalSalesHistoryListsAndReturnsASyncedSale()
        {
            var sale = await SellAsync("g2", 2);
            // The view model's listing totals go through UiLocalizationService (WPF), so under Mono the
            // period list is read as it reads it, and the return runs through the view model.
            var today = S.SalesRepository.ListRange(Backend.Merchant, DateTime.Today, DateTime.Today.AddDays(1), 500);
            // Today to tomorrow holds the one sale, while yesterday to today holds nothing. That
            // shows a sale made today falls outside a range ending at today's midnight.
            Assert.Equal(sale.ClientOrderId, Assert.Single(today).ClientOrderId);
            Assert.Empty(S.SalesRepository.ListRange(Backend.Merchant, DateTime.Today.AddDays(-1), DateTime.Today, 500));
            var history = new SalesHistoryViewModel(S.SalesRepository, Backend.Merchant, S.ReturnOrder) { SelectedRecord = today.Single() };
            var receipt = LocalSaleReceiptMapper.Map(history.SelectedRecord, _till.Cashier.ShopName, _till.Cashier.CompanyPhone, _till.Cashier.CompanyAddress);
            // The receipt bytes are decoded as GBK (code page 936) so the Chinese goods name can
            // be found in the spooled output.
            Assert.Contains("绿茶", Encoding.GetEncoding(936).GetString(PrintingTests.Spooled(() => new EscPosPrintService().Print(S.PrinterStore.Load(), receipt))));
            await history.ReturnSelectedAsync("顾客退货");
            // The return is checked on both sides: the local record and the server's listing for
            // today both read "returned".
            Assert.Equal("returned", S.SalesRepository.ListRecent(Backend.Merchant, 5).Single().Status);
            Assert.Equal("returned", (await S.ServerSalesHistory.ListAsync(DateTime.Today, DateTime.Today)).Single().Status);

            // The sale picked when the return starts is the one marked, whatever is picked while it runs.
            history.SelectedRecord = await SellAsync("g1", 1);
            // The task is started but not awaited, so the selection can be switched to the earlier
            // sale while the return is still in flight.
            var returning = history.ReturnSelectedAsync("顾客退货");
            history.SelectedRecord = today.Single();
            await returning;
            Assert.All(S.SalesRepository.ListRecent(Backend.Merchant, 5), record => Assert.Equal("returned", record.Status));
        }

        [Fact]
        public async Task ServerHistoryDetailReprintReturnByQuantityAndReturnReceipts()
        {
            await SellAsync("g1", 3);
            var history = ServerHistory();
            await history.SearchAsync();
            history.SelectedOrder = history.Orders.Single();
            await history.LoadSelectedDetailAsync();
            Assert.Contains("矿泉水", history.DetailText);
            // Reprint is async, but it is blocked on here so that its printing happens inside the
            // Spooled capture.
            Assert.Contains("矿泉水", Encoding.GetEncoding(936).GetString(PrintingTests.Spooled(() => { history.ReprintSelectedAsync().GetAwaiter().GetResult(); return -1; })));

            // The return window's flow: options from the detail, a quantity above what remains refused, then one returned.
            var raw = await history.LoadRawDetailAsync();
            var options = ServerReturnItemMapper.Map(raw).ToList();
            options[0].IsSelected = true;
            options[0].ReturnQuantityText = "4";
            // Three units were sold, so asking for 4 is refused, and the error message starts with
            // the over-remaining text.
            Assert.False(ServerReturnSelection.TryBuild(options, out _, out string error));
            Assert.StartsWith("退货数量超过剩余数量", error);
            options[0].ReturnQuantityText = "1";
            Assert.True(ServerReturnSelection.TryBuild(options, out var quantities, out _));
            var result = await history.ReturnOrder(history.SelectedOrder.Id, quantities, "破损");
            // Returning 1 of 3 leaves items on the order, so the result is flagged partial.
            Assert.True(result.Partial);
            var receipt = ServerReturnReceiptMapper.Map(raw, result, quantities, _till.Cashier.ShopName, "破损", null, "0991-1234567", "新华路 1 号");
            // Saving the mapped receipt as JSON is what gives the return receipt history below a
            // record to list and reprint.
            S.ReturnReceiptRepository.Save(new ReturnReceiptRecord
            {
                MerchantId = Backend.Merchant, ReturnId = receipt.ReturnNumber, OrderId = history.SelectedOrder.Id, CreatedAt = DateTime.UtcNow,
                Reason = "破损", RefundStatus = result.RefundStatus, RefundTotal = result.RefundTotal, RefundCash = result.RefundCash,
                ReceiptJson = JsonConvert.SerializeObject(receipt)
            });
            Assert.Equal("0991-1234567", receipt.CompanyPhone);
            Assert.Equal(2.00m, receipt.RefundTotal);

            var receipts = new ReturnReceiptHistoryViewModel(S.ReturnReceiptRepository, Backend.Merchant, S.PrinterStore);
            receipts.SelectedRecord = receipts.Records.Single();
            Assert.Contains(receipt.ReturnNumber, receipts.DetailText);
            PrintingTests.Spooled(() => { receipts.ReprintSelected(); return -1; });

            // A null quantity map returns whatever remains on the order, so this result is not
            // partial.
            var whole = await history.ReturnOrder(history.SelectedOrder.Id, null, "整单");
            Assert.False(whole.Partial);
            Assert.Equal(4.00m, whole.RefundTotal);
            // A random order id that was never synced cannot be returned, and the call reports
            // failure instead of throwing.
            var notSynced = await S.ReturnOrder(Guid.NewGuid().ToString("N"), "x");
            Assert.False(notSynced.Success);
        }

        [Fact]
        public async Task QuickSaleReportShiftCloseWithVarianceAndShiftHistory()
        {
            // The two amounts multiply to 8, which is what the cash checkout and the report total
            // both use.
            _till.Cashier.AddQuickSale("散装糖", 4m, 2m, "斤");
            await _till.Cashier.CheckoutCashAsync(8m, 0m);
            // The report's query delegate passes default for the cancellation token.
            var report = new QuickSaleReportViewModel((start, end, employee, goods) => S.QuickSaleReports.QueryAsync(start, end, employee, goods, default));
            await report.QueryAsync();
            Assert.Equal(8.00m, report.TotalAmount);

            // An order is queued in the outbox before the shift is read. Expected cash is still
            // 8.00, from the quick sale alone.
            S.Outbox.Enqueue(ApiTests.Order("g4", 1, 5m));
            var shift = new ShiftSummaryViewModel(S.SalesRepository, Backend.Merchant, DateTime.Today, S.LoadShift, S.CloseShift, S.Logout, "Ann", S.ShiftAuditStore,
                receipt => new EscPosShiftPrintService().Print(S.PrinterStore.Load(), receipt));
            shift.Refresh();
            await shift.LoadServerAsync();
            Assert.Equal(8.00m, shift.ExpectedCash);
            // A dot-decimal count stays a decimal where the comma is the decimal mark.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The count is set under de-DE, where a comma is the decimal mark. "7.50" must still
            // read as 7.50, giving 7.50 - 8.00 = -0.5. The culture is put back right after so
            // nothing later runs under de-DE.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            shift.CountedCashText = "7.50";
            System.Globalization.CultureInfo.CurrentCulture = culture;
            Assert.Equal(-0.5m, shift.CashVariance);
            shift.CountedCashText = "7";
            // A counted 7 against an expected 8 gives a variance of -1. With no reason entered,
            // closing is refused.
            Assert.False(await shift.CloseAndLogoutAsync());
            shift.VarianceReason = "找零失误";
            // With a reason set, the close succeeds and the session logs out. StatusText is shown
            // if the assertion fails.
            Assert.True(await shift.CloseAndLogoutAsync(), shift.StatusText);
            Assert.True(_till.LoggedOut);
            var audit = Assert.Single(S.ShiftAuditStore.ListRecent(Backend.Merchant, 10));
            Assert.Equal(-1m, audit.Variance);
            Assert.Equal("找零失误", audit.VarianceReason);

            // The shift history merges the local audit with the server's shift list. Each source
            // holds one record from the close above.
            var shiftHistory = new ShiftHistoryViewModel(S.ShiftAuditStore, Backend.Merchant, S.LoadShiftHistory);
            await shiftHistory.RefreshAsync();
            Assert.Single(shiftHistory.Records);
            Assert.Single(shiftHistory.ServerRecords);
            Assert.NotEmpty(shiftHistory.DisplayRows);
        }

        [Fact]
        public async Task OutboxResendsConflictsRestoresAndVoids()
        {
            var first = ApiTests.Order("g1", 1, 2m);
            var second = ApiTests.Order("g2", 1, 3.5m);
            S.Outbox.Enqueue(first);
            S.Outbox.Enqueue(second);
            var outbox = new SalesOutboxViewModel(Backend.Merchant, S.OutboxStore, S.DrainOutbox, canResolveConflicts: true);
            outbox.SelectedEntry = outbox.Entries.Single(e => e.ClientOrderId == second.ClientOrderId);
            // Only the second order is marked as a conflict, so the retry that follows drains just
            // the first one to the server.
            await outbox.MarkSelectedConflictAsync();
            Assert.Equal("conflict", S.OutboxStore.GetConflicts(Backend.Merchant, 10).Single().Status);
            await outbox.RetryAsync();
            Assert.NotNull(await S.FindLocalSaleOrder(first.ClientOrderId));
            // Turning on IncludeHistory brings non-pending entries, such as the conflict, back
            // into Entries so they can be selected.
            outbox.IncludeHistory = true;
            outbox.SelectedEntry = outbox.Entries.Single(e => e.ClientOrderId == second.ClientOrderId);
            await outbox.RestoreSelectedConflictAsync();
            Assert.Single(S.OutboxStore.GetPending(Backend.Merchant, 10));
            // The entry is picked again before each action rather than relying on the selection
            // surviving the refresh.
            outbox.SelectedEntry = outbox.Entries.Single(e => e.ClientOrderId == second.ClientOrderId);
            await outbox.MarkSelectedConflictAsync();
            outbox.SelectedEntry = outbox.Entries.Single(e => e.ClientOrderId == second.ClientOrderId);
            // Voiding takes the entry out of both the pending and the conflict queues, leaves one
            // voided entry, and writes a "voided" audit entry.
            await outbox.VoidSelectedConflictAsync("重复订单");
            Assert.Empty(S.OutboxStore.GetPending(Backend.Merchant, 10));
            Assert.Empty(S.OutboxStore.GetConflicts(Backend.Merchant, 10));
            Assert.Single(S.OutboxStore.GetVoided(Backend.Merchant, 10));
            Assert.Contains(outbox.GetAuditHistory(), e => e.Status == "voided");
            // A drain that fails keeps its message after the queues are re-read.
            var failing = new SalesOutboxViewModel(Backend.Merchant, S.OutboxStore, () => Task.FromException<int>(new InvalidOperationException("网络不可用")));
            await failing.RetryAsync();
            // The drain's exception message follows the retry-failed prefix, and it is still shown
            // after the queues are re-read.
            Assert.Equal("补传失败：网络不可用", failing.StatusText);
        }
    }
}
