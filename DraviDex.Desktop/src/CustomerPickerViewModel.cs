/*
 * Drives the customer search dialog. The injected search delegate receives the trimmed keyword,
 * its results replace the Customers collection, and StatusText reports progress, the match count
 * or the error. IsBusy blocks overlapping searches, and each change to it makes SearchCommand
 * re-check whether it can run, so the search button is disabled while a query is pending. The
 * window binds SelectedCustomer to the grid and reads it when the user confirms.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public sealed class CustomerPickerViewModel : ObservableObject
    {
        private readonly Func<string, Task<System.Collections.Generic.IReadOnlyList<WholesaleCustomer>>> _search;
        private bool _isBusy;
        private WholesaleCustomer _selectedCustomer;
        private string _keyword = string.Empty;
        private string _statusText = "请输入客户名称、电话或地址进行搜索。";

        public CustomerPickerViewModel(Func<string, Task<System.Collections.Generic.IReadOnlyList<WholesaleCustomer>>> search)
        {
            // A null delegate fails here at construction, so SearchAsync can call _search without
            // checking it.
            _search = search ?? throw new ArgumentNullException(nameof(search));
            Customers = new ObservableCollection<WholesaleCustomer>();
            SearchCommand = new AsyncRelayCommand(SearchAsync, () => !IsBusy);
        }

        public ObservableCollection<WholesaleCustomer> Customers { get; }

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
                // The command is asked to re-check CanExecute only when SetProperty returns true,
                // and not on a repeated assignment of the same value.
                if (SetProperty(ref _isBusy, value))
                {
                    ((AsyncRelayCommand)SearchCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public WholesaleCustomer SelectedCustomer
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
            // This guard matters because the window's Enter-key handler calls SearchAsync
            // directly, bypassing the command's CanExecute check.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            StatusText = "正在查询客户...";
            try
            {
                // A null Keyword is searched as an empty string. ConfigureAwait(true) resumes on
                // the UI thread, which is required because Customers is bound to the grid.
                var customers = await _search((Keyword ?? string.Empty).Trim()).ConfigureAwait(true);
                // The old results are cleared only after the search succeeds, so a failed query
                // leaves the previous list in place.
                Customers.Clear();
                foreach (var customer in customers)
                {
                    Customers.Add(customer);
                }
                // For example, three results produce "找到 3 个客户，请选择。".
                StatusText = Customers.Count == 0
                    ? "未找到匹配客户。"
                    : "找到 " + Customers.Count + " 个客户，请选择。";
            }
            catch (Exception ex)
            {
                StatusText = "客户查询失败：" + ex.Message;
            }
            finally
            {
                // This runs in finally so that a failed search still re-enables the command.
                IsBusy = false;
            }
        }
    }
}
