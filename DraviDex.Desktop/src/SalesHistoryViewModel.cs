/*
 * Loads the merchant's locally stored sales for a chosen period, fills the bound record list and
 * summary totals, and submits a full-order return for the selected sale. Changing SelectedPeriod
 * or running RefreshCommand calls Refresh. Refresh resolves a local start-inclusive, end-exclusive
 * range from the injected clock and reads up to the record cap through LocalSalesRepository. It
 * then reselects the previously selected order by ClientOrderId and recomputes the statistics.
 * ReturnSelectedAsync calls the injected return delegate, writes the reported status back to the
 * repository and refreshes, so the list and totals show the new status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public sealed class SalesHistoryViewModel : ObservableObject
    {
        /// <summary>
        /// Passed as the limit to ListRange for every period; statistics are computed only from the
        /// rows that come back, so they never cover more than this many orders.
        /// </summary>
        private const int MaximumRecordsPerPeriod = 10000;
        private readonly LocalSalesRepository _repository;
        private readonly string _merchantId;
        /// <summary>
        /// Optional return service called with the client order id and the reason; when null,
        /// ReturnSelectedAsync only reports that returns are unavailable.
        /// </summary>
        private readonly Func<string, string, Task<SalesReturnResult>> _returnOrder;
        /// <summary>
        /// Clock behind every period range; it defaults to DateTime.Now and can be injected so
        /// ranges are reproducible.
        /// </summary>
        private readonly Func<DateTime> _localNow;
        private SalesHistoryPeriodOption _selectedPeriod;
        private LocalSaleRecord _selectedRecord;
        private int _orderCount;
        private int _pendingCount;
        private int _returnedCount;
        private decimal _netTotal;
        private decimal _discountTotal;
        private decimal _roundOffTotal;
        private string _statusText = string.Empty;
        private string _rangeSummary = string.Empty;
        private string _paymentSummary = string.Empty;

        public SalesHistoryViewModel(
            LocalSalesRepository repository,
            string merchantId,
            Func<string, string, Task<SalesReturnResult>> returnOrder = null,
            Func<DateTime> localNow = null)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _merchantId = merchantId ?? string.Empty;
            _returnOrder = returnOrder;
            _localNow = localNow ?? (() => DateTime.Now);
            // The codes are the ones ResolveRange switches on; "today" has no case of its own and
            // is served by the default single-day branch.
            Periods = new ReadOnlyCollection<SalesHistoryPeriodOption>(new[]
            {
                new SalesHistoryPeriodOption("today", "今天"),
                new SalesHistoryPeriodOption("yesterday", "昨天"),
                new SalesHistoryPeriodOption("day-before-yesterday", "前天"),
                new SalesHistoryPeriodOption("last-month", "近一个月"),
                new SalesHistoryPeriodOption("last-three-months", "近三个月")
            });
            // Assigned to the field, not the property, so the setter's Refresh cannot run before
            // Records and RefreshCommand exist; the constructor calls Refresh once at the end
            // instead.
            _selectedPeriod = Periods[0];
            Records = new ObservableCollection<LocalSaleRecord>();
            RefreshCommand = new RelayCommand(Refresh);
            // Initial load; a repository failure here is caught inside Refresh and shown in
            // StatusText rather than thrown out of the constructor.
            Refresh();
        }

        public IReadOnlyList<SalesHistoryPeriodOption> Periods { get; }
        public SalesHistoryPeriodOption SelectedPeriod
        {
            get { return _selectedPeriod; }
            set
            {
                // Null is ignored so a period is always selected, and Refresh runs only when
                // SetProperty reports that the value actually changed.
                if (value != null && SetProperty(ref _selectedPeriod, value))
                {
                    Refresh();
                }
            }
        }
        public ObservableCollection<LocalSaleRecord> Records { get; }
        public ICommand RefreshCommand { get; }
        public LocalSaleRecord SelectedRecord
        {
            get { return _selectedRecord; }
            set { SetProperty(ref _selectedRecord, value); }
        }
        public string StatusText
        {
            get { return _statusText; }
            // Internal rather than private so the window can post reprint results here.
            internal set { SetProperty(ref _statusText, value); }
        }
        public string RangeSummary
        {
            get { return _rangeSummary; }
            private set { SetProperty(ref _rangeSummary, value); }
        }
        public string PaymentSummary
        {
            get { return _paymentSummary; }
            private set { SetProperty(ref _paymentSummary, value); }
        }
        public int OrderCount
        {
            get { return _orderCount; }
            private set { SetProperty(ref _orderCount, value); }
        }
        public int PendingCount
        {
            get { return _pendingCount; }
            private set { SetProperty(ref _pendingCount, value); }
        }
        public int ReturnedCount
        {
            get { return _returnedCount; }
            private set { SetProperty(ref _returnedCount, value); }
        }
        public decimal NetTotal
        {
            get { return _netTotal; }
            private set { SetProperty(ref _netTotal, value); }
        }
        public decimal DiscountTotal
        {
            get { return _discountTotal; }
            private set { SetProperty(ref _discountTotal, value); }
        }
        public decimal RoundOffTotal
        {
            get { return _roundOffTotal; }
            private set { SetProperty(ref _roundOffTotal, value); }
        }

        /// <summary>
        /// Reloads Records for the selected period and recomputes every summary; any exception
        /// clears the list, selection, statistics and range text and reports the message instead of
        /// propagating.
        /// </summary>
        public void Refresh()
        {
            // Captured before the list is cleared so the same order can be selected again after
            // reloading.
            var selectedId = SelectedRecord == null ? string.Empty : SelectedRecord.ClientOrderId;
            try
            {
                var now = _localNow();
                // A null period falls back to the today range.
                var range = ResolveRange(SelectedPeriod == null ? "today" : SelectedPeriod.Code, now);
                var loaded = _repository.ListRange(
                    _merchantId,
                    range.StartInclusive,
                    range.EndExclusive,
                    MaximumRecordsPerPeriod);
                Records.Clear();
                foreach (var record in loaded)
                {
                    Records.Add(record);
                }

                // Matches the saved id ordinally; if that order is no longer in the range, the
                // first record is selected, or null when the list is empty.
                SelectedRecord = Records.FirstOrDefault(record =>
                    string.Equals(record.ClientOrderId, selectedId, StringComparison.Ordinal))
                    ?? Records.FirstOrDefault();
                ApplyStatistics(loaded);
                // The end bound is exclusive, so one tick is subtracted for display: a range
                // ending at the next midnight shows as 23:59 of the last included day.
                RangeSummary = range.StartInclusive.ToString("yyyy-MM-dd HH:mm") + " — " +
                    range.EndExclusive.AddTicks(-1).ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception exception)
            {
                Records.Clear();
                SelectedRecord = null;
                ResetStatistics();
                RangeSummary = string.Empty;
                StatusText = "读取本机销售记录失败：" + exception.Message;
            }
        }

        /// <summary>
        /// Checks run in order and each reports through StatusText without calling the service;
        /// only records whose status is exactly "synced" can be returned.
        /// </summary>
        public async Task ReturnSelectedAsync(string reason)
        {
            if (_returnOrder == null) { StatusText = "退货退款服务不可用。"; return; }
            if (SelectedRecord == null) { StatusText = "请先选择一笔销售记录。"; return; }
            if (SelectedRecord.Status != "synced") { StatusText = "只有已同步订单可以退货退款。"; return; }
            StatusText = "正在提交退货退款...";
            try
            {
                // ConfigureAwait(true) resumes on the caller's context, so the repository write,
                // Refresh and the bound property updates that follow run there.
                var clientOrderId = SelectedRecord.ClientOrderId;
                var result = await _returnOrder(clientOrderId, reason).ConfigureAwait(true);
                if (!result.Success) { StatusText = result.Message; return; }
                // The local record takes whatever status the service reports, so when it is
                // "returned" the next statistics pass drops the order from totals and counts it in
                // ReturnedCount.
                _repository.MarkStatus(_merchantId, clientOrderId, result.Status, DateTime.UtcNow);
                Refresh();
                // Set after Refresh so the service's message is the text left showing.
                StatusText = result.Message;
            }
            catch (Exception exception) { StatusText = "退货退款失败：" + exception.Message; }
        }

        /// <summary>
        /// Returned and voided orders are excluded from OrderCount, PendingCount, the sums and the
        /// payment breakdown; only ReturnedCount uses the full list. For example, synced 10.00
        /// cash, pending 5.00 cash and returned 8.00 card give OrderCount 2, PendingCount 1,
        /// ReturnedCount 1, NetTotal 15.00 and a single cash group of 15.00 with count 2.
        /// </summary>
        private void ApplyStatistics(IReadOnlyList<LocalSaleRecord> records)
        {
            var activeRecords = records.Where(record =>
                    !string.Equals(record.Status, "returned", StringComparison.Ordinal) &&
                    !string.Equals(record.Status, "voided", StringComparison.Ordinal))
                .ToList();
            OrderCount = activeRecords.Count;
            // Conflict orders count as pending here alongside those still waiting to upload.
            PendingCount = activeRecords.Count(record =>
                string.Equals(record.Status, "pending", StringComparison.Ordinal) ||
                string.Equals(record.Status, "conflict", StringComparison.Ordinal));
            ReturnedCount = records.Count(record => string.Equals(record.Status, "returned", StringComparison.Ordinal));
            NetTotal = activeRecords.Sum(record => record.Total);
            DiscountTotal = activeRecords.Sum(record => record.Discount);
            RoundOffTotal = activeRecords.Sum(record => record.RoundOff);
            // Blank payment methods are grouped under "—". Groups are sorted by their raw key with
            // the current culture. Each entry shows the translated name, the group total to two
            // decimals and the order count, and entries are joined with " · ".
            PaymentSummary = string.Join(" · ", activeRecords
                .GroupBy(record => string.IsNullOrWhiteSpace(record.PaymentMethod) ? "—" : record.PaymentMethod)
                .OrderBy(group => group.Key, StringComparer.CurrentCulture)
                .Select(group => UiLocalizationService.TranslateCurrent(group.Key) +
                    " ￥" + group.Sum(record => record.Total).ToString("0.00") +
                    " (" + group.Count().ToString() + ")"));
            // With no active records the join is empty, so it is replaced with the same
            // placeholder ResetStatistics uses.
            if (string.IsNullOrWhiteSpace(PaymentSummary)) { PaymentSummary = "当前区间暂无支付记录"; }
        }

        private void ResetStatistics()
        {
            OrderCount = 0;
            PendingCount = 0;
            ReturnedCount = 0;
            NetTotal = 0m;
            DiscountTotal = 0m;
            RoundOffTotal = 0m;
            PaymentSummary = "当前区间暂无支付记录";
        }

        /// <summary>
        /// Builds a range from midnight of now's date. The month options end at the next midnight
        /// so today is included: now on the 15th with last-month gives the previous month's 15th
        /// 00:00 to the 16th 00:00. AddMonths clamps the day, so the 31st maps to the 30th of a
        /// 30-day month.
        /// </summary>
        private static DateRange ResolveRange(string code, DateTime now)
        {
            var localToday = now.Date;
            switch (code)
            {
                case "yesterday":
                    return new DateRange(localToday.AddDays(-1), localToday);
                case "day-before-yesterday":
                    return new DateRange(localToday.AddDays(-2), localToday.AddDays(-1));
                case "last-month":
                    return new DateRange(localToday.AddMonths(-1), localToday.AddDays(1));
                case "last-three-months":
                    return new DateRange(localToday.AddMonths(-3), localToday.AddDays(1));
                default:
                    return new DateRange(localToday, localToday.AddDays(1));
            }
        }

        /// <summary>
        /// Both bounds are marked Local so the repository receives that kind whatever kind the
        /// injected clock returned.
        /// </summary>
        private sealed class DateRange
        {
            public DateRange(DateTime startInclusive, DateTime endExclusive)
            {
                StartInclusive = DateTime.SpecifyKind(startInclusive, DateTimeKind.Local);
                EndExclusive = DateTime.SpecifyKind(endExclusive, DateTimeKind.Local);
            }

            public DateTime StartInclusive { get; }
            public DateTime EndExclusive { get; }
        }
    }

    /// <summary>
    /// Pairs the code that ResolveRange switches on with the label the period combo box shows; null
    /// arguments become empty strings, which ResolveRange treats as today.
    /// </summary>
    public sealed class SalesHistoryPeriodOption
    {
        public SalesHistoryPeriodOption(string code, string label)
        {
            Code = code ?? string.Empty;
            Label = label ?? string.Empty;
        }

        public string Code { get; }
        public string Label { get; }
    }
}
