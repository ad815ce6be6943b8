/*
 * A modal dialog lets staff enter an order-wide discount and a round-off amount. It previews the
 * total adjustment and the net amount as they type. Both values are written back to the cashier
 * only when they parse and together stay within the amount left after the member discount. The
 * window builds its view model from the cashier and binds it as the data context. It closes with a
 * true dialog result only after TryApply succeeds, and Cancel closes with false and leaves the
 * cashier untouched.
 */
using System;
using System.Globalization;
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class OrderAdjustmentWindow : Window
    {
        private readonly CashierViewModel _cashier;
        private readonly OrderAdjustmentViewModel _viewModel;

        public OrderAdjustmentWindow(CashierViewModel cashier)
        {
            InitializeComponent();
            _cashier = cashier;
            _viewModel = new OrderAdjustmentViewModel(cashier);
            DataContext = _viewModel;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // On failure the dialog stays open, and the ErrorText set by TryApply appears in the
            // bound error line.
            if (_viewModel.TryApply(_cashier))
                DialogResult = true;
        }
    }

    public sealed class OrderAdjustmentViewModel : ObservableObject
    {
        private readonly decimal _grossTotal;
        private readonly decimal _memberDiscount;
        /// <summary>
        /// This is captured once at construction and clamped at zero, so a negative pre-adjustment
        /// net allows no adjustment at all; for example, a net of -3.00 gives a ceiling of 0.
        /// </summary>
        private readonly decimal _maximumAdjustment;
        private string _discountText;
        private string _roundOffText;
        private string _errorText;

        public OrderAdjustmentViewModel(CashierViewModel cashier)
        {
            _grossTotal = cashier.GrossTotal;
            _memberDiscount = cashier.MemberDiscount;
            _maximumAdjustment = Math.Max(0m, cashier.NetBeforeOrderAdjustment);
            // Existing adjustments are prefilled only when positive; a zero shows an empty box,
            // which TryParse reads back as 0.
            _discountText = cashier.Discount > 0m
                ? cashier.Discount.ToString("0.00")
                : string.Empty;
            _roundOffText = cashier.RoundOff > 0m
                ? cashier.RoundOff.ToString("0.00")
                : string.Empty;
        }

        public string GrossText => "¥" + _grossTotal.ToString("0.00");

        public string MemberDiscountText => _memberDiscount > 0m
            ? "-¥" + _memberDiscount.ToString("0.00")
            : "无会员优惠";

        public string DiscountText
        {
            get { return _discountText; }
            set
            {
                // Editing either field clears a stale error and raises change notices for both
                // computed previews, because those previews reparse the texts on every read.
                if (SetProperty(ref _discountText, value))
                {
                    ErrorText = string.Empty;
                    OnPropertyChanged(nameof(AdjustmentText));
                    OnPropertyChanged(nameof(NetText));
                }
            }
        }

        public string RoundOffText
        {
            get { return _roundOffText; }
            set
            {
                if (SetProperty(ref _roundOffText, value))
                {
                    ErrorText = string.Empty;
                    OnPropertyChanged(nameof(AdjustmentText));
                    OnPropertyChanged(nameof(NetText));
                }
            }
        }

        public string AdjustmentText
        {
            get
            {
                // The parse result is ignored here so the preview keeps updating mid-typing; an
                // entry decimal.TryParse rejects contributes 0, and the summed adjustment is
                // clamped at zero.
                decimal discount, roundOff;
                ParseValues(out discount, out roundOff);
                decimal total = Math.Max(0m, discount + roundOff);
                return total > 0m ? "-¥" + total.ToString("0.00") : "未调整";
            }
        }

        public string NetText
        {
            get
            {
                decimal discount, roundOff;
                ParseValues(out discount, out roundOff);
                // The net is the gross minus the member discount minus both entries, floored at
                // zero; for example, 100.00 - 5.00 - 10.00 - 0.50 shows ¥84.50.
                decimal net = Math.Max(0m, _grossTotal - _memberDiscount - discount - roundOff);
                return "¥" + net.ToString("0.00");
            }
        }

        public string ErrorText
        {
            get { return _errorText; }
            // HasError is computed from ErrorText, so it is re-announced only when the text
            // actually changes.
            private set { if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

        public bool TryApply(CashierViewModel cashier)
        {
            decimal discount, roundOff;
            // An empty field counts as 0, so this error means text that is not a number in the
            // current culture or is below zero.
            if (!ParseValues(out discount, out roundOff))
            {
                ErrorText = "请输入有效且不小于 0 的金额。";
                return false;
            }

            // For example, if the net before adjustment is 20.00, a discount of 15.00 plus a
            // round-off of 5.00 is accepted, while 15.00 plus 5.01 is refused.
            if (discount + roundOff > _maximumAdjustment)
            {
                ErrorText = "优惠与抹零合计不能超过商品应收金额。";
                return false;
            }

            // The cashier is written only after both checks pass, so a refused apply changes
            // nothing.
            cashier.Discount = discount;
            cashier.RoundOff = roundOff;
            return true;
        }

        private bool ParseValues(out decimal discount, out decimal roundOff)
        {
            // Both fields are parsed before the results are combined, so both out values are
            // always assigned.
            bool discountOk = TryParse(DiscountText, out discount);
            bool roundOffOk = TryParse(RoundOffText, out roundOff);
            return discountOk && roundOffOk;
        }

        private static bool TryParse(string text, out decimal value)
        {
            // Blank or whitespace-only text counts as a valid zero.
            if (string.IsNullOrWhiteSpace(text))
            {
                value = 0m;
                return true;
            }

            // Parsing uses the current culture with NumberStyles.Number, so group separators and
            // the local decimal mark are accepted; negative values parse but fail the final check.
            return decimal.TryParse(
                text.Trim(),
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out value) && value >= 0m;
        }
    }
}
