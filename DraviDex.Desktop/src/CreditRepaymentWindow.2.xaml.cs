/*
 * Records a repayment against the selected customer's outstanding credit, and the amount box
 * starts at the full debt. OnConfirm validates the amount and calls the injected repay delegate.
 * On success it stores the returned balance in the view model and closes with true. A failed
 * result or an exception only updates the status text and keeps the dialog open.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class CreditRepaymentWindow : Window
    {
        private readonly CashierViewModel _viewModel;
        private readonly string _employeeName;
        /// <summary>
        /// Delegate arguments in order: customer id, amount, method code, employee name, remark,
        /// and a final string this window passes empty.
        /// </summary>
        private readonly Func<string, decimal, string, string, string, string, Task<Api.CreditRepaymentResult>> _repay;

        public CreditRepaymentWindow(
            CashierViewModel viewModel,
            string employeeName,
            Func<string, decimal, string, string, string, string, Task<Api.CreditRepaymentResult>> repay)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException("viewModel");
            _employeeName = employeeName ?? string.Empty;
            _repay = repay ?? throw new ArgumentNullException("repay");

            CustomerText.Text = _viewModel.SelectedCustomerName + "  " + _viewModel.SelectedCustomerPhone;
            UiLocalizationService.SetText(DebtText, _viewModel.OutstandingCreditLabel);
            AmountBox.Text = _viewModel.OutstandingCredit.ToString("0.00");
            Loaded += (_, __) =>
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            };
        }

        private async void OnConfirm(object sender, RoutedEventArgs e)
        {
            decimal amount;
            // Current culture is tried first, and invariant culture only if that parse fails.
            if (!decimal.TryParse((AmountBox.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
                && !decimal.TryParse((AmountBox.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            {
                UiLocalizationService.SetText(StatusText, "请输入有效还款金额。");
                return;
            }

            // For example, with 80.00 owed, 0 and 80.01 are refused while 80.00 is accepted.
            if (amount <= 0m || amount > _viewModel.OutstandingCredit)
            {
                UiLocalizationService.SetText(StatusText, "还款金额必须大于 0 且不能超过欠款。");
                return;
            }

            var methods = new[] { "cash", "wechat", "alipay", "transfer" };
            // The selected index picks a code from this array, so the combo box items must be
            // listed in the same order. With no selection (-1) it falls back to the first code.
            var method = methods[Math.Max(0, PaymentMethodBox.SelectedIndex)];
            UiLocalizationService.SetText(StatusText, "正在提交还款...");
            try
            {
                var result = await _repay(
                    _viewModel.SelectedCustomerId,
                    amount,
                    method,
                    _employeeName,
                    RemarkBox.Text,
                    string.Empty).ConfigureAwait(true);
                if (result.Success)
                {
                    _viewModel.UpdateSelectedCreditBalance(result.Balance);
                    LocalizedMessageBox.Show(this, result.Message, "赊账还款", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    return;
                }

                UiLocalizationService.SetText(StatusText, result.Message);
            }
            catch (Exception ex)
            {
                UiLocalizationService.SetText(StatusText, "还款失败：" + ex.Message);
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
