/*
 * Turns shift-close receipt data into a printer payload and sends it to the configured receipt
 * printer through an IRawPrinter. The text builder is tried first. If it throws
 * NotSupportedException, the raster builder builds the same receipt instead. Any other build
 * failure becomes a failed RawPrinterResult rather than an exception.
 */
using System;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosShiftPrintService
    {
        private readonly IRawPrinter _printer;
        private readonly EscPosShiftReceiptBuilder _builder;
        private readonly EscPosRasterShiftReceiptBuilder _rasterBuilder;

        /// <summary>
        /// Wires the Windows spooler printer together with default instances of both builders.
        /// </summary>
        public EscPosShiftPrintService()
            : this(new WindowsRawPrinter(), new EscPosShiftReceiptBuilder(), new EscPosRasterShiftReceiptBuilder())
        {
        }

        public EscPosShiftPrintService(
            IRawPrinter printer,
            EscPosShiftReceiptBuilder builder,
            EscPosRasterShiftReceiptBuilder rasterBuilder)
        {
            _printer = printer ?? throw new ArgumentNullException("printer");
            _builder = builder ?? throw new ArgumentNullException("builder");
            _rasterBuilder = rasterBuilder ?? throw new ArgumentNullException("rasterBuilder");
        }

        /// <summary>
        /// Only a null preferences object throws. A blank printer name or a builder failure is
        /// returned as a failed result with zero bytes and no Win32 code. The printer is contacted
        /// only once a payload exists.
        /// </summary>
        public RawPrinterResult Print(PrinterPreferences preferences, ShiftReceiptPrintData receipt)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException("preferences");
            }

            if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
            {
                return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
            }

            byte[] payload;
            try
            {
                payload = _builder.Build(receipt, preferences.PaperSize);
            }
            catch (NotSupportedException)
            {
                // The text builder raises NotSupportedException for text GBK cannot encode, so the
                // raster builder gets the same receipt and paper size. Its failure is reported by
                // message, like any other build error.
                try
                {
                    payload = _rasterBuilder.Build(receipt, preferences.PaperSize);
                }
                catch (Exception rasterEx)
                {
                    return new RawPrinterResult(false, 0, 0, rasterEx.Message);
                }
            }
            catch (Exception ex)
            {
                return new RawPrinterResult(false, 0, 0, ex.Message);
            }

            return _printer.Print(preferences.ReceiptPrinterName, payload);
        }
    }
}
