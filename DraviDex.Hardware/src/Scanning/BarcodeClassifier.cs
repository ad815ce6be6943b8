/*
 * Sorts a raw scan into invalid, regular or weighed-item codes by its trimmed text alone: null or
 * blank input is invalid, and any non-digit character makes it regular.
 */
using System;

namespace DraviDex.Hardware.Scanning
{
    public static class BarcodeClassifier
    {
        public static BarcodeClassification Classify(string raw)
        {
            string value=(raw??string.Empty).Trim();
            if(value.Length==0)return new BarcodeClassification(ScanKind.Invalid,string.Empty);
            foreach(char c in value)if(!char.IsDigit(c))return new BarcodeClassification(ScanKind.Regular,value);
            // Only all-digit codes of exactly 13 characters that start with this prefix count as
            // weighed items.
            if(value.Length==13&&value.StartsWith("49",StringComparison.Ordinal))
                return new BarcodeClassification(ScanKind.ScaleWeight,value);
            return new BarcodeClassification(ScanKind.Regular,value);
        }
    }
}
