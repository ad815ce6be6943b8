/*
 * Declares receipt paper sizes and a contract that sends raw bytes to a named printer.
 */
namespace DraviDex.Hardware.Printing
{
    public enum ReceiptPaperSize
    {
        Mm58 = 58,
        Mm80 = 80,
    }

    public interface IRawPrinter
    {
        RawPrinterResult Print(string printerName, byte[] payload);
    }
}
