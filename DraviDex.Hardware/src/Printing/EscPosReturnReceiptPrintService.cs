/*
 * Prints a return/refund slip. BuildLines turns the return data into styled text lines, the raster
 * renderer turns them into image bytes without a drawer pulse, and the injected IRawPrinter sends
 * them to the configured receipt printer. Print reports every outcome through RawPrinterResult and
 * only throws for null arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosReturnReceiptPrintService
    {
        private readonly IRawPrinter _printer;
        public EscPosReturnReceiptPrintService() : this(new WindowsRawPrinter()) { }
        /// <summary>
        /// The printer is required. The parameterless constructor supplies a WindowsRawPrinter.
        /// </summary>
        public EscPosReturnReceiptPrintService(IRawPrinter printer) { _printer = printer ?? throw new ArgumentNullException("printer"); }
        public RawPrinterResult Print(PrinterPreferences preferences, ReturnReceiptPrintData receipt)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            if (receipt == null) throw new ArgumentNullException("receipt");
            // With no printer configured, returns a failed result without rendering anything.
            if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName)) return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
            try
            {
                byte[] bytes = EscPosRasterTextRenderer.Build(BuildLines(receipt), preferences.PaperSize, false);
                return _printer.Print(preferences.ReceiptPrinterName, bytes);
            }
            catch (Exception ex) { return new RawPrinterResult(false, 0, 0, ex.Message); }
        }
        /// <summary>
        /// The return number, original order and time rows always print, even with null values. The
        /// customer, reason, refund breakdown, status and signature rows appear only when present
        /// or positive.
        /// </summary>
        internal static IReadOnlyList<RasterTextLine> BuildLines(ReturnReceiptPrintData receipt)
        {
            List<RasterTextLine> lines = new List<RasterTextLine>();
            Add(lines, receipt.CompanyName, true, true);
            if (!string.IsNullOrWhiteSpace(receipt.CompanyPhone)) Add(lines, "电话: " + receipt.CompanyPhone.Trim(), false, true);
            Add(lines, receipt.CompanyAddress, false, true);
            Add(lines, "退货退款凭证", true, true);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "退货号: " + Text(receipt.ReturnNumber), false, false);
            Add(lines, "原订单: " + Text(receipt.OrderNumber), false, false);
            Add(lines, "时间: " + Text(receipt.DateTimeText), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.CustomerName)) Add(lines, "客户: " + receipt.CustomerName.Trim(), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.Reason)) Add(lines, "原因: " + receipt.Reason.Trim(), false, false);
            Add(lines, "--------------------------------", false, false);
            // A null Items collection prints no item rows, and null entries are skipped. Each item
            // yields a name row, a quantity-unit-price row and a refund row.
            foreach (ReturnReceiptPrintLine item in receipt.Items ?? new List<ReturnReceiptPrintLine>())
            {
                if (item == null) continue;
                Add(lines, item.Name, false, false);
                Add(lines, "  ×" + Text(item.QuantityText) + " " + Text(item.Unit) + "  " + Money(item.UnitPrice), false, false);
                Add(lines, "  退款: " + Money(item.RefundAmount), false, false);
            }
            Add(lines, "--------------------------------", false, false);
            Add(lines, "退款合计: " + Money(receipt.RefundTotal), true, false);
            // Each refund channel row appears only for a positive amount, while the bold total
            // always prints.
            if (receipt.RefundCash > 0) Add(lines, "现金退: " + Money(receipt.RefundCash), false, false);
            if (receipt.RefundOnline > 0) Add(lines, "原路退款: " + Money(receipt.RefundOnline), false, false);
            if (receipt.RefundBalance > 0) Add(lines, "赊账额度恢复: " + Money(receipt.RefundBalance), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.RefundStatus)) Add(lines, "退款状态: " + receipt.RefundStatus.Trim(), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.SignatureReference)) Add(lines, "顾客签字: 已签署 " + receipt.SignatureReference.Trim(), false, false);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "请妥善保管本凭证", true, true);
            Add(lines, "本单由 Lumen 进销存 提供技术支持", false, true);
            Add(lines, "电话/微信: 13800000000 | support.example", false, true);
            return lines;
        }
        /// <summary>
        /// Discards null or whitespace text and trims what it keeps.
        /// </summary>
        private static void Add(List<RasterTextLine> lines, string text, bool bold, bool centered) { if (!string.IsNullOrWhiteSpace(text)) lines.Add(new RasterTextLine(text.Trim(), bold, centered)); }
        /// <summary>
        /// Invariant culture fixes the dot decimal separator, so 3.5 prints as ￥3.50.
        /// </summary>
        private static string Money(decimal value) { return "￥" + value.ToString("0.00", CultureInfo.InvariantCulture); }
        private static string Text(string value) { return value ?? string.Empty; }
    }
}
