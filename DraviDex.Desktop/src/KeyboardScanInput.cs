/*
 * Keyboard helpers. Enter is the only submit key, and quantity text is parsed with invariant
 * culture and rejected if it is negative.
 */
using System;
using System.Globalization;
using System.Windows.Input;

namespace DraviDex.Desktop
{
    public static class KeyboardScanInput
    {
        public static bool IsSubmitKey(Key key)
        {
            return key == Key.Enter;
        }

        public static bool TryParseQuantity(string value, out decimal quantity)
        {
            // Null becomes empty and fails. "1.5" parses, "1,000" parses as 1000, and "-2" is
            // rejected, while 0 passes.
            return decimal.TryParse(
                       (value ?? string.Empty).Trim(),
                       NumberStyles.Number,
                       CultureInfo.InvariantCulture,
                       out quantity)
                   && quantity >= 0m;
        }
    }
}
