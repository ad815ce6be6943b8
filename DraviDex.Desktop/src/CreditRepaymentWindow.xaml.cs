/*
 * Records a repayment against the selected customer's outstanding credit: the amount is prefilled
 * with the full debt, checked to be above zero and no more than that debt, and sent with a payment
 * code, employee name and remark through the injected repay delegate. On success the returned
 * balance is pushed back into the view model and the dialog closes; a failed result or an
 * exception leaves it open with the message in the status line.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using DraviDex.Api;

namespace DraviDex.Desktop;

public partial class CreditRepaymentWindow : Window
{
    /// <summary>
    /// Indexed by combo box position, so this order must match the XAML items: cash, WeChat,
    /// Alipay, transfer.
    /// </summary>
    private static readonly string[] PaymentCodes = { "cash", "wechat", "alipay", "transfer" };
    private readonly CashierViewModel _viewModel;
    private readonly string _employeeName;
    private readonly Func<string, decimal, string, string, string, string, Task<CreditRepaymentResult>> _repay;
    private bool _submitting;

    public CreditRepaymentWindow(
        CashierViewModel viewModel,
        string employeeName,
        Func<string, decimal, string, string, string, string, Task<CreditRepaymentResult>> repay)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _employeeName = employeeName ?? string.Empty;
        _repay = repay ?? throw new ArgumentNullException(nameof(repay));
        CustomerText.Text = _viewModel.SelectedCustomerName + "  " + _viewModel.SelectedCustomerPhone;
        UiLocalizationService.SetText(DebtText, _viewModel.OutstandingCreditLabel);
        AmountInput.Value = _viewModel.OutstandingCredit.ToString("0.00");
        Loaded += (_, _) => AmountInput.Focus();
    }

    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (_submitting)
        {
            return;
        }
        if (!TryReadAmount(AmountInput.Value, out var amount))
        {
            UiLocalizationService.SetText(StatusText, "请输入有效还款金额。");
            return;
        }
        if (amount <= 0 || amount > _viewModel.OutstandingCredit)
        {
            UiLocalizationService.SetText(StatusText, "还款金额必须大于 0 且不能超过欠款。");
            return;
        }
        // An index of -1, when nothing is selected, falls back to the first code.
        var method = PaymentCodes[Math.Max(0, PaymentMethodBox.SelectedIndex)];
        UiLocalizationService.SetText(StatusText, "正在提交还款...");
        _submitting = true;
        try
        {
            var result = await _repay(
                _viewModel.SelectedCustomerId,
                amount,
                method,
                _employeeName,
                RemarkBox.Text,
                string.Empty);
            if (result.Success)
            {
                _viewModel.UpdateSelectedCreditBalance(result.Balance);
                LocalizedMessageBox.Show(this, result.Message,
                    "赊账还款", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                return;
            }
            UiLocalizationService.SetText(StatusText, result.Message);
        }
        catch (Exception ex)
        {
            UiLocalizationService.SetText(StatusText, "还款失败：" + ex.Message);
        }
        finally
        {
            _submitting = false;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The current culture, without group separators, is tried first and invariant culture only
    /// when that parse fails; NumberStyles.Number accepts a leading sign, so negative input parses and is then rejected by
    /// the range check.
    /// </summary>
    private static bool TryReadAmount(string? value, out decimal amount)
    {
        var text = (value ?? string.Empty).Trim();
        return decimal.TryParse(
                text,
                NumberStyles.Number & ~NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out amount) ||
            decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount);
    }
}
