/*
 * Splits the net total into a cash part typed by the cashier and a credit part charged to the
 * selected customer, previewing the credit as the input changes and submitting both through
 * CheckoutCombinedAsync.
 */
using System;
using System.Windows;

namespace DraviDex.Desktop;

public partial class CombinedPaymentWindow : Window
{
    private readonly CashierViewModel _viewModel;

    public CombinedPaymentWindow(CashierViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += (_, _) => { CashInput.Focus(); UpdatePreview(); };
    }

    private void OnAmountChanged(object? sender, EventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Skips the update until every named element exists.
        if (CreditText == null || ErrorText == null || ConfirmButton == null) return;
        var validCash = decimal.TryParse(CashInput.Value, out var cash);
        // Credit is clamped at zero: with a net total of 50.00 and 80.00 cash, the preview shows
        // ￥0.00 and confirm stays disabled because credit must be above zero.
        var credit = System.Math.Max(0m, _viewModel.NetTotal - (validCash ? cash : 0m));
        CreditText.Text = "￥" + credit.ToString("0.00");
        UiLocalizationService.SetText(ErrorText,
            !validCash ? "请输入有效现金金额。" :
            credit > _viewModel.SelectedCreditBalance ? "赊账金额超过客户可用额度。" : string.Empty);
        ConfirmButton.IsEnabled = validCash && cash >= 0 && credit > 0 && credit <= _viewModel.SelectedCreditBalance;
    }

    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(CashInput.Value, out var cash)) return;
        var credit = _viewModel.NetTotal - cash;
        ConfirmButton.IsEnabled = false;
        try
        {
            if (await _viewModel.CheckoutCombinedAsync(cash, credit))
                DialogResult = true;
        }
        finally
        {
            ConfirmButton.IsEnabled = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
