/*
 * Sorts a scanned code into three kinds: Invalid when it is blank, ScaleWeight when it is exactly
 * 13 digits starting with 49, and Regular otherwise. The value returned is trimmed.
 */
namespace DraviDex.Hardware.Scanning
{
    public static class BarcodeClassifier
    {
        public static BarcodeClassification Classify(string raw)
        {
            var value = (raw ?? string.Empty).Trim();
            if (value.Length == 0)
                return new BarcodeClassification(ScanKind.Invalid, string.Empty);
            // Any non-digit, such as a letter or a hyphen, makes the code Regular at once.
            foreach (var character in value)
                if (!char.IsDigit(character))
                    return new BarcodeClassification(ScanKind.Regular, value);
            if (value.Length != 13 || !value.StartsWith("49", System.StringComparison.Ordinal))
                return new BarcodeClassification(ScanKind.Regular, value);
            return new BarcodeClassification(ScanKind.ScaleWeight, value);
        }
    }
}
