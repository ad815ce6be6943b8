/*
 * Backs the server sales history screen. SearchAsync loads order summaries for the StartDate to
 * EndDate range into Orders through the injected list delegate. LoadSelectedDetailAsync fetches
 * the selected order's JSON and renders it as DetailText. ReprintSelectedAsync fetches the same
 * JSON and passes it to the optional print delegate. All three set IsBusy, whose setter re-queries
 * every command's CanExecute so buttons disable during a call. The return delegate and merchant id
 * are only stored and exposed for the owning window, which pairs them with LoadRawDetailAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public sealed class ServerSalesHistoryViewModel : ObservableObject
    {
        /// <summary>
        /// Called with the start and end dates of the search range; returns the summaries shown in
        /// Orders.
        /// </summary>
        private readonly Func<DateTime, DateTime, Task<IReadOnlyList<ServerSalesOrderSummary>>> _list;
        /// <summary>
        /// Fetches one order's full JSON by id; used for the detail view, reprinting and returns.
        /// </summary>
        private readonly Func<string, Task<JObject>> _detail;
        /// <summary>
        /// Optional; when null, ReprintCommand can never execute and ReprintSelectedAsync returns
        /// at once.
        /// </summary>
        private readonly Func<JObject, RawPrinterResult> _print;
        /// <summary>
        /// Optional; the owning window checks ReturnOrder for null and reports the return service
        /// as unavailable.
        /// </summary>
        private readonly Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> _returnOrder;
        private readonly string _merchantId;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private ServerSalesOrderSummary _selectedOrder;
        private string _detailText = "请选择订单查看明细。";
        private string _statusText = string.Empty;
        private bool _isBusy;

        /// <summary>
        /// Convenience overload that leaves the merchant id empty.
        /// </summary>
        public ServerSalesHistoryViewModel(
            Func<DateTime, DateTime, Task<IReadOnlyList<ServerSalesOrderSummary>>> list,
            Func<string, Task<JObject>> detail,
            Func<JObject, RawPrinterResult> print = null,
            Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> returnOrder = null)
            : this(list, detail, print, returnOrder, null)
        {
        }

        public ServerSalesHistoryViewModel(
            Func<DateTime, DateTime, Task<IReadOnlyList<ServerSalesOrderSummary>>> list,
            Func<string, Task<JObject>> detail,
            Func<JObject, RawPrinterResult> print,
            Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> returnOrder,
            string merchantId)
        {
            _list = list ?? throw new ArgumentNullException("list");
            _detail = detail ?? throw new ArgumentNullException("detail");
            _print = print;
            _returnOrder = returnOrder;
            // A null merchant id becomes empty, so MerchantId is never null for callers that store
            // or filter by it.
            _merchantId = merchantId ?? string.Empty;
            // The default range spans the seven days before today through today, e.g. opening on
            // the 10th gives the 3rd to the 10th.
            StartDate = DateTime.Today.AddDays(-7);
            EndDate = DateTime.Today;
            Orders = new ObservableCollection<ServerSalesOrderSummary>();
            // These CanExecute lambdas are re-evaluated only when the IsBusy or SelectedOrder
            // setters raise CanExecuteChanged.
            SearchCommand = new AsyncRelayCommand(SearchAsync, () => !IsBusy);
            DetailCommand = new AsyncRelayCommand(LoadSelectedDetailAsync, () => !IsBusy && SelectedOrder != null);
            ReprintCommand = new AsyncRelayCommand(ReprintSelectedAsync, () => !IsBusy && SelectedOrder != null && _print != null);
        }

        public ObservableCollection<ServerSalesOrderSummary> Orders { get; }
        public string MerchantId => _merchantId;

        public DateTime? StartDate
        {
            get { return _startDate; }
            set { SetProperty(ref _startDate, value); }
        }

        public DateTime? EndDate
        {
            get { return _endDate; }
            set { SetProperty(ref _endDate, value); }
        }

        public ServerSalesOrderSummary SelectedOrder
        {
            get { return _selectedOrder; }
            set
            {
                // SetProperty returns true only for a real change; SearchCommand does not depend
                // on the selection, so only the other two commands are refreshed.
                if (SetProperty(ref _selectedOrder, value))
                {
                    ((AsyncRelayCommand)DetailCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)ReprintCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string DetailText
        {
            get { return _detailText; }
            private set { SetProperty(ref _detailText, value); }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                // Every command checks IsBusy, so all three are refreshed whenever it flips.
                if (SetProperty(ref _isBusy, value))
                {
                    ((AsyncRelayCommand)SearchCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)DetailCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)ReprintCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand SearchCommand { get; }
        public ICommand DetailCommand { get; }
        public ICommand ReprintCommand { get; }
        public Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> ReturnOrder => _returnOrder;

        public async Task SearchAsync()
        {
            // Returns without a message when either date is empty; the order of the two dates is
            // not checked here.
            if (IsBusy || !StartDate.HasValue || !EndDate.HasValue)
            {
                return;
            }
            IsBusy = true;
            StatusText = "正在读取服务端销售历史...";
            try
            {
                // ConfigureAwait(true) keeps the Orders updates on the UI thread, where the bound
                // collection has to be changed.
                IReadOnlyList<ServerSalesOrderSummary> rows = await _list(StartDate.Value, EndDate.Value).ConfigureAwait(true);
                // Cleared only after a successful fetch, so a failed search keeps the previous
                // list visible.
                Orders.Clear();
                foreach (ServerSalesOrderSummary row in rows)
                {
                    Orders.Add(row);
                }
                StatusText = "共 " + Orders.Count.ToString() + " 笔订单。";
            }
            catch (Exception ex)
            {
                StatusText = "销售历史读取失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task LoadSelectedDetailAsync()
        {
            if (SelectedOrder == null || IsBusy)
            {
                return;
            }
            IsBusy = true;
            StatusText = "正在读取订单明细...";
            try
            {
                // DetailText changes only on success; after a failure it still shows the previous
                // order's text.
                JObject order = await _detail(SelectedOrder.Id).ConfigureAwait(true);
                DetailText = FormatDetail(order);
                StatusText = "订单明细已加载。";
            }
            catch (Exception ex)
            {
                StatusText = "订单明细读取失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task ReprintSelectedAsync()
        {
            if (SelectedOrder == null || _print == null || IsBusy)
            {
                return;
            }
            IsBusy = true;
            StatusText = "正在补打小票...";
            try
            {
                // The order is fetched again from the server rather than taken from DetailText, so
                // the printer gets the raw JSON.
                JObject order = await _detail(SelectedOrder.Id).ConfigureAwait(true);
                // The print delegate is synchronous and runs on the UI thread while IsBusy is set.
                RawPrinterResult result = _print(order);
                // A null result is reported as the print service being unavailable; otherwise the
                // result's Error text is shown.
                StatusText = result != null && result.Success
                    ? "小票已发送打印。"
                    : "补打失败：" + (result == null ? "打印服务不可用" : result.Error);
            }
            catch (Exception ex)
            {
                StatusText = "补打失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Unlike the command methods, this neither checks nor sets IsBusy and throws when nothing
        /// is selected, so the caller must handle exceptions.
        /// </summary>
        public async Task<JObject> LoadRawDetailAsync()
        {
            if (SelectedOrder == null)
            {
                throw new InvalidOperationException("请选择订单。");
            }
            return await _detail(SelectedOrder.Id).ConfigureAwait(true);
        }

        /// <summary>
        /// Renders a fixed header block followed by one line per item, each field taken from the
        /// first key that has a value.
        /// </summary>
        private static string FormatDetail(JObject order)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendLine("单号：" + Text(order, "order_number", "order_no", "id"));
            builder.AppendLine("时间：" + Text(order, "created_at"));
            builder.AppendLine("客户：" + Text(order, "customer_name"));
            builder.AppendLine("支付：" + Text(order, "payment_method"));
            builder.AppendLine("状态：" + Text(order, "status"));
            builder.AppendLine("应收：" + Text(order, "payable_amount", "total_amount"));
            builder.AppendLine();
            builder.AppendLine("商品明细");
            // If "items" is missing or is not an array, only the heading is printed; entries that
            // are not objects are skipped.
            JArray items = order["items"] as JArray;
            if (items != null)
            {
                foreach (JObject item in items.OfType<JObject>())
                {
                    builder.Append("· " + Text(item, "goods_name", "name"));
                    builder.Append(" ×" + Text(item, "quantity"));
                    builder.Append("  ￥" + Text(item, "subtotal", "amount"));
                    builder.AppendLine();
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns the first named value that is present, not JSON null and not blank, e.g.
        /// order_number null, order_no "" and id "42" gives "42"; if none qualifies, an empty
        /// string.
        /// </summary>
        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken value = item[name];
                if (value != null && value.Type != JTokenType.Null)
                {
                    string text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }
            return string.Empty;
        }
    }
}
