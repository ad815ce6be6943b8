/*
 * Collects a scanned payment code and passes it to CheckoutWeChatAsync, closing with a true dialog
 * result on success and clearing the box for another scan on failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DraviDex.Desktop
{
    public partial class WeChatPaymentWindow : Window
    {
        private readonly CashierViewModel _viewModel;

        public WeChatPaymentWindow(CashierViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            Loaded += (_, __) => AuthCodeBox.Focus();
        }

        private async void OnAuthCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            // Marks Enter as handled before paying, so the key goes no further.
            e.Handled = true;
            await PayAsync();
        }

        private async void OnPay(object sender, RoutedEventArgs e)
        {
            await PayAsync();
        }

        private async System.Threading.Tasks.Task PayAsync()
        {
            // The pay button's enabled state doubles as the in-flight guard, so an Enter or click
            // that arrives while checkout is pending returns at once.
            if (!PayButton.IsEnabled)
            {
                return;
            }

            PayButton.IsEnabled = false;
            AuthCodeBox.IsEnabled = false;
            try
            {
                if (await _viewModel.CheckoutWeChatAsync(AuthCodeBox.Text))
                {
                    DialogResult = true;
                }
                else
                {
                    // 未成功：清空并保持窗口继续等用户重新扫码。
                    AuthCodeBox.Clear();
                    AuthCodeBox.Focus();
                }
            }
            finally
            {
                // Re-enabled on every outcome; after a successful checkout DialogResult is already
                // set.
                PayButton.IsEnabled = true;
                AuthCodeBox.IsEnabled = true;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
