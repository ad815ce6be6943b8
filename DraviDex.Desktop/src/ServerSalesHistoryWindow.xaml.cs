/*
 * Lets staff start a return and refund on the order selected in the view model, then turns the
 * dialog's result into return receipt data. That receipt is saved to the local repository when one
 * is given, printed when printer preferences ask for it, passed to the caller's callback and
 * reported in one message. The receipt from the last completed return is kept on the window, so
 * the reprint button can send it again. The history button opens a dialog over the same
 * repository, filtered by the view model's merchant ID. Save and print failures are appended to
 * the completion message instead of aborting the flow.
 */
using System;
using System.Windows;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json;

namespace DraviDex.Desktop;

/// <summary>
/// 服务端流水窗口：选择订单后发起退货退款。
/// </summary>
public partial class ServerSalesHistoryWindow : Window
{
    /// <summary>
    /// When null, returns are never printed automatically and reprinting shows a warning instead.
    /// </summary>
    private readonly PrinterPreferencesStore _printerStore;
    private readonly EscPosReturnReceiptPrintService _returnPrintService;
    private readonly string _shopName;
    private readonly string _companyPhone;
    private readonly string _companyAddress;
    /// <summary>
    /// Invoked once per completed return, after the save and print attempts and before the message
    /// box appears.
    /// </summary>
    private readonly Action<SalesReturnResult> _returnCompleted;
    /// <summary>
    /// When null, return receipts are neither saved nor viewable in history.
    /// </summary>
    private readonly ReturnReceiptRepository _receiptRepository;
    /// <summary>
    /// Null until a return completes in this window instance, and replaced by each later one;
    /// reprint refuses while it is null.
    /// </summary>
    private ReturnReceiptPrintData _lastReturnReceipt;

    public ServerSalesHistoryWindow(
        ServerSalesHistoryViewModel viewModel,
        string shopName = null,
        PrinterPreferencesStore printerStore = null,
        EscPosReturnReceiptPrintService returnPrintService = null,
        Action<SalesReturnResult> returnCompleted = null,
        ReturnReceiptRepository returnReceiptRepository = null,
        bool canProcessReturns = true,
        string companyPhone = "",
        string companyAddress = "")
    {
        InitializeComponent();
        DataContext = viewModel;
        _shopName = shopName ?? string.Empty;
        _companyPhone = companyPhone ?? string.Empty;
        _companyAddress = companyAddress ?? string.Empty;
        _printerStore = printerStore;
        // A default service is created when none is passed, so later calls never need a null check
        // on it.
        _returnPrintService = returnPrintService ?? new EscPosReturnReceiptPrintService();
        _returnCompleted = returnCompleted;
        _receiptRepository = returnReceiptRepository;
        // Only the return button is gated here; the reprint and history handlers run their own
        // checks.
        ReturnButton.IsEnabled = canProcessReturns;
    }

    private async void OnReturn(object sender, RoutedEventArgs e)
    {
        // Repeats the enabled check so the handler does nothing when returns are not allowed, even
        // if the event still arrives.
        if (!ReturnButton.IsEnabled)
        {
            return;
        }
        var vm = DataContext as ServerSalesHistoryViewModel;
        if (vm?.SelectedOrder == null)
        {
            LocalizedMessageBox.Show(this, "请先选择订单。", "退货退款", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (vm.ReturnOrder == null)
        {
            LocalizedMessageBox.Show(this, "退货退款服务不可用。", "退货退款", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Detail is loaded fresh each time. The same raw object feeds the dialog and the
            // receipt mapper, so the receipt matches what the dialog showed. Exceptions from
            // loading or from the dialog go to the outer catch.
            var raw = await vm.LoadRawDetailAsync();
            var dialog = new ServerReturnWindow(vm.SelectedOrder.Id, raw, vm.ReturnOrder) { Owner = this };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog, or one without
            // a Result, leaves the previous receipt and button state unchanged.
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                var message = dialog.Result.Message;
                // The receipt is assigned before saving and printing, so reprint stays possible
                // even when either of those fails.
                _lastReturnReceipt = ServerReturnReceiptMapper.Map(raw, dialog.Result, dialog.ReturnedQuantities, _shopName, dialog.ReturnReason, dialog.SignaturePath, _companyPhone, _companyAddress);
                ReturnReprintButton.IsEnabled = true;
                if (_receiptRepository != null)
                {
                    try
                    {
                        // The record is keyed by the receipt's return number and stamped in UTC.
                        // The whole receipt is stored as JSON next to the summary amounts.
                        _receiptRepository.Save(new ReturnReceiptRecord
                        {
                            MerchantId = vm.MerchantId,
                            ReturnId = _lastReturnReceipt.ReturnNumber,
                            OrderId = vm.SelectedOrder.Id,
                            CreatedAt = DateTime.UtcNow,
                            Reason = dialog.ReturnReason,
                            RefundStatus = _lastReturnReceipt.RefundStatus,
                            RefundTotal = dialog.Result.RefundTotal,
                            RefundCash = dialog.Result.RefundCash,
                            RefundOnline = dialog.Result.RefundOnline,
                            RefundBalance = dialog.Result.RefundBalance,
                            SignaturePath = dialog.SignaturePath,
                            ReceiptJson = JsonConvert.SerializeObject(_lastReturnReceipt)
                        });
                    }
                    catch (Exception saveEx)
                    {
                        // The save failure is caught here so printing, the callback and the final
                        // message still run.
                        message += Environment.NewLine + "退货已完成，但本地退货凭证历史保存失败：" + saveEx.Message;
                    }
                }
                if (_printerStore != null)
                {
                    // Preferences are reloaded on every return, so changes take effect without
                    // reopening this window.
                    var preferences = _printerStore.Load();
                    if (preferences.PrintReturnReceipt)
                    {
                        var print = _returnPrintService.Print(preferences, _lastReturnReceipt);
                        if (!print.Success)
                        {
                            message += Environment.NewLine + "退货已完成，但凭证打印失败：" + print.Error;
                        }
                    }
                }
                _returnCompleted?.Invoke(dialog.Result);
                LocalizedMessageBox.Show(this, message, "退货退款", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(this, "退货退款失败：" + ex.Message, "退货退款", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnReprintReturn(object sender, RoutedEventArgs e)
    {
        if (_lastReturnReceipt == null)
        {
            LocalizedMessageBox.Show(this, "当前窗口还没有成功完成退货。", "补打退货票", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_printerStore == null)
        {
            LocalizedMessageBox.Show(this, "打印机配置不可用。", "补打退货票", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reprint does not check PrintReturnReceipt; it prints whenever the user asks, using
        // freshly loaded preferences.
        var result = _returnPrintService.Print(_printerStore.Load(), _lastReturnReceipt);
        LocalizedMessageBox.Show(this, result.Success ? "退货凭证已发送到打印机。" : "补打退货票失败：" + result.Error, "补打退货票", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    private void OnReturnHistory(object sender, RoutedEventArgs e)
    {
        var viewModel = DataContext as ServerSalesHistoryViewModel;
        if (viewModel == null || _receiptRepository == null)
        {
            LocalizedMessageBox.Show(this, "退货凭证历史不可用。", "退货凭证历史", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The history view model gets the same repository and printer store, scoped to the current
        // merchant ID.
        var window = new ReturnReceiptHistoryWindow(new ReturnReceiptHistoryViewModel(_receiptRepository, viewModel.MerchantId, _printerStore, null))
        {
            Owner = this
        };
        window.ShowDialog();
    }
}
