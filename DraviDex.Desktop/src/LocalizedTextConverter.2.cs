using System;
using System.Globalization;
using System.Windows.Data;

namespace DraviDex.Desktop
{
    // Translates the bound text into the current UI language. A string
    // ConverterParameter is used as a format for the value first, and the
    // formatted text is then translated.
    public sealed class LocalizedTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value == null ? string.Empty : value.ToString();
            var format = parameter as string;
            if (!string.IsNullOrEmpty(format))
            {
                // Formatting happens before translation, so the text looked up includes the
                // formatted value.
                text = string.Format(culture ?? CultureInfo.CurrentCulture, format, value);
            }

            return UiLocalizationService.TranslateCurrent(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way only. Two-way bindings through it fail on write-back.
            throw new NotSupportedException();
        }
    }
}
