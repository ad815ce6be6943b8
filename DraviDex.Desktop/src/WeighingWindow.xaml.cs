/*
 * Modal dialog that prices one loose item by weight. The weight and amount inputs are kept in step
 * through WeighingCalculator. The scale is read, tared or zeroed through delegates the caller
 * supplies, and the final weight goes to the caller's add delegate. Scale reads, whether automatic
 * on Loaded or from the button, all go through ReadScaleAsync. The window closes with DialogResult
 * true only when that delegate accepts the weight.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DraviDex.Data;
using DraviDex.Hardware;

namespace DraviDex.Desktop
{
    public partial class WeighingWindow : Window
    {
        private readonly CachedGoods _goods;
        /// <summary>
        /// Returns a weight reading, shown to three decimals in ReadScaleAsync; when null, reads
        /// only report that the service is unavailable.
        /// </summary>
        private readonly Func<Task<decimal>> _readScale;
        /// <summary>
        /// Gets the goods and the parsed weight; returning false keeps the dialog open with a
        /// validation message.
        /// </summary>
        private readonly Func<CachedGoods, decimal, bool> _add;
        /// <summary>
        /// Optional commands; when null, the matching button only reports that control is
        /// unavailable.
        /// </summary>
        private readonly Func<Task> _tare;
        private readonly Func<Task> _zero;
        private readonly bool _autoReadScale;

        public WeighingWindow(CachedGoods goods, decimal unitPrice, Func<Task<decimal>> readScale, Func<CachedGoods, decimal, bool> add, Func<Task> tare = null, Func<Task> zero = null, bool autoReadScale = false)
        {
            InitializeComponent();
            _goods = goods ?? throw new ArgumentNullException(nameof(goods));
            _unitPrice = unitPrice;
            _readScale = readScale;
            _add = add ?? throw new ArgumentNullException(nameof(add));
            _tare = tare;
            _zero = zero;
            _autoReadScale = autoReadScale;
            ProductTitle.Text = goods.Name;
            UiLocalizationService.SetText(PriceText, "单价 ￥" + unitPrice.ToString("0.00") + " / " + goods.Unit);
            // The 0.### format drops trailing zeros, so a stock of 2.500 shows as 2.5.
            UiLocalizationService.SetText(StockText, "可售库存 " + goods.Stock.ToString("0.###") + " " + goods.Unit);
            Loaded += OnLoaded;
        }

        private readonly decimal _unitPrice;
        /// <summary>
        /// Set while one handler writes the other input; if that write raises the other field's
        /// ValueChanged, that handler returns at once, so weight and amount don't keep rewriting
        /// each other.
        /// </summary>
        private bool _syncingValues;

        private void OnWeightChanged(object sender, EventArgs e)
        {
            if (_syncingValues)
            {
                return;
            }

            // Empty or unparsable text leaves the amount and status as they were.
            if (!TryParse(WeightInput.Value, out var weight))
            {
                return;
            }

            _syncingValues = true;
            try
            {
                // Amounts show two decimals and weights three, so a computed amount of 12.3456
                // displays as 12.35.
                AmountInput.Value = WeighingCalculator
                    .AmountFromWeight(weight, _unitPrice)
                    .ToString("0.00");
            }
            finally
            {
                _syncingValues = false;
            }

            UpdateCalculationStatus(weight);
        }

        private void OnAmountChanged(object sender, EventArgs e)
        {
            if (_syncingValues)
            {
                return;
            }

            if (!TryParse(AmountInput.Value, out var amount))
            {
                return;
            }

            _syncingValues = true;
            try
            {
                WeightInput.Value = WeighingCalculator
                    .WeightFromAmount(amount, _unitPrice)
                    .ToString("0.000");
            }
            finally
            {
                _syncingValues = false;
            }

            // The status uses the unrounded computed weight, not the three-decimal text just
            // written.
            UpdateCalculationStatus(WeighingCalculator.WeightFromAmount(amount, _unitPrice));
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            WeightInput.Focus();
            if (_autoReadScale)
            {
                await ReadScaleAsync();
            }
        }

        private async void OnReadScale(object sender, RoutedEventArgs e)
        {
            await ReadScaleAsync();
        }

        private async Task ReadScaleAsync()
        {
            if (_readScale == null)
            {
                UiLocalizationService.SetText(StatusText, "电子秤读取服务不可用。");
                return;
            }

            // Both buttons stay disabled during the await so reads can't overlap and Add can't
            // commit a weight about to be replaced; finally re-enables them even after a failure.
            ReadScaleButton.IsEnabled = false;
            AddButton.IsEnabled = false;
            UiLocalizationService.SetText(StatusText, "正在读取稳定重量...");
            try
            {
                var weight = await _readScale();
                WeightInput.Value = weight.ToString("0.000");
                // Called directly so the amount is recomputed from the reading; the success
                // message then replaces the calculation status.
                OnWeightChanged(WeightInput, EventArgs.Empty);
                UiLocalizationService.SetText(StatusText, "电子秤读取成功。");
            }
            catch (Exception ex)
            {
                // Any exception from the delegate is shown by its message, and the weight field
                // keeps its previous value.
                UiLocalizationService.SetText(StatusText, "读取失败：" + ex.Message);
            }
            finally
            {
                ReadScaleButton.IsEnabled = true;
                AddButton.IsEnabled = true;
            }
        }

        private async void OnTare(object sender, RoutedEventArgs e)
        {
            await SendScaleCommandAsync(_tare, "去皮");
        }

        private async void OnZero(object sender, RoutedEventArgs e)
        {
            await SendScaleCommandAsync(_zero, "置零");
        }

        /// <summary>
        /// Shared by tare and zero, with name inserted into the status messages; the weight field
        /// is reset to 0.000 only after the command succeeds.
        /// </summary>
        private async Task SendScaleCommandAsync(Func<Task> command, string name)
        {
            if (command == null)
            {
                UiLocalizationService.SetText(StatusText, "电子秤控制服务不可用。");
                return;
            }

            UiLocalizationService.SetText(StatusText, "正在发送" + name + "命令...");
            try
            {
                await command();
                UiLocalizationService.SetText(StatusText, name + "命令已发送。");
                WeightInput.Value = "0.000";
            }
            catch (Exception ex)
            {
                UiLocalizationService.SetText(StatusText, name + "失败：" + ex.Message);
            }
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // Null becomes empty, which fails both parses. No range check is made here, so a zero
            // or negative weight goes to _add.
            var raw = (WeightInput.Value ?? string.Empty).Trim();
            if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var value) &&
                !decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                UiLocalizationService.SetText(StatusText, "请输入有效重量。");
                return;
            }

            if (_add(_goods, value))
            {
                // Setting DialogResult closes the window and is valid only when it was opened with
                // ShowDialog.
                DialogResult = true;
                return;
            }

            UiLocalizationService.SetText(StatusText, "重量未通过库存或价格校验。");
        }

        private void UpdateCalculationStatus(decimal weight)
        {
            var amount = WeighingCalculator.AmountFromWeight(weight, _unitPrice);
            UiLocalizationService.SetText(StatusText,
                string.Format("按单价 ¥{0} 计算：{1} kg = ￥{2}",
                    _unitPrice.ToString("0.00"),
                    weight.ToString("0.000"),
                    amount.ToString("0.00")));
        }

        /// <summary>
        /// Tries the current culture without group separators, then the invariant one;
        /// NumberStyles.Number allows surrounding spaces, a leading sign and group separators, so
        /// " -1,000.5 " parses under the invariant culture.
        /// </summary>
        private static bool TryParse(string raw, out decimal value)
        {
            var text = (raw ?? string.Empty).Trim();
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value) ||
                   decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
