/*
 * Lays out a sales receipt as an ordered list of text lines and hands them to
 * EscPosRasterTextRenderer, which produces the printer bytes for the chosen paper size and adds
 * the cash-drawer command when asked. Each line is flagged bold, centred, both or neither. The
 * order is fixed: company header, title, order number and time, items, totals, optional customer
 * and payment lines, then a centred footer. Every line goes through Add, so a blank optional value
 * adds no line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosRasterReceiptBuilder
    {
        public byte[] Build(ReceiptPrintData receipt, ReceiptPaperSize paperSize, bool openCashDrawer)
        {
            if (receipt == null)
                throw new ArgumentNullException(nameof(receipt));
            return EscPosRasterTextRenderer.Build(BuildLines(receipt), paperSize, openCashDrawer);
        }

        private static IReadOnlyList<RasterTextLine> BuildLines(ReceiptPrintData receipt)
        {
            var lines = new List<RasterTextLine>();
            Add(lines, receipt.CompanyName, true, true);
            Add(lines, string.IsNullOrWhiteSpace(receipt.CompanyPhone) ? string.Empty : "电话: " + receipt.CompanyPhone.Trim(), false, true);
            Add(lines, receipt.CompanyAddress, false, true);
            Add(lines, "销售小票", true, true);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "单号: " + Text(receipt.OrderNumber), false, false);
            Add(lines, "时间: " + Text(receipt.DateTimeText), false, false);
            Add(lines, "--------------------------------", false, false);
            // A null Items collection prints no item rows, and null entries inside it are skipped.
            // Each item yields three lines: its name, its quantity with unit price, and its
            // subtotal.
            foreach (var item in receipt.Items ?? new List<ReceiptPrintLine>())
            {
                if (item == null)
                    continue;
                Add(lines, item.Name, false, false);
                Add(lines, "  ×" + item.QuantityText + "  " + Money(item.UnitPrice), false, false);
                Add(lines, "  小计: " + Money(item.Subtotal), false, false);
            }
            Add(lines, "--------------------------------", false, false);
            Add(lines, "小计: " + Money(receipt.Subtotal), false, false);
            if (receipt.Discount > 0)
                Add(lines, "折扣: -" + Money(receipt.Discount), false, false);
            // RoundOff prints with its sign inverted: 0.30 prints as minus ￥0.30 and -0.30 as plus
            // ￥0.30. Zero omits the line.
            if (receipt.RoundOff != 0)
            {
                var sign = receipt.RoundOff > 0 ? "-" : "+";
                Add(lines, "抹零: " + sign + Money(Math.Abs(receipt.RoundOff)), false, false);
            }
            Add(lines, "--------------------------------", false, false);
            Add(lines, "合计: " + Money(receipt.Total), true, false);
            if (!string.IsNullOrWhiteSpace(receipt.CustomerName))
                Add(lines, "客户: " + receipt.CustomerName.Trim(), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.CustomerPhone))
                Add(lines, "电话: " + receipt.CustomerPhone.Trim(), false, false);
            if (!string.IsNullOrWhiteSpace(receipt.PaymentMethod))
                Add(lines, "支付: " + receipt.PaymentMethod.Trim(), false, false);
            Add(lines, "谢谢惠顾！", true, true);
            Add(lines, "本单由 Brightway 进销存 提供技术支持", false, true);
            Add(lines, "电话/微信: 10000000000 | pos-support.example", false, true);
            return lines;
        }

        /// <summary>
        /// Null or whitespace-only text adds nothing, which is why callers pass string.Empty to
        /// drop a line. Text that is kept is trimmed at both ends.
        /// </summary>
        private static void Add(List<RasterTextLine> lines, string? text, bool bold, bool centered)
        {
            if (!string.IsNullOrWhiteSpace(text))
                lines.Add(new RasterTextLine(text!.Trim(), bold, centered));
        }

        /// <summary>
        /// Formats with two decimals and the invariant culture, so the separator is always a dot;
        /// 12.5 becomes ￥12.50.
        /// </summary>
        private static string Money(decimal value)
        {
            return "￥" + value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Text(string? value)
        {
            return value ?? string.Empty;
        }
    }
}
