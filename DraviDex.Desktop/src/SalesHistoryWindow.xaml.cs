/*
 * Code-behind for the sales history window. It wires the buttons and row double-click to the
 * SalesHistoryViewModel set as DataContext and to optional delegates from the caller. A return
 * asks for confirmation and then delegates to ReturnSelectedAsync. A reprint sends the selected
 * record to the print delegate and reports through the view model's StatusText. Details open
 * LocalSaleDetailWindow modally, with loaders that fetch the order JSON and format its items and
 * customer as text only when an order lookup was supplied.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public partial class SalesHistoryWindow : Window
    {
        /// <summary>
        /// Looks up an order's JSON by client order id; when null, the detail window gets no item
        /// or customer loaders.
        /// </summary>
        private readonly Func<string, Task<JObject>> _findOrder;
        private readonly Func<LocalSaleRecord, Task<RawPrinterResult>> _print;

        public SalesHistoryWindow(
            SalesHistoryViewModel viewModel,
            bool canProcessReturns = true,
            Func<string, Task<JObject>> findOrder = null,
            Func<LocalSaleRecord, Task<RawPrinterResult>> print = null)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Return permission only sets the button state; OnReturn checks IsEnabled again before
            // doing anything.
            ReturnButton.IsEnabled = canProcessReturns;
            PrintButton.IsEnabled = print != null;
            _findOrder = findOrder;
            _print = print;
        }

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            if (DataContext is SalesHistoryViewModel viewModel) { viewModel.Refresh(); }
        }

        private async void OnReturn(object sender, RoutedEventArgs e)
        {
            if (!ReturnButton.IsEnabled) { return; }
            var viewModel = DataContext as SalesHistoryViewModel;
            if (viewModel == null || viewModel.SelectedRecord == null)
            {
                LocalizedMessageBox.Show(this, "请先选择一笔销售记录。", "退货退款", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The user must confirm with Yes; any other answer leaves the order untouched.
            var confirmed = LocalizedMessageBox.Show(
                this,
                "确认对订单 " + viewModel.SelectedRecord.DisplayNumber + " 执行整单退货退款？\n" +
                "库存与退款由服务端统一处理。",
                "确认退货退款",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmed != MessageBoxResult.Yes) { return; }
            // The reason is fixed, and the view model still refuses orders whose status is not
            // synced.
            await viewModel.ReturnSelectedAsync("POS 客户退货退款");
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenDetail();
        }

        private void OnViewDetail(object sender, RoutedEventArgs e)
        {
            OpenDetail();
        }

        private void OpenDetail()
        {
            var viewModel = DataContext as SalesHistoryViewModel;
            var record = viewModel == null ? null : viewModel.SelectedRecord;
            if (record == null) { return; }
            // Both loaders stay null without an order lookup, so the detail window is given no
            // detail or customer source.
            Func<string, Task<string>> loadDetails = null;
            Func<string, Task<string>> loadCustomer = null;
            if (_findOrder != null)
            {
                loadDetails = LoadDetailsAsync;
                loadCustomer = LoadCustomerAsync;
            }
            // The same print delegate is handed on, so reprinting from the detail window behaves
            // like OnPrint.
            var detail = new LocalSaleDetailWindow(record, loadDetails, _print, loadCustomer)
            {
                Owner = this
            };
            detail.ShowDialog();
        }

        private async void OnPrint(object sender, RoutedEventArgs e)
        {
            if (_print == null) { return; }
            var viewModel = DataContext as SalesHistoryViewModel;
            if (viewModel == null || viewModel.SelectedRecord == null) { return; }
            // Disabled during the await so the same receipt is not sent twice; finally re-enables
            // it even when the print delegate throws.
            PrintButton.IsEnabled = false;
            try
            {
                var result = await _print(viewModel.SelectedRecord);
                // A null result is reported as the print service being unavailable, and a failed
                // one shows its Error text.
                viewModel.StatusText = result != null && result.Success
                    ? "小票已发送打印。"
                    : "补打失败：" + (result == null ? "打印服务不可用" : result.Error);
            }
            finally
            {
                PrintButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turns each JSON object in the order's items array into a line of name, "×" quantity and
        /// an optional subtotal, trying alternative field names in order. Non-object entries are
        /// skipped, and a missing items array or order gives an empty string. A missing name shows
        /// a placeholder and a missing quantity shows 1: {name: Tea, qty: 2, amount: 6} becomes
        /// "Tea × 2  ￥6".
        /// </summary>
        private async Task<string> LoadDetailsAsync(string clientOrderId)
        {
            var order = await _findOrder(clientOrderId);
            if (order == null) { return string.Empty; }
            var lines = new List<string>();
            foreach (var token in order["items"] as JArray ?? new JArray())
            {
                var item = token as JObject;
                if (item == null) { continue; }
                var name = OrderText(item, "name", "goods_name", "product_name");
                var quantity = OrderText(item, "quantity", "qty");
                var subtotal = OrderText(item, "subtotal", "amount", "total");
                lines.Add((string.IsNullOrWhiteSpace(name) ? "商品" : name) +
                    " × " + (string.IsNullOrWhiteSpace(quantity) ? "1" : quantity) +
                    (string.IsNullOrWhiteSpace(subtotal) ? string.Empty : "  ￥" + subtotal));
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// customer_type is compared case-insensitively: member and wholesale get their own labels
        /// and anything else, including a missing type, the walk-in label. Without a name only the
        /// category is returned, and a phone is appended only after a name.
        /// </summary>
        private async Task<string> LoadCustomerAsync(string clientOrderId)
        {
            var order = await _findOrder(clientOrderId);
            if (order == null) { return string.Empty; }
            var type = OrderText(order, "customer_type");
            var category = string.Equals(type, "member", StringComparison.OrdinalIgnoreCase) ? "会员" :
                string.Equals(type, "wholesale", StringComparison.OrdinalIgnoreCase) ? "批发客户" : "散客";
            var name = OrderText(order, "customer_name", "name");
            var phone = OrderText(order, "customer_phone", "phone");
            return string.IsNullOrWhiteSpace(name) ? category : category + " · " + name +
                (string.IsNullOrWhiteSpace(phone) ? string.Empty : " · " + phone);
        }

        /// <summary>
        /// Returns the text of the first listed property that exists and is not JSON null, so a
        /// present empty string stops the search; returns an empty string when none match.
        /// </summary>
        private static string OrderText(JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var value = item[name];
                if (value != null && value.Type != JTokenType.Null) { return value.ToString(); }
            }
            return string.Empty;
        }
    }
}
