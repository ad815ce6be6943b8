/*
 * Builds the end-of-shift screen state from locally stored sales since the shift start and an
 * optional server summary, and drives the formal shift close. Refresh reloads the local records
 * and raises notifications for the totals computed from them. LoadServerAsync fetches the server
 * summary, and once it is loaded its cash total replaces the local cash total as the expected
 * cash. The cashier's counted-cash text is parsed into a rounded amount that feeds the variance
 * and its display text. CloseAndLogoutAsync checks pending orders, the server summary, the counted
 * cash and a variance reason in that order, then starts a local audit, closes the shift on the
 * server, optionally prints a receipt and logs out.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Hardware.Printing;

namespace DraviDex.Desktop;

public sealed class ShiftSummaryViewModel : ObservableObject
{
    private readonly LocalSalesRepository _repository;
    private readonly string _merchantId;
    /// <summary>
    /// Optional delegates. Without _loadServer the local cash total stays the expected cash, and
    /// without _closeServer or _logout the shift cannot be closed.
    /// </summary>
    private readonly Func<Task<ServerShiftSummary>>? _loadServer;
    private readonly Func<string, Task<ServerShiftCloseResult>>? _closeServer;
    private readonly Action? _logout;
    private readonly IShiftAuditStore? _auditStore;
    private readonly Func<ShiftReceiptPrintData, RawPrinterResult>? _printShiftReceipt;
    private readonly string _employeeName;
    private bool _isBusy;
    private ServerShiftSummary? _serverSummary;
    /// <summary>
    /// Null means no valid count has been entered yet. Empty, unparsable or negative text all leave
    /// it null, which blocks closing and shows the not-counted text.
    /// </summary>
    private decimal? _countedCash;
    private string _statusText = string.Empty;
    private string _countedCashText = string.Empty;
    private string _varianceReason = string.Empty;

    public ShiftSummaryViewModel(
        LocalSalesRepository repository,
        string merchantId,
        DateTime startedAt,
        Func<Task<ServerShiftSummary>>? loadServer = null,
        Func<string, Task<ServerShiftCloseResult>>? closeServer = null,
        Action? logout = null,
        string? employeeName = "",
        IShiftAuditStore? auditStore = null,
        Func<ShiftReceiptPrintData, RawPrinterResult>? printShiftReceipt = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _merchantId = merchantId ?? string.Empty;
        StartedAt = startedAt;
        _loadServer = loadServer;
        _closeServer = closeServer;
        _logout = logout;
        _employeeName = employeeName ?? string.Empty;
        _auditStore = auditStore;
        _printShiftReceipt = printShiftReceipt;
        Records = new ObservableCollection<LocalSaleRecord>();
        PrintShiftReceiptAfterClose = true;
        // Loads local records immediately; the server summary stays null until LoadServerAsync
        // runs.
        Refresh();
    }
    public DateTime StartedAt { get; }
    public ObservableCollection<LocalSaleRecord> Records { get; }
    /// <summary>
    /// These totals read Records on every access and are not tied to collection change events, so
    /// Refresh raises their notifications by hand after reloading. Voided records are excluded from
    /// each total.
    /// </summary>
    public int SalesCount => Records.Count(item => item.Status != "voided");
    /// <summary>
    /// Only non-voided records whose payment method starts with the cash label count toward local
    /// cash.
    /// </summary>
    public decimal CashTotal => Records
        .Where(item => item.Status != "voided" && item.PaymentMethod.StartsWith("现金"))
        .Sum(item => item.Total);
    public decimal DiscountTotal => Records.Where(item => item.Status != "voided").Sum(item => item.Discount);
    /// <summary>
    /// Both pending and conflict records are counted here; any non-zero value blocks
    /// CloseAndLogoutAsync.
    /// </summary>
    public int PendingCount => Records.Count(item => item.Status == "pending" || item.Status == "conflict");

    public ServerShiftSummary? ServerSummary
    {
        get => _serverSummary;
        private set
        {
            _serverSummary = value;
            OnPropertyChanged(nameof(ServerSummary));
            OnPropertyChanged(nameof(ServerTotalText));
            OnPropertyChanged(nameof(ServerCashText));
            OnPropertyChanged(nameof(ServerWeChatText));
            OnPropertyChanged(nameof(ServerCreditText));
            OnPropertyChanged(nameof(ServerSinceText));
            // ExpectedCash, and with it the variance, depends on the server summary, so those
            // notifications are raised as well.
            NotifyCashCountChanged();
        }
    }

    public string CountedCashText
    {
        get => _countedCashText;
        set
        {
            var text = value ?? string.Empty;
            // Unchanged text returns early, so no notifications fire when a binding writes back
            // the same value.
            if (string.Equals(_countedCashText, text, StringComparison.Ordinal)) return;
            _countedCashText = text;
            // Example: "12.345" parses to 12.345 and rounds to 12.35. "-5" parses but fails the
            // non-negative check, so the count becomes null.
            _countedCash = TryParseCash(text, out var parsed) && parsed >= 0m
                ? decimal.Round(parsed, 2, MidpointRounding.AwayFromZero)
                : null;
            OnPropertyChanged(nameof(CountedCashText));
            NotifyCashCountChanged();
        }
    }

    /// <summary>
    /// The server cash total is used once a summary is loaded; before that, or when there is no
    /// loader, the local CashTotal is used.
    /// </summary>
    public decimal ExpectedCash => ServerSummary?.CashTotal ?? CashTotal;
    /// <summary>
    /// A positive value means more cash was counted than expected: a count of 100.00 against an
    /// expected 95.50 gives 4.50. The variance is reported as zero while nothing has been counted.
    /// </summary>
    public decimal CashVariance => _countedCash is { } counted ? counted - ExpectedCash : 0m;
    public string VarianceReason
    {
        get => _varianceReason;
        set => SetProperty(ref _varianceReason, value ?? string.Empty);
    }

    /// <summary>
    /// Once cash is counted there are three outcomes: over, short, or matching. A shortfall is
    /// negated before formatting so the amount prints as a positive number.
    /// </summary>
    public string CashVarianceText => _countedCash is null
        ? "待盘点"
        : CashVariance switch
        {
            > 0m => "长款 ￥" + CashVariance.ToString("0.00"),
            < 0m => "短款 ￥" + (-CashVariance).ToString("0.00"),
            _ => "账实相符"
        };

    public string ServerTotalText => ServerSummary is null ? "-" : "￥" + ServerSummary.TotalAmount.ToString("0.00");
    public string ServerCashText => ServerSummary is null ? "-" : "￥" + ServerSummary.CashTotal.ToString("0.00");
    public string ServerWeChatText => ServerSummary is null ? "-" : "￥" + ServerSummary.WeChatTotal.ToString("0.00");
    public string ServerCreditText => ServerSummary is null ? "-" : "￥" + ServerSummary.CreditTotal.ToString("0.00");
    public string ServerSinceText => ServerSummary is null ? "-" : ServerSummary.Since.ToString("yyyy-MM-dd HH:mm");
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool PrintShiftReceiptAfterClose { get; set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public void Refresh()
    {
        Records.Clear();
        // The list is cleared first, so repeated calls replace it rather than append to it.
        foreach (var sale in _repository.ListSince(_merchantId, StartedAt, 2000))
        {
            Records.Add(sale);
        }

        OnPropertyChanged(nameof(SalesCount));
        OnPropertyChanged(nameof(CashTotal));
        OnPropertyChanged(nameof(DiscountTotal));
        OnPropertyChanged(nameof(PendingCount));
        NotifyCashCountChanged();
    }

    public async Task LoadServerAsync()
    {
        // The call is silently ignored when there is no loader or another operation is running, so
        // loads cannot overlap.
        if (_loadServer is null || IsBusy) return;
        IsBusy = true;
        StatusText = "正在读取服务端交班汇总...";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound properties are
            // set on the UI thread. A failure keeps the previous summary and only reports the
            // message.
            ServerSummary = await _loadServer().ConfigureAwait(true);
            StatusText = "服务端交班汇总已加载。";
        }
        catch (Exception ex)
        {
            StatusText = "服务端交班汇总失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> CloseAndLogoutAsync()
    {
        // A busy state also ends here, with the unavailable message.
        if (_closeServer is null || _logout is null || IsBusy)
        {
            StatusText = "正式交班服务不可用。";
            return false;
        }

        // Reloads before checking so that the pending count reflects the latest local state rather
        // than what was last shown.
        Refresh();
        if (PendingCount > 0)
        {
            StatusText = "存在 " + PendingCount + " 笔待同步或冲突订单，暂不能交班。";
            return false;
        }

        // When a loader exists, closing requires a server summary; without a loader this check is
        // skipped and local totals are used. LoadServerAsync sets and clears IsBusy itself, which
        // is why IsBusy is only set after this point.
        if (_loadServer is not null && ServerSummary is null)
        {
            await LoadServerAsync();
            if (ServerSummary is null)
            {
                StatusText = "服务端交班汇总不可用，暂不能交班。";
                return false;
            }
        }

        if (_countedCash is null)
        {
            StatusText = "请输入实盘现金后再交班。";
            return false;
        }
        // Any variance needs a non-blank reason, which is stored trimmed.
        if (CashVariance != 0m && string.IsNullOrWhiteSpace(VarianceReason))
        {
            StatusText = "现金账实不符，请填写长短款原因后再交班。";
            return false;
        }

        IsBusy = true;
        StatusText = "正在提交服务端交班日结...";
        // The "N" format gives 32 hex digits with no hyphens. This id ties the Begin, MarkClosed
        // and MarkFailed calls to one audit record.
        var auditId = Guid.NewGuid().ToString("N");
        try
        {
            // The audit is recorded as pending before the server call, so an interrupted close
            // still leaves a local record. Begin sits inside the try: if it throws, the catch
            // marks the audit failed and the server is never called.
            _auditStore?.Begin(new ShiftAuditRecord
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
            var result = await _closeServer(_employeeName).ConfigureAwait(true);
            if (!result.Success)
            {
                MarkAuditFailed(auditId, result.Message);
                StatusText = result.Message;
                return false;
            }
            // Once the server has closed the shift, audit and print failures become warnings
            // rather than failures, and the method still logs out and returns true.
            string? warning = null;
            if (_auditStore is not null)
            {
                try
                {
                    _auditStore.MarkClosed(_merchantId, auditId, result.ShiftId, DateTime.UtcNow, result.OrderCount, result.TotalAmount);
                }
                catch (Exception ex)
                {
                    warning = "服务端交班已成功，但本机审计补全失败：" + ex.Message;
                }
            }
            string? printWarning = null;
            if (PrintShiftReceiptAfterClose && _printShiftReceipt is not null)
            {
                try
                {
                    var printResult = _printShiftReceipt(CreateShiftReceiptData(result));
                    if (printResult is null || !printResult.Success)
                    {
                        printWarning = "班结小票打印失败：" + (printResult is null ? "打印服务无响应" : printResult.Error);
                    }
                }
                catch (Exception ex)
                {
                    printWarning = "班结小票打印失败：" + ex.Message;
                }
            }
            // The audit warning takes precedence, then the print warning, then the server message
            // with the shift id. The last is one concatenated string because + binds tighter than
            // ??. Only one message is shown even when both warnings exist.
            StatusText = warning ?? printWarning ?? result.Message + " 交班号：" + result.ShiftId;
            // Logout runs only on the success path, after the status text has been set.
            _logout();
            return true;
        }
        catch (Exception ex)
        {
            // Handles exceptions thrown by Begin or by the server call.
            MarkAuditFailed(auditId, ex.Message);
            StatusText = "交班失败：" + ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Errors from the audit store are swallowed, so the caller still sets its status message about
    /// the original failure.
    /// </summary>
    private void MarkAuditFailed(string auditId, string error)
    {
        if (_auditStore is null) return;
        try
        {
            _auditStore.MarkFailed(_merchantId, auditId, error, DateTime.UtcNow);
        }
        catch
        {
        }
    }

    /// <summary>
    /// This is only called after CloseAndLogoutAsync has confirmed a counted amount, which the
    /// null-forgiving access relies on. ClosedAt uses local time, while audit timestamps use UTC.
    /// </summary>
    private ShiftReceiptPrintData CreateShiftReceiptData(ServerShiftCloseResult result)
    {
        // WeChat and credit totals come only from the server summary and print as zero without it;
        // cash falls back to the local total, as ExpectedCash does.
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
            CashTotal = summary?.CashTotal ?? CashTotal,
            WeChatTotal = summary?.WeChatTotal ?? 0m,
            CreditTotal = summary?.CreditTotal ?? 0m,
            DiscountTotal = DiscountTotal,
            ExpectedCash = ExpectedCash,
            CountedCash = _countedCash!.Value,
            CashVarianceText = CashVarianceText,
            VarianceReason = VarianceReason.Trim()
        };
    }

    /// <summary>
    /// Groups the three properties that depend on both the counted amount and the expected cash; it
    /// is called whenever either input changes.
    /// </summary>
    private void NotifyCashCountChanged()
    {
        OnPropertyChanged(nameof(ExpectedCash));
        OnPropertyChanged(nameof(CashVariance));
        OnPropertyChanged(nameof(CashVarianceText));
    }

    /// <summary>
    /// Trims the text, tries the current culture first and falls back to the invariant culture.
    /// Null is treated as empty and fails both attempts.
    /// </summary>
    private static bool TryParseCash(string? text, out decimal value)
    {
        var trimmed = (text ?? string.Empty).Trim();
        return decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
