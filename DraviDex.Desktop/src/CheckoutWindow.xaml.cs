/*
 * Runs the checkout dialog: the cashier can apply an order adjustment through an
 * OrderAdjustmentViewModel built over the same CashierViewModel, then pick a payment method, which
 * closes the dialog with a true result and exposes the choice through SelectedMethod. Only the
 * cash path opens a nested CashPaymentWindow first and copies its received and change amounts; the
 * other methods close at once, so CashReceived and CashChange stay zero for them. Summary rows are
 * laid out again whenever the app's localization service reports a language change, and that
 * subscription is removed when the window closes.
 */
using System.Windows;
using DraviDex.Data;
using DraviDex.Desktop.Controls;

namespace DraviDex.Desktop;

public partial class CheckoutWindow : Window
{
    private readonly CashierViewModel _viewModel;
    private readonly OrderAdjustmentViewModel _adjustment;
    private readonly UiLocalizationService? _localization;

    public CheckoutWindow(CashierViewModel viewModel)
    {
        // Throws before InitializeComponent, so a null view model never produces a half-built
        // window.
        _viewModel = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
        _adjustment = new OrderAdjustmentViewModel(viewModel);
        AdjustmentPanel.DataContext = _adjustment;
        // When the running application is not an App, localization stays null and the layout is
        // always left-to-right.
        _localization = System.Windows.Application.Current as App is App app ? app.Localization : null;
        if (_localization != null) _localization.LanguageChanged += OnLanguageChanged;
        // Layout runs on Loaded and again on every LanguageChanged, so the first render already
        // matches the current language.
        Loaded += (_, _) => ApplyLanguageLayout();
        Closed += OnClosed;
    }

    public CheckoutPaymentMethod SelectedMethod { get; private set; }
    public decimal CashReceived { get; private set; }
    public decimal CashChange { get; private set; }

    private void OnLanguageChanged(object? sender, System.EventArgs e) => ApplyLanguageLayout();

    private void ApplyLanguageLayout()
    {
        // Only Uyghur counts as right-to-left; a null service compares unequal and yields false.
        var rtl = _localization?.Current == UiLanguage.Uyghur;
        PaymentTitle.TextAlignment = rtl ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left;
        ApplySummaryRow(GrossSummaryRow, GrossSummaryTitle, GrossSummaryAmount, rtl);
        ApplySummaryRow(AdjustmentSummaryRow, AdjustmentSummaryTitle, AdjustmentSummaryAmount, rtl);
        ApplySummaryRow(NetSummaryRow, NetSummaryTitle, NetSummaryAmount, rtl);
    }

    private static void ApplySummaryRow(
        System.Windows.Controls.DockPanel panel,
        System.Windows.Controls.TextBlock title,
        System.Windows.Controls.TextBlock amount,
        bool rtl)
    {
        // Keep currency order independent from surrounding RTL flow.
        panel.FlowDirection = FlowDirection.LeftToRight;
        // The row itself stays LeftToRight, so right-to-left is imitated by swapping docks: the
        // amount sits at the left edge with 16 units of space after it and the title sits at the
        // right edge.
        if (rtl)
        {
            System.Windows.Controls.DockPanel.SetDock(amount, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Right);
            amount.TextAlignment = System.Windows.TextAlignment.Left;
            title.TextAlignment = System.Windows.TextAlignment.Right;
            amount.Margin = new System.Windows.Thickness(0, 0, 16, 0);
            return;
        }

        System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Left);
        System.Windows.Controls.DockPanel.SetDock(amount, System.Windows.Controls.Dock.Right);
        title.TextAlignment = System.Windows.TextAlignment.Left;
        amount.TextAlignment = System.Windows.TextAlignment.Right;
        amount.Margin = new System.Windows.Thickness(16, 0, 0, 0);
    }

    private void OnClosed(object? sender, System.EventArgs e)
    {
        // The service keeps a reference to this handler until it is removed, so the window must
        // unsubscribe when it closes.
        if (_localization != null) _localization.LanguageChanged -= OnLanguageChanged;
    }

    private void OnCash(object sender, RoutedEventArgs e)
    {
        var cashWindow = new CashPaymentWindow(_viewModel.NetTotal) { Owner = this };
        // Cancelling the cash dialog leaves this checkout dialog open and the selected method
        // unchanged.
        if (cashWindow.ShowDialog() != true) return;
        CashReceived = cashWindow.CashReceived;
        CashChange = cashWindow.CashChange;
        Select(CheckoutPaymentMethod.Cash);
    }

    private void OnWechat(object sender, RoutedEventArgs e) => Select(CheckoutPaymentMethod.WeChat);

    private void OnCombined(object sender, RoutedEventArgs e) => Select(CheckoutPaymentMethod.CashAndCredit);

    private void OnCreditRepayment(object sender, RoutedEventArgs e) => Select(CheckoutPaymentMethod.CreditRepayment);

    private void Select(CheckoutPaymentMethod method)
    {
        SelectedMethod = method;
        // Setting DialogResult closes the modal dialog; SelectedMethod is meaningful only when
        // ShowDialog returned true.
        DialogResult = true;
    }

    /// <summary>
    /// The adjustment goes to the shared view model, whose NetTotal the net amount row is bound to.
    /// </summary>
    private void OnApplyAdjustment(object sender, RoutedEventArgs e) => _adjustment.TryApply(_viewModel);

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
