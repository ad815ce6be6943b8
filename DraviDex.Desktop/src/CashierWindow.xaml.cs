/*
 * Runs the cashier screen, which is a scan box that keeps keyboard focus plus handlers that open
 * modal dialogs for payments, settings, sales history, shift and outbox work, and a non-modal
 * customer display. The constructor only stores the services it receives. When a handler needs one
 * that is null or a blank merchant id, it shows a warning and returns without opening anything.
 * After a dialog closes, handlers put focus back on ScanBox so the next barcode lands there. Scale
 * operations build a fresh transport and client on each call from the stored scale preferences and
 * dispose them afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scales;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop;

/// <summary>
/// 收银主屏幕。扫码枪把整串条码当键盘输入一次性落进扫码框，
/// 末尾按 Enter —— 我们据此解码、转发后端、加购物车，焦点始终留在扫码框，
/// 售完一单直接准备好下一单。
/// </summary>
public partial class CashierWindow : Window
{
    /// <summary>
    /// Cart and checkout state; the same instance is handed to the weighing, payment, repayment and
    /// customer display windows, so they all act on this cart and its totals.
    /// </summary>
    private readonly CashierViewModel _viewModel;
    private readonly PrinterPreferencesStore? _printerStore;
    private readonly LocalSalesRepository? _salesRepository;
    private readonly string _merchantId;
    private readonly Func<string, Task<System.Collections.Generic.IReadOnlyList<WholesaleCustomer>>>? _customerSearch;
    private readonly Func<string, string, Task<SalesReturnResult>>? _returnOrder;
    private readonly ScalePreferencesStore? _scaleStore;
    private readonly ServerSalesHistoryService? _serverSalesHistory;
    private readonly Func<string, System.Collections.Generic.IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>>? _returnServerOrder;
    private readonly Func<Task<ServerShiftSummary>>? _loadShift;
    private readonly Func<string, Task<ServerShiftCloseResult>>? _closeShift;
    private readonly Action? _logout;
    private readonly string _employeeName;
    private readonly CreditRepaymentService? _creditRepayment;
    private readonly ISalesOutboxStore? _outboxStore;
    private readonly Func<Task<int>>? _drainOutbox;
    private readonly bool _canResolveOutboxConflicts;
    private readonly IShiftAuditStore? _shiftAuditStore;
    private readonly ReturnReceiptRepository? _returnReceiptRepository;
    private readonly CustomerDisplayPreferencesStore? _customerDisplayPreferences;
    /// <summary>
    /// At most one customer display exists at a time; the field is null whenever no display window
    /// is open.
    /// </summary>
    private CustomerDisplayWindow? _customerDisplay;

    /// <summary>
    /// Only viewModel is required; every other dependency defaults to null or empty and is checked
    /// by the handler that uses it.
    /// </summary>
    public CashierWindow(CashierViewModel viewModel, PrinterPreferencesStore? printerStore = null, LocalSalesRepository? salesRepository = null, string merchantId = "", Func<string, Task<System.Collections.Generic.IReadOnlyList<WholesaleCustomer>>>? customerSearch = null, Func<string, string, Task<SalesReturnResult>>? returnOrder = null, ScalePreferencesStore? scaleStore = null, ServerSalesHistoryService? serverSalesHistory = null, Func<string, System.Collections.Generic.IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>>? returnServerOrder = null, Func<Task<ServerShiftSummary>>? loadShift = null, Func<string, Task<ServerShiftCloseResult>>? closeShift = null, Action? logout = null, string employeeName = "", CreditRepaymentService? creditRepayment = null, ISalesOutboxStore? outboxStore = null, Func<Task<int>>? drainOutbox = null, bool canResolveOutboxConflicts = false, IShiftAuditStore? shiftAuditStore = null, ReturnReceiptRepository? returnReceiptRepository = null, CustomerDisplayPreferencesStore? customerDisplayPreferences = null)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _printerStore = printerStore;
        _salesRepository = salesRepository;
        // Normalising null to empty keeps the IsNullOrWhiteSpace checks in the handlers from
        // having to deal with null.
        _merchantId = merchantId ?? string.Empty;
        _customerSearch = customerSearch;
        _returnOrder = returnOrder;
        _scaleStore = scaleStore;
        _serverSalesHistory = serverSalesHistory;
        _returnServerOrder = returnServerOrder;
        _loadShift = loadShift;
        _closeShift = closeShift;
        _logout = logout;
        _employeeName = employeeName ?? string.Empty;
        _creditRepayment = creditRepayment;
        _outboxStore = outboxStore;
        _drainOutbox = drainOutbox;
        _canResolveOutboxConflicts = canResolveOutboxConflicts;
        _shiftAuditStore = shiftAuditStore;
        _returnReceiptRepository = returnReceiptRepository;
        _customerDisplayPreferences = customerDisplayPreferences;
        // Set last so XAML bindings resolve against the cart view model once all fields are in
        // place.
        DataContext = viewModel;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus goes to the scan box first so a scanner's keystrokes land there from the start.
        ScanBox.Focus();
        // 登录页已经等本地缓存就绪才放行，这里的全量对账不再是首启前置动作，
        // 且内部自己吞掉所有异常，离线降级成已同步本地加载。
        _ = _viewModel.SyncProductsAsync();

        // The display opens automatically only when the preference asks for it and more than one
        // screen is attached; passing userInitiated false also suppresses the single-monitor
        // notice.
        if (_customerDisplayPreferences is not null
            && _customerDisplayPreferences.Load().AutoOpen
            && System.Windows.Forms.Screen.AllScreens.Length > 1)
        {
            OpenCustomerDisplay(userInitiated: false);
        }
    }

    /// <summary>Enter 提交扫码内容；其它字符正常进文本框，绝不拦截键盘输入。</summary>
    private async void OnScanKeyDown(object sender, KeyEventArgs e)
    {
        // Keys other than submit return without setting Handled, so ordinary characters still
        // reach the text box.
        if (!KeyboardScanInput.IsSubmitKey(e.Key))
        {
            return;
        }

        // The Enter is marked consumed before the await, so event routing stops here while the
        // scan is processed.
        e.Handled = true;
        await _viewModel.SubmitScanAsync();
        // Focus is restored once the submit finishes so the next scan goes into the box.
        ScanBox.Focus();
    }

    private void OnProductDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens unless the selected row is a CachedGoods, for example a double-click
        // with no selection.
        if (ProductGrid.SelectedItem is CachedGoods goods)
        {
            // Weighed goods open a modal weighing window with the effective unit price and the
            // scale callbacks; the item is added through the AddWeighedGoods delegate, so this
            // handler does not add it itself.
            if (goods.IsWeighing)
            {
                var weighingWindow = new WeighingWindow(
                    goods,
                    _viewModel.EffectiveUnitPrice(goods),
                    ReadScaleWeightAsync,
                    _viewModel.AddWeighedGoods,
                    TareScaleAsync,
                    ZeroScaleAsync)
                {
                    Owner = this,
                };
                weighingWindow.ShowDialog();
                ScanBox.Focus();
                return;
            }

            _viewModel.AddCachedGoods(goods);
            ScanBox.Focus();
        }
    }

    /// <summary>
    /// Each read connects on a freshly created client and returns the stable reading in kilograms.
    /// </summary>
    private async Task<decimal> ReadScaleWeightAsync() => await WithScaleClientAsync(async client =>
    {
        await client.ConnectAsync();
        var reading = await client.ReadStableAsync();
        return reading.WeightKg;
    });

    /// <summary>
    /// Returns true only to fit the generic helper's Task&lt;T&gt; shape; the value is discarded.
    /// </summary>
    private async Task TareScaleAsync() => await WithScaleClientAsync(async client =>
    {
        await client.ConnectAsync();
        await client.TareAsync();
        return true;
    });

    private async Task ZeroScaleAsync() => await WithScaleClientAsync(async client =>
    {
        await client.ConnectAsync();
        await client.ZeroAsync();
        return true;
    });

    /// <summary>
    /// Throws InvalidOperationException when no scale store exists. Otherwise it copies the
    /// preferences field by field into connection options and runs the action on a new client.
    /// </summary>
    private async Task<T> WithScaleClientAsync<T>(Func<ScaleClient, Task<T>> action)
    {
        if (_scaleStore is null)
        {
            throw new InvalidOperationException("电子秤配置服务不可用。");
        }

        var preferences = _scaleStore.Load();
        var options = new ScaleConnectionOptions
        {
            Transport = preferences.Transport,
            PortName = preferences.PortName,
            BaudRate = preferences.BaudRate,
            DataBits = preferences.DataBits,
            Parity = preferences.Parity,
            StopBits = preferences.StopBits,
            Host = preferences.Host,
            TcpPort = preferences.TcpPort,
            Protocol = preferences.Protocol,
            ReadTimeoutMilliseconds = preferences.ReadTimeoutMilliseconds,
        };
        // Both using declarations dispose when the action's task ends, including on exceptions;
        // the client is disposed before the transport it wraps.
        using var transport = ScaleTransportFactory.Create(options);
        using var client = new ScaleClient(transport, options.Protocol);
        return await action(client);
    }

    private void OnDecreaseQuantity(object sender, RoutedEventArgs e)
        => ChangeQuantity(sender, -1);

    private void OnIncreaseQuantity(object sender, RoutedEventArgs e)
        => ChangeQuantity(sender, 1);

    private void ChangeQuantity(object sender, decimal delta)
    {
        // Ignores senders that are not buttons bound to a cart line.
        if (sender is not Button button || button.DataContext is not CashierLineViewModel line)
        {
            return;
        }

        var next = line.Quantity + delta;
        // Clamps the result at zero: quantity 1 minus 1 gives 0, and a weighed 0.5 minus 1 gives
        // -0.5, which becomes 0.
        _viewModel.ChangeQuantity(line, next < 0 ? 0 : next);
    }

    private async void OnCashCheckout(object sender, RoutedEventArgs e)
    {
        // Shows NetTotal with two decimals, so 12.5 is shown as 12.50. Answering No returns
        // without checkout and without refocusing.
        var confirmed = LocalizedMessageBox.Show(this, "确认收取现金 ¥" + _viewModel.NetTotal.ToString("0.00") + "？", "确认现金收款", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!confirmed)
        {
            return;
        }

        await _viewModel.CheckoutCashAsync();
        ScanBox.Focus();
    }

    /// <summary>打印机设置。</summary>
    private void OnPrinterSettings(object sender, RoutedEventArgs e)
    {
        if (_printerStore is null)
        {
            LocalizedMessageBox.Show(this, "打印机配置服务不可用。", "打印机设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new PrinterSettingsWindow(new PrinterSettingsViewModel(_printerStore))
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    /// <summary>电子秤设置：配置秤协议、端口和 TCP 参数。</summary>
    private void OnScaleSettings(object sender, RoutedEventArgs e)
    {
        if (_scaleStore is null)
        {
            LocalizedMessageBox.Show(this, "电子秤配置服务不可用。", "电子秤设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new ScaleSettingsWindow(new ScaleSettingsViewModel(_scaleStore))
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    private void OnCustomerDisplay(object sender, RoutedEventArgs e)
        => OpenCustomerDisplay(userInitiated: true);

    private void OpenCustomerDisplay(bool userInitiated)
    {
        // A display that is already open is brought forward instead of creating a second one.
        if (_customerDisplay is not null)
        {
            _customerDisplay.Activate();
            ScanBox.Focus();
            return;
        }

        // The single-monitor notice appears only for a user click. The display still opens
        // afterwards.
        if (userInitiated && System.Windows.Forms.Screen.AllScreens.Length < 2)
        {
            LocalizedMessageBox.Show(this, "当前只检测到一个显示器。顾客屏将在主屏居中显示；连接第二显示器后可在“顾客屏设置”指定它。", "顾客屏", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        _customerDisplay = new CustomerDisplayWindow(_viewModel, _customerDisplayPreferences);
        // Clearing the field on close means a later click creates a new window instead of
        // activating a closed one.
        _customerDisplay.Closed += (_, _) => _customerDisplay = null;
        // Show rather than ShowDialog, so the cashier keeps working while the display stays open.
        _customerDisplay.Show();
        ScanBox.Focus();
    }

    private void OnCustomerDisplaySettings(object sender, RoutedEventArgs e)
    {
        if (_customerDisplayPreferences is null)
        {
            LocalizedMessageBox.Show(this, "顾客屏设置服务不可用。", "顾客屏设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new CustomerDisplaySettingsWindow(_customerDisplayPreferences)
        {
            Owner = this,
        };
        // When the settings dialog returns true, the display is opened if AutoOpen is on and
        // several screens exist. If it is already open, it is only activated.
        if (window.ShowDialog() == true && _customerDisplayPreferences.Load().AutoOpen && System.Windows.Forms.Screen.AllScreens.Length > 1)
        {
            OpenCustomerDisplay(userInitiated: false);
        }
        ScanBox.Focus();
    }

    /// <summary>打开销售记录：筛选、详情（明细/付款分摊）、退货入口。</summary>
    private void OnSalesHistory(object sender, RoutedEventArgs e)
    {
        // Local history needs both the repository and a non-blank merchant id.
        if (_salesRepository is null || string.IsNullOrWhiteSpace(_merchantId))
        {
            LocalizedMessageBox.Show(this, "本机销售记录服务不可用。", "销售记录", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var viewModel = new SalesHistoryViewModel(_salesRepository, _merchantId, _returnOrder);
        var window = new SalesHistoryWindow(viewModel, _viewModel.CanProcessReturns)
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    /// <summary>后端销售归档：离线只读快照；再次在线请求。</summary>
    private void OnServerSalesHistory(object sender, RoutedEventArgs e)
    {
        if (_serverSalesHistory is null)
        {
            LocalizedMessageBox.Show(this, "服务端销售历史不可用。", "服务端历史", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The list and detail lambdas wrap the server history service. The print callback returns
        // a failed RawPrinterResult instead of throwing when the printer store is missing or no
        // receipt printer name is configured.
        var viewModel = new ServerSalesHistoryViewModel(
            (start, end) => _serverSalesHistory.ListAsync(start, end),
            id => _serverSalesHistory.GetAsync(id),
            detail =>
            {
                var printer = _printerStore;
                if (printer is null)
                {
                    return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
                }

                var preferences = printer.Load();
                if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                {
                    return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
                }

                // Maps the server detail into a receipt carrying the shop name and prints it with
                // a new EscPosPrintService on each call.
                var receipt = ServerReceiptMapper.Map(detail, _viewModel.ShopName);
                return new EscPosPrintService().Print(preferences, receipt);
            },
            _returnServerOrder,
            _merchantId);
        var window = new ServerSalesHistoryWindow(
            viewModel,
            _viewModel.ShopName,
            _printerStore,
            null,
            result => _viewModel.PushCustomerTimeline(
                result.RefundStatus is "failed" or "closed" or "abnormal" ? "退货退款异常" : "退货已受理",
                result.Message,
                result.RefundTotal),
            returnReceiptRepository: _returnReceiptRepository,
            canReturn: _viewModel.CanProcessReturns)
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    /// <summary>交班汇总：只读预览 + 一键打印。</summary>
    private void OnShiftSummary(object sender, RoutedEventArgs e)
    {
        if (_salesRepository is null || string.IsNullOrWhiteSpace(_merchantId))
        {
            LocalizedMessageBox.Show(this, "交班汇总服务不可用。", "交班汇总", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Receives the shift start time, the load and close shift callbacks, logout, the audit
        // store and a print callback.
        var viewModel = new ShiftSummaryViewModel(_salesRepository, _merchantId, _viewModel.ShiftStartedAt, _loadShift, _closeShift, _logout, _employeeName, _shiftAuditStore, receipt =>
        {
            var printer = _printerStore;
            if (printer is null)
            {
                return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
            }

            // Stamps the shop name onto the receipt object passed in before printing it with the
            // loaded printer preferences.
            receipt.CompanyName = _viewModel.ShopName;
            return new EscPosShiftPrintService().Print(printer.Load(), receipt);
        });
        var window = new ShiftSummaryWindow(viewModel, _shiftAuditStore, _merchantId)
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    /// <summary>待同步订单：已入队的销售单的处境 + 一次可点的重试。</summary>
    private void OnSalesOutbox(object sender, RoutedEventArgs e)
    {
        if (_outboxStore is null || string.IsNullOrWhiteSpace(_merchantId))
        {
            LocalizedMessageBox.Show(this, "待同步订单服务不可用。", "待同步订单", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The drain delegate and the conflict-resolution flag are passed straight through.
        var viewModel = new SalesOutboxViewModel(_merchantId, _outboxStore, _drainOutbox, _canResolveOutboxConflicts);
        var window = new SalesOutboxWindow(viewModel)
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    /// <summary>选择批发客户（定价+档期开账）。</summary>
    private void OnSelectCustomer(object sender, RoutedEventArgs e)
    {
        if (_customerSearch is null)
        {
            LocalizedMessageBox.Show(this, "客户查询服务不可用。", "选择客户", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var viewModel = new CustomerPickerViewModel(_customerSearch);
        var window = new CustomerPickerWindow(viewModel)
        {
            Owner = this,
        };
        // The customer is applied only when the dialog returns true and a selection exists;
        // cancelling leaves the current customer unchanged.
        var picked = window.ShowDialog() == true;
        if (picked && window.SelectedCustomer is not null)
        {
            _viewModel.SetWholesaleCustomer(window.SelectedCustomer);
        }
        ScanBox.Focus();
    }

    /// <summary>收银支付：顾客扫一扫付款即成交；超时可取消并刷新。</summary>
    private void OnWeChatPayment(object sender, RoutedEventArgs e)
    {
        // A net total of zero or below blocks WeChat payment.
        if (_viewModel.NetTotal <= 0)
        {
            LocalizedMessageBox.Show(this, "购物车为空，无法发起微信收款。", "微信收款", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new WeChatPaymentWindow(_viewModel)
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    private void OnCombinedPayment(object sender, RoutedEventArgs e)
    {
        // Combined payment needs both available credit and a positive total.
        if (!_viewModel.CanOfferCredit || _viewModel.NetTotal <= 0)
        {
            LocalizedMessageBox.Show(this, "请先选择有可用额度的批发客户，并确保购物车不为空。", "组合收款", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new CombinedPaymentWindow(_viewModel)
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }

    private void OnCreditRepayment(object sender, RoutedEventArgs e)
    {
        // Repayment needs the service, CanRepayCredit and a non-blank selected customer id.
        if (_creditRepayment is null || !_viewModel.CanRepayCredit || string.IsNullOrWhiteSpace(_viewModel.SelectedCustomerId))
        {
            LocalizedMessageBox.Show(this, "请先选择有欠款额度的批发客户。", "赊账还款", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Adapts RepayAsync into the six-argument delegate the window calls.
        var window = new CreditRepaymentWindow(_viewModel, _employeeName, (customerId, amount, method, collectedBy, remark, orderId) => _creditRepayment.RepayAsync(customerId, amount, method, collectedBy, remark, orderId))
        {
            Owner = this,
        };
        window.ShowDialog();
        ScanBox.Focus();
    }
}
