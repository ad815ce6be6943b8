/*
 * Immutable result pairing a scan kind with the trimmed barcode text that produced it.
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
