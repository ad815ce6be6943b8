/*
 * Lets the cashier search wholesale customers and pick one. CustomerPickerViewModel runs the
 * injected search delegate with the trimmed keyword and refills the bound Customers collection.
 * The window triggers searches on Enter or through SearchCommand. On double-click or Select, it
 * copies the view model's selection into its own SelectedCustomer and closes with true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Api = DraviDex.Api;

namespace DraviDex.Desktop
{
    public sealed class CustomerPickerViewModel : ObservableObject
    {
        private readonly Func<string, Task<IReadOnlyList<Api.WholesaleCustomer>>> _search;
        private bool _isBusy;
        private Api.WholesaleCustomer _selectedCustomer;
        private string _keyword = string.Empty;
        private string _statusText = "请输入客户名称、电话或地址进行搜索。";

        public CustomerPickerViewModel(Func<string, Task<IReadOnlyList<Api.WholesaleCustomer>>> search)
        {
            _search = search ?? throw new ArgumentNullException("search");
            Customers = new System.Collections.ObjectModel.ObservableCollection<Api.WholesaleCustomer>();
            // The command can execute only while no search is running; IsBusy raises its
            // CanExecuteChanged when it changes.
            SearchCommand = new AsyncRelayCommand(SearchAsync, () => !IsBusy);
        }

        public System.Collections.ObjectModel.ObservableCollection<Api.WholesaleCustomer> Customers { get; }

        public string Keyword
        {
            get { return _keyword; }
            set { SetProperty(ref _keyword, value); }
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
                // Re-evaluation is requested only when SetProperty returns true.
                if (SetProperty(ref _isBusy, value))
                {
                    ((AsyncRelayCommand)SearchCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public Api.WholesaleCustomer SelectedCustomer
        {
            get { return _selectedCustomer; }
            set { SetProperty(ref _selectedCustomer, value); }
        }

        public ICommand SearchCommand { get; }

        public void ShowSelectionRequired()
        {
            StatusText = "请先选择一个客户。";
        }

        public async Task SearchAsync()
        {
            // Enter in the search box calls this method directly, bypassing the command's
            // CanExecute, so this guard keeps two searches from overlapping.
            if (IsBusy) return;
            IsBusy = true;
            StatusText = "正在查询客户...";
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the bound
                // ObservableCollection must be changed from.
                var customers = await _search((Keyword ?? string.Empty).Trim()).ConfigureAwait(true);
                // The list is cleared only after the search returns, so a failed search keeps the
                // previous results on screen.
                Customers.Clear();
                foreach (var customer in customers) Customers.Add(customer);
                StatusText = Customers.Count == 0 ? "未找到匹配客户。" : "找到 " + Customers.Count + " 个客户，请选择。";
            }
            catch (Exception ex)
            {
                StatusText = "客户查询失败：" + ex.Message;
            }
            finally
            {
                // Reset in finally so an exception cannot leave the search command disabled.
                IsBusy = false;
            }
        }
    }

    public partial class CustomerPickerWindow : Window
    {
        private readonly CustomerPickerViewModel _viewModel;

        public CustomerPickerWindow(CustomerPickerViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            Loaded += (_, __) => SearchBox.Focus();
        }

        /// <summary>
        /// Set only when a customer was chosen, and stays null after cancel.
        /// </summary>
        public Api.WholesaleCustomer SelectedCustomer { get; private set; }

        private async void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Marked handled before the await, because routing of the event continues as soon
                // as the handler yields.
                e.Handled = true;
                await _viewModel.SearchAsync();
            }
        }

        private void OnCustomerDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectAndClose();
        }

        private void OnSelect(object sender, RoutedEventArgs e)
        {
            SelectAndClose();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SelectAndClose()
        {
            if (_viewModel.SelectedCustomer == null)
            {
                _viewModel.ShowSelectionRequired();
                return;
            }
            SelectedCustomer = _viewModel.SelectedCustomer;
            DialogResult = true;
        }
    }
}
