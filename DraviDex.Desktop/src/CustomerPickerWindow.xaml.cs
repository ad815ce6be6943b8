/*
 * Modal dialog around CustomerPickerViewModel. Enter in the box or the search button runs a
 * search. A double-click or Select copies the model's selection into SelectedCustomer and closes
 * with DialogResult true, and Cancel closes with false. SelectedCustomer stays null unless the
 * dialog ends with true.
 */
using System.Windows;
using System.Windows.Input;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public partial class CustomerPickerWindow : Window
    {
        private readonly CustomerPickerViewModel _viewModel;
        public WholesaleCustomer SelectedCustomer { get; private set; }

        public CustomerPickerWindow(CustomerPickerViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            Loaded += delegate { SearchBox.Focus(); };
        }

        private async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The key is marked handled so Enter does nothing else in the window.
                e.Handled = true;
                await _viewModel.SearchAsync();
            }
        }

        private void OnCustomerDoubleClick(object sender, MouseButtonEventArgs e)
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
            // With nothing selected the window stays open and the status line asks the user to
            // pick a customer.
            if (_viewModel.SelectedCustomer == null)
            {
                _viewModel.ShowSelectionRequired();
                return;
            }
            SelectedCustomer = _viewModel.SelectedCustomer;
            // Assigning DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
        }
    }
}
