/*
 * Builds the end-of-shift view for one merchant. It loads local sales since the shift start, can
 * merge in a server summary, and compares the cashier's counted cash with the expected cash to get
 * a variance. Once a server summary is loaded, it takes over the order count, the expected cash
 * and the head of the order list; before that, only local records are used. CloseAndLogoutAsync is
 * the only way to end the shift here. It refreshes, checks each gate, opens an audit entry, calls
 * the server close, completes the audit, can print a receipt, and then logs out. IsBusy stops a
 * load and a close from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Hardware.Printing;

namespace DraviDex.Desktop
{
    /// <summary>门店维度的交班摘要。</summary>
    public sealed class ShiftSummaryViewModel : ObservableObject
    {
        private readonly LocalSalesRepository _repository;
        private readonly string _merchantId;
        /// <summary>
        /// These delegates are optional. Without _loadServer the view stays on local data. Without
        /// _closeServer or _logout, CloseAndLogoutAsync always refuses.
        /// </summary>
        private readonly Func<Task<ServerShiftSummary>> _loadServer;
        private readonly Func<string, Task<ServerShiftCloseResult>> _closeServer;
        private readonly Action _logout;
        private readonly IShiftAuditStore _auditStore;
        private readonly Func<ShiftReceiptPrintData, RawPrinterResult> _printShiftReceipt;
        private readonly string _employeeName;
        private bool _isBusy;
        /// <summary>
        /// Stays null until a load succeeds. A failed load leaves the previous value, and nothing
        /// in this class clears it.
        /// </summary>
        private ServerShiftSummary _serverSummary;
        /// <summary>
        /// Parsed counted cash, rounded to two decimals. It is null when the text is empty,
        /// unparsable or negative, and a null count blocks closing.
        /// </summary>
        private decimal? _countedCash;
        /// <summary>
        /// Becomes true on the first real change of the counted text. After that, a newly loaded
        /// server summary no longer overwrites the count.
        /// </summary>
        private bool _countedCashEdited;
        private string _statusText = string.Empty;
        private string _countedCashText = string.Empty;
        private string _varianceReason = string.Empty;

        /// <summary>
        /// Only repository is required. Refresh runs at once so the collections are filled before
        /// binding. The count starts empty, so the variance reads as pending until a summary or the
        /// cashier fills it. Receipt printing after close defaults to on.
        /// </summary>
        public ShiftSummaryViewModel(
            LocalSalesRepository repository,
            string merchantId,
            DateTime startedAt,
            Func<Task<ServerShiftSummary>> loadServer = null,
            Func<string, Task<ServerShiftCloseResult>> closeServer = null,
            Action logout = null,
            string employeeName = "",
            IShiftAuditStore auditStore = null,
            Func<ShiftReceiptPrintData, RawPrinterResult> printShiftReceipt = null)
        {
            _repository = repository ?? throw new ArgumentNullException("repository");
            _merchantId = merchantId ?? string.Empty;
            StartedAt = startedAt;
            _loadServer = loadServer;
            _closeServer = closeServer;
            _logout = logout;
            _employeeName = employeeName ?? string.Empty;
            _auditStore = auditStore;
            _printShiftReceipt = printShiftReceipt;
            Records = new ObservableCollection<LocalSaleRecord>();
            DisplayOrders = new ObservableCollection<ShiftOrderRow>();
            PrintShiftReceiptAfterClose = true;
            Refresh();
        }

        public DateTime StartedAt { get; }
        public ObservableCollection<LocalSaleRecord> Records { get; }
        public ObservableCollection<ShiftOrderRow> DisplayOrders { get; }
        public int SalesCount
        {
            get
            {
                // The server count is used only when it is positive. A loaded summary with zero
                // orders falls back to counting non-voided local records.
                if (ServerSummary != null && ServerSummary.OrderCount > 0) return ServerSummary.OrderCount;
                return Records.Count(item => item.Status != "voided");
            }
        }
        /// <summary>
        /// Cash is matched by a payment-method prefix, so any method starting with the cash label
        /// counts. Voided sales are left out. This sum is the expected cash only while no server
        /// summary is loaded.
        /// </summary>
        public decimal CashTotal => Records.Where(item => item.Status != "voided").Where(item => item.PaymentMethod.StartsWith("现金")).Sum(item => item.Total);
        public decimal DiscountTotal => Records.Where(item => item.Status != "voided").Sum(item => item.Discount);
        /// <summary>
        /// Counts sales still waiting to sync or in conflict; any non-zero value blocks closing.
        /// </summary>
        public int PendingCount => Records.Count(item => item.Status == "pending" || item.Status == "conflict");
        public ServerShiftSummary ServerSummary
        {
            get { return _serverSummary; }
            // A new summary can change expected cash, so every cash property is raised again. A
            // count the cashier has not edited is reset to the new expected cash. Orders are
            // rebuilt because server rows now come first.
            private set
            {
                _serverSummary = value;
                OnPropertyChanged("ServerSummary");
                OnPropertyChanged("ServerTotalText");
                OnPropertyChanged("ServerCashText");
                OnPropertyChanged("ServerWeChatText");
                OnPropertyChanged("ServerCreditText");
                OnPropertyChanged("ServerSinceText");
                NotifyCashCountChanged();
                if (!_countedCashEdited)
                {
                    ApplySuggestedCashCount();
                }
                RebuildDisplayOrders();
            }
        }
        public string CountedCashText
        {
            get { return _countedCashText; }
            set
            {
                var text = value ?? string.Empty;
                // The ordinal no-change check means setting the same text again does not mark the
                // count as edited.
                if (string.Equals(_countedCashText, text, StringComparison.Ordinal)) return;
                // 员工主动输入后不再自动覆盖；显式点「应收」才回写。
                _countedCashEdited = true;
                _countedCashText = text;
                decimal cash;
                // Examples: "12.345" becomes 12.35 (rounded away from zero); "-5" or "abc" becomes
                // null rather than zero.
                _countedCash = TryParseCash(text, out cash) && cash >= 0m ? (decimal?)decimal.Round(cash, 2, MidpointRounding.AwayFromZero) : null;
                OnPropertyChanged("CountedCashText");
                NotifyCashCountChanged();
            }
        }
        public decimal ExpectedCash => ServerSummary != null ? ServerSummary.CashTotal : CashTotal;
        /// <summary>
        /// A positive value means more cash than expected. For example, counted 105.00 against
        /// expected 100.00 gives 5.00. The result is 0 while nothing is counted.
        /// </summary>
        public decimal CashVariance => _countedCash.HasValue ? _countedCash.Value - ExpectedCash : 0m;
        public string VarianceReason
        {
            get { return _varianceReason; }
            set { SetProperty(ref _varianceReason, value ?? string.Empty); }
        }
        public string CashVarianceText
        {
            get
            {
                if (!_countedCash.HasValue) return "待盘点";
                var v = CashVariance;
                if (v > 0) return "差异：多 ￥" + v.ToString("0.00");
                if (v < 0) return "差异：少 ￥" + (-v).ToString("0.00");
                return "账实相符";
            }
        }
        /// <summary>
        /// These keys are matched by the window's colour triggers, so the strings must stay the
        /// same as the values there.
        /// </summary>
        public string CashVarianceKind
        {
            get
            {
                if (!_countedCash.HasValue) return "pending";
                if (CashVariance < 0) return "less";
                if (CashVariance > 0) return "more";
                return "matched";
            }
        }
        /// <summary>
        /// Controls whether the reason box is shown. Closing demands a reason in exactly this case.
        /// </summary>
        public bool HasCashVariance => _countedCash.HasValue && CashVariance != 0m;
        public string ServerTotalText => ServerSummary == null ? "-" : "￥" + ServerSummary.TotalAmount.ToString("0.00");
        public string ServerCashText => ServerSummary == null ? "-" : "￥" + ServerSummary.CashTotal.ToString("0.00");
        public string ServerWeChatText => ServerSummary == null ? "-" : "￥" + ServerSummary.WeChatTotal.ToString("0.00");
        public string ServerCreditText => ServerSummary == null ? "-" : "￥" + ServerSummary.CreditTotal.ToString("0.00");
        public string ServerSinceText => ServerSummary == null ? "-" : ServerSummary.Since.ToString("yyyy-MM-dd HH:mm");
        public string StatusText { get { return _statusText; } private set { SetProperty(ref _statusText, value); } }
        public bool PrintShiftReceiptAfterClose { get; set; }
        public bool IsBusy { get { return _isBusy; } private set { SetProperty(ref _isBusy, value); } }

        /// <summary>
        /// Replaces Records with up to 2000 local sales since StartedAt. The totals are worked out
        /// from Records on each read, so only change notifications are needed. The counted cash is
        /// left as it is.
        /// </summary>
        public void Refresh()
        {
            Records.Clear();
            foreach (var sale in _repository.ListSince(_merchantId, StartedAt, 2000))
            {
                Records.Add(sale);
            }
            OnPropertyChanged("SalesCount");
            OnPropertyChanged("CashTotal");
            OnPropertyChanged("DiscountTotal");
            OnPropertyChanged("PendingCount");
            NotifyCashCountChanged();
            RebuildDisplayOrders();
        }

        /// <summary>优先使用服务端交班行；本地仍有的订单补在后面；服务端不可用时退回纯本地数据。</summary>
        private void RebuildDisplayOrders()
        {
            DisplayOrders.Clear();
            if (ServerSummary != null && ServerSummary.Orders != null && ServerSummary.Orders.Count > 0)
            {
                foreach (var order in ServerSummary.Orders)
                {
                    DisplayOrders.Add(new ShiftOrderRow(
                        order.Id, order.OrderNumber, order.CreatedAt,
                        order.ItemCount, order.TotalAmount, order.Discount,
                        order.PaymentMethod, order.Status));
                }
                // 按订单号去重，补上服务端汇总中尚未包含的本地单
                var seen = new HashSet<string>(ServerSummary.Orders.Select(item => item.OrderNumber), StringComparer.Ordinal);
                // Local sales without an order number are always added, because they cannot be
                // matched. For example, server A1, A2 plus local A2, A3 and one unnumbered sale
                // give A1, A2, A3 and the unnumbered row.
                foreach (var sale in Records)
                {
                    if (string.IsNullOrWhiteSpace(sale.OrderNumber) || !seen.Contains(sale.OrderNumber))
                    {
                        DisplayOrders.Add(new ShiftOrderRow(
                            sale.ClientOrderId, sale.OrderNumber, sale.CreatedAt,
                            sale.ItemCount, sale.Total, sale.Discount,
                            sale.PaymentMethod, sale.Status));
                    }
                }
            }
            else
            {
                foreach (var sale in Records)
                {
                    DisplayOrders.Add(new ShiftOrderRow(
                        sale.ClientOrderId, sale.OrderNumber, sale.CreatedAt,
                        sale.ItemCount, sale.Total, sale.Discount,
                        sale.PaymentMethod, sale.Status));
                }
            }
            // Raised here because SalesCount changes source once a server summary arrives.
            OnPropertyChanged("SalesCount");
        }

        /// <summary>
        /// Writes the fields directly instead of going through the CountedCashText setter. That
        /// keeps the count marked as unedited, so a later summary can still replace it.
        /// </summary>
        private void ApplySuggestedCashCount()
        {
            var expected = ExpectedCash;
            _countedCashText = expected.ToString("0.00");
            _countedCash = expected;
            OnPropertyChanged("CountedCashText");
            NotifyCashCountChanged();
        }

        /// <summary>
        /// Returns silently when there is no loader or a load or close is running. On failure the
        /// error only goes into StatusText.
        /// </summary>
        public async Task LoadServerAsync()
        {
            if (_loadServer == null || IsBusy) return;
            IsBusy = true;
            StatusText = "正在读取服务端交班汇总...";
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the property notifications
                // and ObservableCollection changes made by the setter need.
                ServerSummary = await _loadServer().ConfigureAwait(true);
                StatusText = "服务端交班汇总已加载。";
            }
            catch (Exception exception)
            {
                StatusText = "服务端交班汇总失败：" + exception.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Each gate returns false with a status message and leaves the shift open. The order means
        /// the cashier sees the first problem that blocks closing.
        /// </summary>
        public async Task<bool> CloseAndLogoutAsync()
        {
            if (_closeServer == null || _logout == null || IsBusy)
            {
                StatusText = "正式交班服务不可用。";
                return false;
            }

            // Reloaded first so the pending check also sees sales stored after the window opened.
            Refresh();
            if (PendingCount > 0)
            {
                StatusText = "存在 " + PendingCount + " 笔待同步或冲突订单，暂不能交班。";
                return false;
            }
            // The server summary is required only when a loader exists; otherwise the close goes
            // ahead on local figures.
            if (_loadServer != null && ServerSummary == null)
            {
                await LoadServerAsync();
                if (ServerSummary == null)
                {
                    StatusText = "服务端交班汇总不可用，暂不能交班。";
                    return false;
                }
            }
            if (!_countedCash.HasValue)
            {
                StatusText = "请输入实盘现金后再交班。";
                return false;
            }
            // A reason made only of whitespace counts as missing.
            if (CashVariance != 0m && string.IsNullOrWhiteSpace(VarianceReason))
            {
                StatusText = "现金有差异，请填写现金差异原因后再交班。";
                return false;
            }

            IsBusy = true;
            StatusText = "正在提交服务端交班日结...";
            // Each attempt gets its own audit id, which the later MarkClosed or MarkFailed call
            // uses.
            var auditId = Guid.NewGuid().ToString("N");
            try
            {
                // The audit entry is opened as pending before the server call. Without an audit
                // store, the close goes ahead unaudited.
                if (_auditStore != null)
                {
                    _auditStore.Begin(new ShiftAuditRecord
                    {
                        MerchantId = _merchantId,
                        AuditId = auditId,
                        EmployeeName = _employeeName,
                        StartedAt = StartedAt,
                        ExpectedCash = ExpectedCash,
                        CountedCash = _countedCash.Value,
                        Variance = CashVariance,
                        VarianceReason = VarianceReason.Trim(),
                        Status = "pending"
                    });
                }
                var result = await _closeServer(_employeeName).ConfigureAwait(true);
                // On a server refusal, the server's message is shown, the audit is marked failed
                // and the shift stays open.
                if (!result.Success)
                {
                    MarkAuditFailed(auditId, result.Message);
                    StatusText = result.Message;
                    return false;
                }
                string closedAuditWarning = null;
                // The server has already closed the shift at this point, so audit and print errors
                // only become warnings and logout still runs.
                if (_auditStore != null)
                {
                    try
                    {
                        _auditStore.MarkClosed(
                            _merchantId,
                            auditId,
                            result.ShiftId,
                            DateTime.UtcNow,
                            result.OrderCount,
                            result.TotalAmount);
                    }
                    catch (Exception auditException)
                    {
                        closedAuditWarning = "服务端交班已成功，但本机审计补全失败：" + auditException.Message;
                    }
                }
                string printWarning = null;
                if (PrintShiftReceiptAfterClose && _printShiftReceipt != null)
                {
                    try
                    {
                        var printResult = _printShiftReceipt(CreateShiftReceiptData(result));
                        if (printResult == null || !printResult.Success)
                        {
                            printWarning = "班结小票打印失败：" + (printResult == null ? "打印服务无响应" : printResult.Error);
                        }
                    }
                    catch (Exception printException)
                    {
                        printWarning = "班结小票打印失败：" + printException.Message;
                    }
                }
                // Only one message is shown. An audit warning hides a print warning, and either
                // one replaces the success text with the shift id.
                StatusText = closedAuditWarning ?? printWarning ?? result.Message + " 交班号：" + result.ShiftId;
                _logout();
                return true;
            }
            catch (Exception exception)
            {
                MarkAuditFailed(auditId, exception.Message);
                StatusText = "交班失败：" + exception.Message;
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Does nothing without an audit store. It uses UTC timestamps, as MarkClosed does.
        /// </summary>
        private void MarkAuditFailed(string auditId, string error)
        {
            if (_auditStore == null) return;
            try { _auditStore.MarkFailed(_merchantId, auditId, error, DateTime.UtcNow); }
            catch { /* 审计写库失败不能掩盖原本的交班错误。 */ }
        }

        /// <summary>
        /// Called only after the count gate has passed, so _countedCash has a value. Order count
        /// and total come from the close result. The payment split comes from the loaded summary;
        /// without one, cash falls back to the local sum and WeChat and credit print as zero.
        /// ClosedAt is local time, while the audit uses UTC.
        /// </summary>
        private ShiftReceiptPrintData CreateShiftReceiptData(ServerShiftCloseResult result)
        {
            var summary = ServerSummary;
            return new ShiftReceiptPrintData
            {
                EmployeeName = _employeeName,
                StartedAt = StartedAt,
                ClosedAt = DateTime.Now,
                ServerShiftId = result.ShiftId,
                SalesCount = SalesCount,
                ServerOrderCount = result.OrderCount,
                ServerTotalAmount = result.TotalAmount,
                CashTotal = summary == null ? CashTotal : summary.CashTotal,
                WeChatTotal = summary == null ? 0m : summary.WeChatTotal,
                CreditTotal = summary == null ? 0m : summary.CreditTotal,
                DiscountTotal = DiscountTotal,
                ExpectedCash = ExpectedCash,
                CountedCash = _countedCash.Value,
                CashVarianceText = CashVarianceText,
                VarianceReason = VarianceReason.Trim()
            };
        }

        /// <summary>
        /// All derived cash properties are raised together because each depends on both the count
        /// and the expected cash.
        /// </summary>
        private void NotifyCashCountChanged()
        {
            OnPropertyChanged("ExpectedCash");
            OnPropertyChanged("CashVariance");
            OnPropertyChanged("CashVarianceText");
            OnPropertyChanged("CashVarianceKind");
            OnPropertyChanged("HasCashVariance");
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture, so "12.50" still parses
        /// where the culture uses a comma for decimals. The current-culture attempt allows a sign
        /// but no thousands separators; the invariant attempt also allows thousands separators.
        /// Neither allows a currency symbol.
        /// </summary>
        private static bool TryParseCash(string text, out decimal value)
        {
            var trimmed = (text ?? string.Empty).Trim();
            return decimal.TryParse(trimmed, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value) ||
                decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }
}
