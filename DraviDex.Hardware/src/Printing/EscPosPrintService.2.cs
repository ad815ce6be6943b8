/*
 * Turns receipt data and printer preferences into an ESC/POS byte payload and sends it to the
 * named receipt printer. Print first tries the regular receipt builder and falls back to the
 * raster builder only when that builder throws NotSupportedException. Any other builder failure,
 * including one from the raster fallback, comes back as a failed result carrying the exception
 * message instead of being thrown. The raw printer is called only once a payload has been built.
 */
using System;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosPrintService
    {
        private readonly IRawPrinter _printer;
        private readonly EscPosReceiptBuilder _builder;
        private readonly EscPosRasterReceiptBuilder _rasterBuilder;

        /// <summary>
        /// The default wiring uses the Windows raw printer and both builders; the other constructor
        /// lets callers substitute each of them.
        /// </summary>
        public EscPosPrintService()
            : this(new WindowsRawPrinter(), new EscPosReceiptBuilder(), new EscPosRasterReceiptBuilder())
        {
        }

        public EscPosPrintService(
            IRawPrinter printer,
            EscPosReceiptBuilder builder,
            EscPosRasterReceiptBuilder rasterBuilder)
        {
            _printer = printer ?? throw new ArgumentNullException(nameof(printer));
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            _rasterBuilder = rasterBuilder ?? throw new ArgumentNullException(nameof(rasterBuilder));
        }

        public RawPrinterResult Print(PrinterPreferences preferences, ReceiptPrintData receipt)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            // A blank printer name returns a failed result with both counts at zero, before any
            // payload is built.
            if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
            byte[] payload;
            try
            {
                payload = _builder.Build(receipt, preferences.PaperSize, preferences.OpenCashDrawer);
            }
            catch (NotSupportedException)
            {
                try
                {
                    payload = _rasterBuilder.Build(receipt, preferences.PaperSize, preferences.OpenCashDrawer);
                }
                catch (Exception exception)
                {
                    return new RawPrinterResult(false, 0, 0, exception.Message);
                }
            }
            catch (Exception exception)
            {
                return new RawPrinterResult(false, 0, 0, exception.Message);
            }
            return _printer.Print(preferences.ReceiptPrinterName, payload);
        }
    }
}
