/*
 * Backs the cash payment dialog. The view model keeps the received amount as typed text, parses it
 * into a decimal, and derives the change and whether payment can be confirmed. The window turns
 * the quick-add and exact-amount buttons into calls on that model. Typing and buttons both go
 * through ReceivedText, so parsing and the error text are always updated the same way. After the
 * dialog closes with true, callers read CashReceived and CashChange.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DraviDex.Desktop
{
public sealed class CashPaymentViewModel : ObservableObject
{
    private decimal _receivedAmount;
    private string _receivedText = string.Empty;
    private string _errorText = string.Empty;

    public CashPaymentViewModel(decimal amountDue)
    {
        // A negative amount due is clamped to zero, which makes confirming possible with nothing
        // received.
        AmountDue = Math.Max(0, amountDue);
    }

    public decimal AmountDue { get; }

    public string AmountDueText => "￥" + AmountDue.ToString("0.00");

    public string ReceivedText
    {
        get { return _receivedText; }
        set
        {
            // Text that is unchanged returns early without reparsing. Null becomes empty, which
            // fails to parse and shows the input error.
            if (!SetProperty(ref _receivedText, value ?? string.Empty)) return;
            ParseReceived();
        }
    }

    public decimal ReceivedAmount
    {
        get { return _receivedAmount; }
        private set
        {
            // ChangeAmount, ChangeText and CanConfirm are computed, so they are raised here or
            // their bindings would keep stale values.
            if (SetProperty(ref _receivedAmount, value))
            {
                OnPropertyChanged(nameof(ChangeAmount));
                OnPropertyChanged(nameof(ChangeText));
                OnPropertyChanged(nameof(CanConfirm));
            }
        }
    }

    public decimal ChangeAmount => Math.Max(0, ReceivedAmount - AmountDue);
    public string ChangeText => "￥" + ChangeAmount.ToString("0.00");
    public bool CanConfirm => ReceivedAmount >= AmountDue;

    public string ErrorText
    {
        get { return _errorText; }
        private set
        {
            SetProperty(ref _errorText, value);
        }
    }

    public void SetReceived(decimal amount)
    {
        ReceivedText = Math.Max(0, amount).ToString("0.00", CultureInfo.CurrentCulture);
    }

    public void SetExactAmount()
    {
        SetReceived(AmountDue);
    }

    public void AddReceived(decimal amount)
    {
        // Adds to the last parsed amount, not to the text. After invalid input that amount is 0,
        // so +20 then +5 gives 25.00 in the current culture's format.
        SetReceived(ReceivedAmount + Math.Max(0, amount));
    }

    private void ParseReceived()
    {
        decimal parsed;
        // Current culture is tried first, then invariant. A parse failure or a negative value both
        // zero the amount. Example: with 10 due, "12.5" gives received 12.5 and change 2.50, while
        // "8" gives change 0 and the shortfall message.
        if (!decimal.TryParse(ReceivedText, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed)
            && !decimal.TryParse(ReceivedText, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
            || parsed < 0)
        {
            ReceivedAmount = 0;
            ErrorText = "请输入正确的实收金额。";
            return;
        }

        ReceivedAmount = parsed;
        ErrorText = parsed >= AmountDue ? string.Empty : "实收金额不能少于应收金额。";
    }
}

public partial class CashPaymentWindow : Window
{
    private readonly CashPaymentViewModel _viewModel;

    public CashPaymentWindow(decimal amountDue)
    {
        InitializeComponent();
        _viewModel = new CashPaymentViewModel(amountDue);
        DataContext = _viewModel;
    }

    public decimal CashReceived => _viewModel.ReceivedAmount;
    public decimal CashChange => _viewModel.ChangeAmount;

    private void OnQuickAmount(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        decimal amount;
        if (button != null
            && decimal.TryParse(button.Tag as string, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
        {
            _viewModel.AddReceived(amount);
        }
    }

    private void OnExactAmount(object sender, RoutedEventArgs e)
    {
        _viewModel.SetExactAmount();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Checks the confirm rule again here. Setting DialogResult closes a window opened with
        // ShowDialog.
        if (!_viewModel.CanConfirm) return;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
}
