/*
 * Shows one saved sale. The header binds to the record, while the customer and detail text are set
 * in code. Optional delegates fetch whatever the record lacks and reprint the receipt. When the
 * details are blank and a loader is supplied, they are fetched once after load, and the customer
 * text is handled the same way when the customer name is blank. Each load handler unsubscribes on
 * its first run, so later Loaded events do not repeat the remote call.
 */
using System;
using System.Windows;
using DraviDex.Data;
using DraviDex.Hardware.Printing;

namespace DraviDex.Desktop
{
    public partial class LocalSaleDetailWindow : Window
    {
        /// <summary>
        /// Each delegate is keyed by the record's ClientOrderId, or takes the record itself for
        /// printing. A null delegate means that feature is unavailable.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task<string>> _remoteLoader;
        private readonly Func<string, System.Threading.Tasks.Task<string>> _remoteCustomerLoader;
        private readonly Func<LocalSaleRecord, System.Threading.Tasks.Task<RawPrinterResult>> _print;
        private readonly LocalSaleRecord _record;

        public LocalSaleDetailWindow(
            LocalSaleRecord record,
            Func<string, System.Threading.Tasks.Task<string>> remoteLoader = null,
            Func<LocalSaleRecord, System.Threading.Tasks.Task<RawPrinterResult>> print = null,
            Func<string, System.Threading.Tasks.Task<string>> remoteCustomerLoader = null)
        {
            // The record is checked before InitializeComponent so that no UI is built for a
            // missing sale.
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            InitializeComponent();
            DataContext = record;
            _record = record;
            _remoteLoader = remoteLoader;
            _print = print;
            _remoteCustomerLoader = remoteCustomerLoader;
            // The print button is hidden when no print delegate exists, so OnPrint's own null
            // check is only a fallback.
            PrintButton.Visibility = _print == null ? Visibility.Collapsed : Visibility.Visible;
            CustomerInfoText.Text = UiLocalizationService.TranslateCurrent(record.CustomerDisplayText);
            // Only the placeholder is translated. Saved detail text is shown exactly as stored.
            DetailsBlock.Text = string.IsNullOrWhiteSpace(record.DetailsText)
                ? UiLocalizationService.TranslateCurrent("该历史记录仅保存汇总信息；从此版本起的新订单会保存商品明细。")
                : record.DetailsText;
            if (string.IsNullOrWhiteSpace(record.DetailsText) && _remoteLoader != null)
            {
                Loaded += OnWindowLoaded;
            }
            // This test uses CustomerName, not CustomerDisplayText, so the display text shown
            // above may be replaced after load.
            if (_remoteCustomerLoader != null && string.IsNullOrWhiteSpace(record.CustomerName))
            {
                Loaded += OnCustomerLoaded;
            }
        }

        private async void OnCustomerLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnCustomerLoaded;
            try
            {
                // Resuming on the UI thread lets the handler set the TextBlock directly. A blank
                // answer keeps the saved text.
                var customer = await _remoteCustomerLoader(_record.ClientOrderId).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(customer))
                {
                    CustomerInfoText.Text = UiLocalizationService.TranslateCurrent(customer);
                }
            }
            catch
            {
                // Leave the saved placeholder visible if the customer API cannot be reached.
            }
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnWindowLoaded;
            // The placeholder is visible while the request is pending.
            DetailsBlock.Text = UiLocalizationService.TranslateCurrent("正在加载商品明细...");
            try
            {
                var detail = await _remoteLoader(_record.ClientOrderId).ConfigureAwait(true);
                DetailsBlock.Text = string.IsNullOrWhiteSpace(detail)
                    ? UiLocalizationService.TranslateCurrent("未找到该订单的商品明细，仅显示汇总信息。")
                    : detail;
            }
            catch (Exception ex)
            {
                // The prefix is translated, but the exception message is appended as it is.
                DetailsBlock.Text = UiLocalizationService.TranslateCurrent("商品明细加载失败：") + ex.Message;
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void OnPrint(object sender, RoutedEventArgs e)
        {
            if (_print == null)
            {
                return;
            }
            // The button is disabled while printing so a second click cannot send another job
            // before this one finishes.
            PrintButton.IsEnabled = false;
            PrintStatusText.Text = UiLocalizationService.TranslateCurrent("正在补打销售小票...");
            try
            {
                var result = await _print(_record).ConfigureAwait(true);
                // A null result is reported as the print service being unavailable. A failed
                // result shows its Error text.
                PrintStatusText.Text = result != null && result.Success
                    ? UiLocalizationService.TranslateCurrent("小票已发送打印。")
                    : UiLocalizationService.TranslateCurrent("补打失败：") + (result == null
                        ? UiLocalizationService.TranslateCurrent("打印服务不可用")
                        : result.Error);
            }
            catch (Exception ex)
            {
                PrintStatusText.Text = UiLocalizationService.TranslateCurrent("补打失败：") + ex.Message;
            }
            finally
            {
                // This runs in finally so the button comes back even after an exception.
                PrintButton.IsEnabled = true;
            }
        }
    }
}
