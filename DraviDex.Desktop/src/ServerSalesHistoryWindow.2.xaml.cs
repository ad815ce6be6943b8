/*
 * Adds the return and refund flow to the sales history window. OnReturn loads the selected order's
 * raw detail, opens ServerReturnWindow with the view model's return delegate, and after a
 * successful dialog maps detail and result into a return receipt. It then optionally saves a local
 * record, optionally prints the receipt, invokes the returnCompleted callback and shows a summary.
 * Save and print failures only add lines to that message, because the return is already complete
 * on the server. The receipt stays in _lastReturnReceipt for OnReprintReturn, and OnReturnHistory
 * opens stored receipts for the same merchant.
 */
using System;
using System.Windows;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public partial class ServerSalesHistoryWindow
    {
        /// <summary>
        /// Optional; when null, receipts are not printed automatically and OnReprintReturn refuses
        /// to print.
        /// </summary>
        private readonly PrinterPreferencesStore _printerStore;
        private readonly EscPosReturnReceiptPrintService _returnPrintService;
        private readonly string _shopName;
        /// <summary>
        /// Invoked with the server result after saving and printing, before the summary message
        /// box.
        /// </summary>
        private readonly Action<DraviDex.Api.SalesReturnResult> _returnCompleted;
        private readonly ReturnReceiptRepository _receiptRepository;
        /// <summary>
        /// Null until a return succeeds in this window instance; each later return replaces it.
        /// </summary>
        private ReturnReceiptPrintData _lastReturnReceipt;

        public ServerSalesHistoryWindow(
            ServerSalesHistoryViewModel viewModel,
            string shopName = null,
            PrinterPreferencesStore printerStore = null,
            EscPosReturnReceiptPrintService returnPrintService = null,
            Action<DraviDex.Api.SalesReturnResult> returnCompleted = null,
            ReturnReceiptRepository returnReceiptRepository = null,
            bool canProcessReturns = true)
        {
            InitializeComponent();
            DataContext = viewModel;
            _shopName = shopName ?? string.Empty;
            _printerStore = printerStore;
            _returnPrintService = returnPrintService ?? new EscPosReturnReceiptPrintService();
            _returnCompleted = returnCompleted;
            _receiptRepository = returnReceiptRepository;
            // When returns are not allowed the button is disabled, and OnReturn checks IsEnabled
            // again before doing anything.
            ReturnButton.IsEnabled = canProcessReturns;
        }

        private async void OnReturn(object sender, RoutedEventArgs e)
        {
            if (!ReturnButton.IsEnabled)
            {
                return;
            }
            ServerSalesHistoryViewModel viewModel = DataContext as ServerSalesHistoryViewModel;
            if (viewModel == null || viewModel.SelectedOrder == null)
            {
                LocalizedMessageBox.Show(this, "请先选择订单。", "退货退款", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (viewModel.ReturnOrder == null)
            {
                LocalizedMessageBox.Show(this, "退货退款服务不可用。", "退货退款", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // Any exception from loading the detail, the dialog, mapping or printing ends in
                // the outer catch; the view model's IsBusy is not set during this call.
                var detail = await viewModel.LoadRawDetailAsync();
                var dialog = new ServerReturnWindow(viewModel.SelectedOrder.Id, detail, viewModel.ReturnOrder) { Owner = this };
                // A cancelled or failed dialog leaves DialogResult not true, so nothing further
                // happens.
                if (dialog.ShowDialog() == true && dialog.Result != null)
                {
                    // The result message may already include the dialog's note about a failed
                    // signature save.
                    string message = dialog.Result.Message;
                    _lastReturnReceipt = ServerReturnReceiptMapper.Map(
                        detail,
                        dialog.Result,
                        dialog.ReturnedQuantities,
                        _shopName,
                        dialog.ReturnReason,
                        dialog.SignaturePath);
                    // Reprinting becomes possible only once a receipt exists.
                    ReturnReprintButton.IsEnabled = true;
                    if (_receiptRepository != null)
                    {
                        try
                        {
                            // ReceiptJson keeps the whole serialized receipt alongside the listed
                            // fields, and CreatedAt is stored in UTC.
                            _receiptRepository.Save(new ReturnReceiptRecord
                            {
                                MerchantId = viewModel.MerchantId,
                                ReturnId = _lastReturnReceipt.ReturnNumber,
                                OrderId = viewModel.SelectedOrder.Id,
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
                        catch (Exception ex)
                        {
                            // A failed local save does not stop printing or the completion
                            // callback.
                            message += Environment.NewLine + "退货已完成，但本地退货凭证历史保存失败：" + ex.Message;
                        }
                    }
                    if (_printerStore != null)
                    {
                        // Preferences are loaded fresh for each return, so changed printer
                        // settings take effect without reopening the window.
                        PrinterPreferences printerSettings = _printerStore.Load();
                        if (printerSettings.PrintReturnReceipt)
                        {
                            RawPrinterResult printResult = _returnPrintService.Print(printerSettings, _lastReturnReceipt);
                            if (!printResult.Success)
                            {
                                message += Environment.NewLine + "退货已完成，但凭证打印失败：" + printResult.Error;
                            }
                        }
                    }
                    if (_returnCompleted != null)
                    {
                        _returnCompleted.Invoke(dialog.Result);
                    }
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
            // A reprint uses the current preferences and does not depend on the PrintReturnReceipt
            // setting.
            RawPrinterResult result = _returnPrintService.Print(_printerStore.Load(), _lastReturnReceipt);
            LocalizedMessageBox.Show(
                this,
                result.Success ? "退货凭证已发送到打印机。" : "补打退货票失败：" + result.Error,
                "补打退货票",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        private void OnReturnHistory(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ServerSalesHistoryViewModel;
            if (viewModel == null || _receiptRepository == null)
            {
                LocalizedMessageBox.Show(this, "退货凭证历史不可用。", "退货凭证历史", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The history view model gets the same repository, the view model's merchant id and
            // the printer store.
            var dialog = new ReturnReceiptHistoryWindow(new ReturnReceiptHistoryViewModel(
                _receiptRepository,
                viewModel.MerchantId,
                _printerStore,
                null))
            { Owner = this };
            // Shown modally, so this window is blocked until the history window closes.
            dialog.ShowDialog();
        }
    }
}
