/*
 * Prints a shift summary by trying the text builder first. When that builder throws
 * NotSupportedException, it falls back to the raster builder. Any other build failure, or a
 * failure in the raster builder, becomes a failed RawPrinterResult carrying the exception message.
 * Exceptions from the printer call itself are not caught here.
 */
using System;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosShiftPrintService
    {
        private readonly IRawPrinter _printer;
        private readonly EscPosShiftReceiptBuilder _builder;
        private readonly EscPosRasterShiftReceiptBuilder _rasterBuilder;

        public EscPosShiftPrintService()
            : this(new WindowsRawPrinter(), new EscPosShiftReceiptBuilder(), new EscPosRasterShiftReceiptBuilder())
        {
        }

        public EscPosShiftPrintService(IRawPrinter printer, EscPosShiftReceiptBuilder builder, EscPosRasterShiftReceiptBuilder rasterBuilder)
        {
            _printer = printer ?? throw new ArgumentNullException("printer");
            _builder = builder ?? throw new ArgumentNullException("builder");
            _rasterBuilder = rasterBuilder ?? throw new ArgumentNullException("rasterBuilder");
        }

        public RawPrinterResult Print(PrinterPreferences preferences, ShiftReceiptPrintData receipt)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
            byte[] bytes;
            // Only NotSupportedException leads to the raster fallback; every other exception from
            // the text builder goes to the last handler.
            try { bytes = _builder.Build(receipt, preferences.PaperSize); }
            catch (NotSupportedException)
            {
                try { bytes = _rasterBuilder.Build(receipt, preferences.PaperSize); }
                catch (Exception ex) { return new RawPrinterResult(false, 0, 0, ex.Message); }
            }
            catch (Exception ex) { return new RawPrinterResult(false, 0, 0, ex.Message); }
            return _printer.Print(preferences.ReceiptPrinterName, bytes);
        }
    }
}
