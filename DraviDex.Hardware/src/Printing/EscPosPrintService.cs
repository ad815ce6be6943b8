/*
 * Prints receipts as raw ESC/POS bytes to the printer named in the preferences, and sends the cash
 * drawer pulse. A missing printer name returns a failed result instead of throwing. Receipt bytes
 * come from the text builder, with the raster builder as fallback when the text builder throws
 * NotSupportedException.
 */
using System;
using System.Windows.Forms;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosPrintService
    {
        private readonly IRawPrinter _printer;
        private readonly EscPosReceiptBuilder _builder;
        private readonly EscPosRasterReceiptBuilder _rasterBuilder;

        public EscPosPrintService()
            : this(new WindowsRawPrinter(),new EscPosReceiptBuilder(),new EscPosRasterReceiptBuilder())
        {}

        public EscPosPrintService(IRawPrinter printer,EscPosReceiptBuilder builder,EscPosRasterReceiptBuilder rasterBuilder)
        {
            _printer=printer??throw new ArgumentNullException(nameof(printer));
            _builder=builder??throw new ArgumentNullException(nameof(builder));
            _rasterBuilder=rasterBuilder??throw new ArgumentNullException(nameof(rasterBuilder));
        }

        public RawPrinterResult Print(PrinterPreferences preferences,ReceiptPrintData receipt)
        {
            if(preferences==null)throw new ArgumentNullException(nameof(preferences));
            if(string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                return new RawPrinterResult(false,0,0,"尚未配置小票打印机。");

            // Runs before either builder, so both encode the receipt as it stands after this call.
            ReceiptContentPolicy.Apply(receipt,preferences);
            byte[] bytes;
            try{bytes=_builder.Build(receipt,preferences.PaperSize,preferences.OpenCashDrawer);}
            catch(NotSupportedException)
            {
                // The raster builder gets the same paper size and drawer flag, and its failure
                // message is returned like any other build error.
                try{bytes=_rasterBuilder.Build(receipt,preferences.PaperSize,preferences.OpenCashDrawer);}
                catch(Exception ex){return new RawPrinterResult(false,0,0,ex.Message);}
            }
            catch(Exception ex){return new RawPrinterResult(false,0,0,ex.Message);}

            // Printing errors are reported through the printer's own result and are not caught
            // here.
            return _printer.Print(preferences.ReceiptPrinterName,bytes);
        }

        public RawPrinterResult OpenCashDrawer(PrinterPreferences preferences)
        {
            if(preferences==null)throw new ArgumentNullException(nameof(preferences));
            if(string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                return new RawPrinterResult(false,0,0,"尚未配置小票打印机。");

            // Sends only the drawer pulse, with no receipt content.
            return _printer.Print(preferences.ReceiptPrinterName,_builder.CashDrawerPulse());
        }
    }
}
