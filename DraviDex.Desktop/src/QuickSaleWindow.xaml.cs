/*
 * Dialog for ringing up one item without a barcode. The cashier types or picks a name, enters a
 * unit price and quantity through the touch input controls, and chooses a unit. UpdatePreview
 * shows the rounded subtotal and formula on every change. OnAdd validates the same inputs before
 * handing them to the shared CashierViewModel. The dialog closes with true only when the view
 * model accepts the item. Enter in a text box adds the item, and Escape cancels.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraviDex.Desktop.Controls;

namespace DraviDex.Desktop
{
    public partial class QuickSaleWindow : Window
    {
        private readonly CashierViewModel _viewModel;

        public QuickSaleWindow(CashierViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            // Quantity starts at 1, and a cleared quantity also counts as 1 (see
            // TryParseQuantityOrDefault).
            QuantityInput.Value = "1";
            // The default name, focus and selection are set on Loaded, once the window is shown,
            // so the cashier can type straight over the default name.
            Loaded += (_, __) =>
            {
                NameBox.Text = UiLocalizationService.TranslateCurrent("无码商品");
                NameBox.Focus();
                NameBox.SelectAll();
                UpdatePreview();
            };
            PreviewKeyDown += OnWindowPreviewKeyDown;
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            if (!TryParsePositive(PriceInput.Value, out var price))
            {
                LocalizedMessageBox.Show(this, "请点击单价区域，用触摸键盘输入正确的商品单价。", "无码销售", MessageBoxButton.OK, MessageBoxImage.Warning);
                PriceInput.Focus();
                return;
            }

            if (!TryParseQuantityOrDefault(QuantityInput.Value, out var quantity))
            {
                LocalizedMessageBox.Show(this, "请点击数量区域，用触摸键盘输入正确的商品数量。", "无码销售", MessageBoxButton.OK, MessageBoxImage.Warning);
                QuantityInput.Focus();
                return;
            }

            var unit = SelectedUnit();
            if (_viewModel.AddQuickSale(NameBox.Text, price, quantity, unit))
            {
                DialogResult = true;
                return;
            }

            // The view model declined the item, so its current StatusText is shown as the message
            // and the dialog stays open.
            LocalizedMessageBox.Show(this, _viewModel.StatusText, "无码销售", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnQuickName(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                NameBox.Text = UiLocalizationService.TranslateCurrent(button.Tag as string ?? string.Empty);
                NameBox.CaretIndex = NameBox.Text.Length;
                UpdatePreview();
            }
        }

        private void OnQuantityPreset(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                QuantityInput.Value = button.Tag as string ?? string.Empty;
                UpdatePreview();
            }
        }

        private void OnAmountChanged(object sender, EventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Preview updates can arrive before the named preview elements exist, so the method
            // returns early while SubtotalText is still null.
            if (SubtotalText == null)
            {
                return;
            }
            PreviewName.Text = string.IsNullOrWhiteSpace(NameBox.Text) ? UiLocalizationService.TranslateCurrent("未填写商品名称") : NameBox.Text.Trim();
            var priceValid = TryParsePositive(PriceInput.Value, out var price);
            var quantityValid = TryParseQuantityOrDefault(QuantityInput.Value, out var quantity);
            // Example: price 0.5 and quantity 0.25 give 0.125, which rounds away from zero to
            // 0.13. Any invalid input shows 0.00.
            var subtotal = priceValid && quantityValid ? decimal.Round(price * quantity, 2, MidpointRounding.AwayFromZero) : 0m;
            SubtotalText.Text = "￥" + subtotal.ToString("0.00");
            FormulaText.Text = priceValid && quantityValid
                ? "￥" + price.ToString("0.##") + " × " + quantity.ToString("0.###") + " " + UiLocalizationService.TranslateCurrent(SelectedUnit())
                : UiLocalizationService.TranslateCurrent("请输入单价，数量未填写时默认 1");
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }

            // Enter is intercepted only while a text box has focus; elsewhere the key is left to
            // the focused control.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is TextBox)
            {
                e.Handled = true;
                OnAdd(sender, new RoutedEventArgs());
            }
        }

        private string SelectedUnit()
        {
            // Falls back to the default unit when nothing is selected or the item content is not a
            // string.
            return UiLocalizationService.TranslateCurrent((UnitList.SelectedItem as ListBoxItem)?.Content as string ?? "件");
        }

        private static bool TryParsePositive(string text, out decimal value)
        {
            // Parses with the current culture and rejects zero and negative values, so "0" or "-1"
            // fail.
            return decimal.TryParse((text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value) && value > 0m;
        }

        private static bool TryParseQuantityOrDefault(string text, out decimal value)
        {
            // A blank quantity means one item; text that is not blank must still be positive.
            if (string.IsNullOrWhiteSpace(text))
            {
                value = 1m;
                return true;
            }
            return TryParsePositive(text, out value);
        }
    }
}
