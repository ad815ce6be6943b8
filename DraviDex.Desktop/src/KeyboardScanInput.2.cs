/*
 * Keyboard entry helpers: only Return counts as submit. A quantity is trimmed and parsed in
 * invariant culture, so " 2.5 " gives 2.5, and negative values fail.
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
            return key == Key.Return;
        }

        public static bool TryParseQuantity(string value, out decimal quantity)
        {
            return decimal.TryParse((value ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out quantity)
                && quantity >= 0m;
        }
    }
}
