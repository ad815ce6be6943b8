/*
 * Runs a date-range query of quick-sale rows through an injected delegate and exposes the rows,
 * their quantity and amount totals, and a status message for binding. The window's Loaded handler
 * calls QueryAsync once, and QueryCommand runs it again later. IsLoading blocks overlapping
 * queries and disables the command while one is running. Filters are passed through as entered,
 * and the dates are passed without their time parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraviDex.Desktop;

namespace DraviDex.Desktop
{
    public sealed class QuickSaleReportViewModel : ObservableObject
    {
        /// <summary>
        /// The parameters are start date, end date, employee filter and goods filter, in the order
        /// QueryAsync passes them.
        /// </summary>
        private readonly Func<DateTime, DateTime, string, string, Task<IReadOnlyList<DraviDex.Api.QuickSaleReportRow>>> _query;
        private readonly System.Collections.ObjectModel.ObservableCollection<DraviDex.Api.QuickSaleReportRow> _rows = new System.Collections.ObjectModel.ObservableCollection<DraviDex.Api.QuickSaleReportRow>();
        private bool _isLoading;
        private decimal _totalQuantity;
        private decimal _totalAmount;
        /// <summary>
        /// The default range covers seven days ending today: today minus 6 through today,
        /// inclusive.
        /// </summary>
        private DateTime _startDate = DateTime.Today.AddDays(-6);
        private DateTime _endDate = DateTime.Today;
        private string _employeeFilter = string.Empty;
        private string _goodsFilter = string.Empty;
        private string _statusText = "选择日期后查询无码销售记录。";

        public QuickSaleReportViewModel(Func<DateTime, DateTime, string, string, Task<IReadOnlyList<DraviDex.Api.QuickSaleReportRow>>> query)
        {
            _query = query ?? throw new ArgumentNullException(nameof(query));
            QueryCommand = new AsyncRelayCommand(QueryAsync, () => !IsLoading);
        }

        public System.Collections.ObjectModel.ObservableCollection<DraviDex.Api.QuickSaleReportRow> Rows => _rows;
        public System.Windows.Input.ICommand QueryCommand { get; }
        public DateTime StartDate { get => _startDate; set => SetProperty(ref _startDate, value); }
        public DateTime EndDate { get => _endDate; set => SetProperty(ref _endDate, value); }
        public string EmployeeFilter { get => _employeeFilter; set => SetProperty(ref _employeeFilter, value ?? string.Empty); }
        public string GoodsFilter { get => _goodsFilter; set => SetProperty(ref _goodsFilter, value ?? string.Empty); }
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // Raising CanExecuteChanged only when the value actually changed lets the bound
                // button enable or disable itself.
                if (SetProperty(ref _isLoading, value)) ((AsyncRelayCommand)QueryCommand).RaiseCanExecuteChanged();
            }
        }

        public decimal TotalQuantity { get => _totalQuantity; private set => SetProperty(ref _totalQuantity, value); }
        public decimal TotalAmount { get => _totalAmount; private set => SetProperty(ref _totalAmount, value); }

        public async Task QueryAsync()
        {
            // Stops a second query from starting while one is still being awaited, e.g. the load
            // call and a button press.
            if (IsLoading) return;
            if (EndDate.Date < StartDate.Date)
            {
                StatusText = "结束日期不能早于开始日期。";
                return;
            }

            IsLoading = true;
            StatusText = "正在查询无码销售记录...";
            try
            {
                var rows = await _query(StartDate.Date, EndDate.Date, EmployeeFilter, GoodsFilter);
                // Rows are replaced only after a successful query, so on failure the previous
                // results and totals stay visible.
                Rows.Clear();
                foreach (var row in rows) Rows.Add(row);
                // Totals are recomputed from the displayed rows, so they always match the list.
                TotalQuantity = Rows.Sum(row => row.Quantity);
                TotalAmount = Rows.Sum(row => row.Amount);
                StatusText = "查询完成，共 " + Rows.Count + " 条记录。";
            }
            catch (Exception ex)
            {
                StatusText = "查询失败：" + ex.Message;
            }
            finally
            {
                // Reset in finally so that a failed query still re-enables the command.
                IsLoading = false;
            }
        }
    }

    public partial class QuickSaleReportWindow : Window
    {
        private readonly QuickSaleReportViewModel _viewModel;

        public QuickSaleReportWindow(QuickSaleReportViewModel viewModel)
        {
            _viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// QueryAsync catches failures of the query itself and reports them through StatusText.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.QueryAsync();
        }
    }
}
