/*
 * Prints a return and refund slip through the raster path rather than GBK text. BuildLines turns
 * the return data into labelled text lines. EscPosRasterTextRenderer draws those lines into an
 * ESC/POS image job without a drawer pulse. The injected IRawPrinter then sends the bytes to the
 * configured receipt printer. Failures while building or printing come back as an unsuccessful
 * RawPrinterResult carrying the exception message, and only null arguments throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosReturnReceiptPrintService
    {
        private readonly IRawPrinter _printer;

        /// <summary>
        /// The default constructor prints through WindowsRawPrinter; the other overload accepts any
        /// IRawPrinter.
        /// </summary>
        public EscPosReturnReceiptPrintService()
            : this(new WindowsRawPrinter())
        {
        }

        public EscPosReturnReceiptPrintService(IRawPrinter printer)
        {
            _printer = printer ?? throw new ArgumentNullException("printer");
        }

        public RawPrinterResult Print(PrinterPreferences preferences, ReturnReceiptPrintData receipt)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            if (receipt == null) throw new ArgumentNullException("receipt");
            // A missing printer name is reported as a failed result, not an exception.
            if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");

            try
            {
                byte[] bytes = EscPosRasterTextRenderer.Build(BuildLines(receipt), preferences.PaperSize, false);
                return _printer.Print(preferences.ReceiptPrinterName, bytes);
            }
            catch (Exception ex)
            {
                return new RawPrinterResult(false, 0, 0, ex.Message);
            }
        }

        /// <summary>
        /// Lines use a "label: value" form so that, in the renderer, a value containing
        /// Arabic-script text is split off and drawn right-to-left beside its label. Refund
        /// breakdown lines appear only for positive amounts. Labelled lines such as the return
        /// number are always added, even when the value is empty, because the label keeps them
        /// non-blank.
        /// </summary>
        internal static IReadOnlyList<RasterTextLine> BuildLines(ReturnReceiptPrintData receipt)
        {
            var lines = new List<RasterTextLine>();
            Add(lines, receipt.CompanyName, true, true);
            Add(lines, "退货退款凭证", true, true);
            // Separators are a fixed 32 dashes, so their printed width depends on the font rather
            // than on the paper size.
            Add(lines, "--------------------------------", false, false);
            Add(lines, "退货号: " + Text(receipt.ReturnNumber), false, false);
            Add(lines, "原订单: " + Text(receipt.OrderNumber), false, false);
            Add(lines, "时间: " + Text(receipt.DateTimeText), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.CustomerName)) Add(lines, "客户: " + receipt.CustomerName.Trim(), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.Reason)) Add(lines, "原因: " + receipt.Reason.Trim(), false, false);
            Add(lines, "--------------------------------", false, false);
            foreach (var item in receipt.Items ?? new List<ReturnReceiptPrintLine>())
            {
                if (item == null) continue;
                Add(lines, item.Name, false, false);
                Add(lines, "  ×" + Text(item.QuantityText) + " " + Text(item.Unit) + "  " + Money(item.UnitPrice), false, false);
                Add(lines, "  退款: " + Money(item.RefundAmount), false, false);
            }
            Add(lines, "--------------------------------", false, false);
            Add(lines, "退款合计: " + Money(receipt.RefundTotal), true, false);
            if (receipt.RefundCash > 0) Add(lines, "现金退: " + Money(receipt.RefundCash), false, false);
            if (receipt.RefundOnline > 0) Add(lines, "原路退款: " + Money(receipt.RefundOnline), false, false);
            if (receipt.RefundBalance > 0) Add(lines, "赊账额度恢复: " + Money(receipt.RefundBalance), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.RefundStatus)) Add(lines, "退款状态: " + receipt.RefundStatus.Trim(), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.SignatureReference)) Add(lines, "顾客签字: 已签署 " + receipt.SignatureReference.Trim(), false, false);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "请妥善保管本凭证", true, true);
            Add(lines, "本单由 示例软件 进销存 提供技术支持", false, true);
            Add(lines, "电话/微信: 400-000-0000 | pos-vendor.example", false, true);
            return lines;
        }

        /// <summary>
        /// Blank text is dropped here, and the renderer drops blank lines again.
        /// </summary>
        private static void Add(List<RasterTextLine> lines, string text, bool bold, bool centered)
        {
            if (!string.IsNullOrWhiteSpace(text)) lines.Add(new RasterTextLine(text.Trim(), bold, centered));
        }

        private static string Money(decimal value)
        {
            return "￥" + value.ToString("0.00", CultureInfo.InvariantCulture);
        }
        private static string Text(string value) { return value ?? string.Empty; }
    }
}
