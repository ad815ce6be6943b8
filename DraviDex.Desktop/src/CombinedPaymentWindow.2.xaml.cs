/*
 * Splits a sale's net total into a typed cash part and a credit part for the rest, checked against
 * the selected customer's credit balance. Each edit reruns UpdatePreview, which sets the credit
 * text, the error and whether Confirm is enabled. OnConfirm passes both parts to
 * CheckoutCombinedAsync and closes with true only when that call succeeds.
 */
using System;
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class CombinedPaymentWindow : Window
    {
        private readonly CashierViewModel _viewModel;

        public CombinedPaymentWindow(CashierViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            CashBox.Text = "0.00";
            Loaded += (_, __) =>
            {
                CashBox.Focus();
                CashBox.SelectAll();
                UpdatePreview();
            };
        }

        private void OnAmountChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // TextChanged can fire during InitializeComponent, before these named elements are
            // assigned, so the preview waits until they exist.
            if (CreditText == null || ErrorText == null || ConfirmButton == null)
            {
                return;
            }

            decimal cashPaid;
            var valid = decimal.TryParse(CashBox.Text, out cashPaid);
            // Unparsable text counts as no cash, and overpayment is clamped to zero: a net total
            // of 100.00 with 30 paid gives 70.00 credit, and 120 paid gives 0.00.
            var creditAmount = Math.Max(0m, _viewModel.NetTotal - (valid ? cashPaid : 0m));
            CreditText.Text = "￥" + creditAmount.ToString("0.00");
            UiLocalizationService.SetText(ErrorText,
                !valid ? "请输入有效现金金额。"
                : creditAmount > _viewModel.SelectedCreditBalance ? "赊账金额超过客户可用额度。"
                : string.Empty);
            // A credit part of zero leaves Confirm disabled.
            ConfirmButton.IsEnabled = valid && cashPaid >= 0m && creditAmount > 0m
                && creditAmount <= _viewModel.SelectedCreditBalance;
        }

        private async void OnConfirm(object sender, RoutedEventArgs e)
        {
            decimal cashPaid;
            if (!decimal.TryParse(CashBox.Text, out cashPaid))
            {
                return;
            }

            var creditAmount = _viewModel.NetTotal - cashPaid;
            // Disabled during the await so a second click cannot start another checkout.
            ConfirmButton.IsEnabled = false;
            try
            {
                if (await _viewModel.CheckoutCombinedAsync(cashPaid, creditAmount))
                {
                    DialogResult = true;
                }
            }
            finally
            {
                ConfirmButton.IsEnabled = true;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
