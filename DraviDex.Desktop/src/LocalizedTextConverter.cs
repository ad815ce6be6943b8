/*
 * One-way binding converter that optionally formats the bound value with the string parameter,
 * then translates the text.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DraviDex.Desktop
{
    public sealed class LocalizedTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value == null ? string.Empty : value.ToString();
            // For example, parameter "共 {0} 件" with value 3 gives "共 3 件" before translation.
            // Without a parameter, the value's ToString is used, and null becomes an empty string.
            if (parameter is string format && !string.IsNullOrEmpty(format))
            {
                text = string.Format(culture ?? CultureInfo.CurrentCulture, format, value);
            }
            return UiLocalizationService.TranslateCurrent(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
