/*
 * Classifies a scanned code as invalid, regular, or a scale-weight code.
 */
namespace DraviDex.Hardware.Scanning
{
    public enum ScanKind
    {
        Invalid,
        Regular,
        ScaleWeight
    }
}
