/*
 * Pairs a scan kind with the trimmed barcode text it was decided from.
 */
namespace DraviDex.Hardware.Scanning
{
    public sealed class BarcodeClassification
    {
        public BarcodeClassification(ScanKind kind, string value)
        {
            Kind = kind;
            Value = value;
        }

        public ScanKind Kind { get; }

        public string Value { get; }
    }
}
