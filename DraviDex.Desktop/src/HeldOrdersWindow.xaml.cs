/*
 * Lets the cashier resume or delete held orders. The list is copied once from CashierViewModel
 * when the window is built. Resuming the selected order closes the window with DialogResult true,
 * and a failure shows the view model's status text. Deleting asks for confirmation and removes the
 * row only after the view model reports success, so the grid matches the stored orders.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public partial class HeldOrdersWindow : Window
    {
        private readonly CashierViewModel _viewModel;
        private readonly ObservableCollection<HeldOrderRecord> _records;

        public HeldOrdersWindow(CashierViewModel viewModel)
        {
            _viewModel = viewModel;
            InitializeComponent();
            // This is a one-time copy, and later changes made elsewhere will not appear in the
            // grid.
            _records = new ObservableCollection<HeldOrderRecord>(_viewModel.GetHeldOrders());
            HeldGrid.ItemsSource = _records;
            if (_records.Count > 0)
            {
                // The first order is preselected so Resume and Delete work without a click.
                HeldGrid.SelectedIndex = 0;
            }
        }

        private void OnResume(object sender, RoutedEventArgs e)
        {
            var record = HeldGrid.SelectedItem as HeldOrderRecord;
            if (record == null)
            {
                LocalizedMessageBox.Show(this, "请先选择一个挂单。", "挂起订单", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_viewModel.ResumeHeldOrder(record))
            {
                DialogResult = true;
            }
            else
            {
                // The view model's current StatusText is shown as the warning.
                LocalizedMessageBox.Show(this, _viewModel.StatusText, "取单", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var record = HeldGrid.SelectedItem as HeldOrderRecord;
            if (record == null)
            {
                // Unlike Resume, Delete with no selection does nothing and shows no prompt.
                return;
            }
            if (LocalizedMessageBox.Show(
                    this,
                    "确认删除选中的挂单？",
                    "删除挂单",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // A failed delete leaves the row visible.
            if (_viewModel.DeleteHeldOrder(record))
            {
                _records.Remove(record);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
