/*
 * Window shell for the shift summary view model: it sets the view model as the data context, loads
 * the server summary once the window has loaded, and routes the refresh, close-shift and history
 * buttons. The close button asks for confirmation, showing the expected cash, counted text and
 * variance, before calling CloseAndLogoutAsync. The audit store and merchant id are kept only for
 * opening the history dialog.
 */
using System.Windows;
using DraviDex.Data;

namespace DraviDex.Desktop;

public partial class ShiftSummaryWindow : Window
{
    private readonly IShiftAuditStore? _auditStore;
    private readonly string _merchantId;

    public ShiftSummaryWindow(ShiftSummaryViewModel viewModel, IShiftAuditStore? auditStore = null, string merchantId = "")
    {
        InitializeComponent();
        DataContext = viewModel;
        _auditStore = auditStore;
        _merchantId = merchantId ?? string.Empty;
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (DataContext is ShiftSummaryViewModel viewModel)
        {
            viewModel.Refresh();
            // The load is started without being awaited; LoadServerAsync catches its own errors
            // and reports them through the status text.
            _ = viewModel.LoadServerAsync();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ShiftSummaryViewModel viewModel)
        {
            await viewModel.LoadServerAsync();
        }
    }

    private async void OnCloseShift(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ShiftSummaryViewModel viewModel)
        {
            return;
        }

        var message = "确认提交服务端交班日结并退出登录？\n" +
            "期望现金：￥" + viewModel.ExpectedCash.ToString("0.00") + "\n" +
            "实盘现金：" + (viewModel.CountedCashText ?? string.Empty) + "\n" +
            "盘点结果：" + viewModel.CashVarianceText + "\n" +
            "待同步或冲突订单未清零时将拒绝交班。";
        var result = LocalizedMessageBox.Show(
            this,
            message,
            "正式交班",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            // The returned flag is not used here; the outcome is shown through the view model's
            // status text.
            await viewModel.CloseAndLogoutAsync();
        }
    }

    private void OnHistory(object sender, RoutedEventArgs e)
    {
        // History needs both an audit store and a non-blank merchant id; otherwise a warning is
        // shown instead.
        if (_auditStore is null || string.IsNullOrWhiteSpace(_merchantId))
        {
            LocalizedMessageBox.Show(
                this,
                "交班历史服务不可用。",
                "交班历史",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        var window = new ShiftHistoryWindow(new ShiftHistoryViewModel(_auditStore, _merchantId))
        {
            Owner = this
        };
        window.ShowDialog();
    }
}
