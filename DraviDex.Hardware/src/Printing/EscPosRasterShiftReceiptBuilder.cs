/*
 * Builds the shift-close slip as an ordered list of styled text lines and passes them to the
 * raster renderer, which returns printer bytes. BuildLines sets the section order: header, shift
 * times, counts and payment totals, cash count and variance, then footer. Add drops any blank
 * line, so optional fields simply vanish from the slip.
 */
using System;
using System.Collections.Generic;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosRasterShiftReceiptBuilder
    {
        public byte[] Build(ShiftReceiptPrintData receipt, ReceiptPaperSize paperSize)
        {
            if (receipt == null) throw new ArgumentNullException("receipt");
            // Passing false means closing a shift never opens the cash drawer.
            return EscPosRasterTextRenderer.Build(BuildLines(receipt), paperSize, false);
        }

        private static IReadOnlyList<RasterTextLine> BuildLines(ShiftReceiptPrintData receipt)
        {
            List<RasterTextLine> lines = new List<RasterTextLine>();
            Add(lines, receipt.CompanyName, true, true);
            // An empty phone yields an empty string, which Add then discards, so no bare label is
            // printed.
            Add(lines, string.IsNullOrWhiteSpace(receipt.CompanyPhone) ? string.Empty : "电话: " + receipt.CompanyPhone.Trim(), false, true);
            Add(lines, receipt.CompanyAddress, false, true);
            Add(lines, "交班结账单", true, true);
            Add(lines, "--------------------------------", false, false);
            // Text only turns null into empty. Because the label is prepended, the line is never
            // blank, so these rows print even when the value is missing.
            Add(lines, "交班号: " + Text(receipt.ServerShiftId), false, false);
            Add(lines, "员工: " + Text(receipt.EmployeeName), false, false);
            // Both times use a fixed 24-hour pattern with minutes and no seconds.
            Add(lines, "上班: " + receipt.StartedAt.ToString("yyyy-MM-dd HH:mm"), false, false);
            Add(lines, "下班: " + receipt.ClosedAt.ToString("yyyy-MM-dd HH:mm"), false, false);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "本机销售: " + receipt.SalesCount.ToString() + " 笔", false, false);
            Add(lines, "服务端订单: " + receipt.ServerOrderCount.ToString() + " 笔", false, false);
            AddMoney(lines, "服务端营业额", receipt.ServerTotalAmount);
            AddMoney(lines, "现金", receipt.CashTotal);
            AddMoney(lines, "微信", receipt.WeChatTotal);
            AddMoney(lines, "赊账", receipt.CreditTotal);
            AddMoney(lines, "优惠", receipt.DiscountTotal);
            Add(lines, "--------------------------------", false, false);
            AddMoney(lines, "期望现金", receipt.ExpectedCash);
            AddMoney(lines, "实盘现金", receipt.CountedCash);
            // The variance text is the only bold body row. The reason row follows only when a
            // reason was entered.
            Add(lines, "盘点结果: " + Text(receipt.CashVarianceText), true, false);
            if (!string.IsNullOrWhiteSpace(receipt.VarianceReason)) Add(lines, "原因: " + receipt.VarianceReason.Trim(), false, false);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "交班完成", true, true);
            Add(lines, "本单由 Lumen 进销存 提供技术支持", false, true);
            Add(lines, "电话/微信: 13800000000 | support.example", false, true);
            return lines;
        }

        private static void AddMoney(List<RasterTextLine> lines, string label, decimal amount) { Add(lines, label + ": ￥" + amount.ToString("0.00"), false, false); }
        /// <summary>
        /// Trims every line it keeps and skips null, empty or whitespace text, so callers can pass
        /// optional values directly.
        /// </summary>
        private static void Add(List<RasterTextLine> lines, string text, bool bold, bool centered) { if (!string.IsNullOrWhiteSpace(text)) lines.Add(new RasterTextLine(text.Trim(), bold, centered)); }
        private static string Text(string value) { return value ?? string.Empty; }
    }
}
