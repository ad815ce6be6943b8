/*
 * Formats the price shown on a product card. The cashier view model and a cached goods item arrive
 * as the first two bound values; if either is missing the result is empty text. Works one way
 * only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public sealed class ProductCardPriceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            CashierViewModel cashier = values != null && values.Length > 0 ? values[0] as CashierViewModel : null;
            CachedGoods goods = values != null && values.Length > 1 ? values[1] as CachedGoods : null;
            if (cashier == null || goods == null)
            {
                return string.Empty;
            }

            // In box sale mode the amount is the cashier's effective unit price, but the per-box
            // suffix appears only for goods with a real box. Whole amounts drop the decimals: 12
            // shows as ¥12, 12.5 as ¥12.50.
            decimal amount = cashier.IsBoxSaleMode ? cashier.EffectiveUnitPrice(goods) : goods.SellingPrice;
            bool isBoxMode = cashier.IsBoxSaleMode && goods.IsBoxable && goods.BoxQty > 1 && goods.BoxPrice > 0;
            string amountText = amount == decimal.Truncate(amount)
                ? amount.ToString("0", CultureInfo.InvariantCulture)
                : amount.ToString("0.00", CultureInfo.InvariantCulture);
            return "¥" + amountText + (isBoxMode ? "/" + UiLocalizationService.TranslateCurrent("箱") : string.Empty);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
