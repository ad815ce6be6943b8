/*
 * Lays out an end-of-shift settlement slip as bold or centred text lines and renders them through
 * EscPosRasterTextRenderer. The order is fixed: company header and title, shift and employee
 * details with start and close times, sales counts and totals per payment kind, expected against
 * counted cash with the variance text, an optional reason, and a centred footer. Blank optional
 * values are dropped by Add.
 */
using System;
using System.Collections.Generic;

namespace DraviDex.Hardware.Printing
{
    public sealed class EscPosRasterShiftReceiptBuilder
    {
        public byte[] Build(ShiftReceiptPrintData receipt, ReceiptPaperSize paperSize)
        {
            if (receipt == null)
                throw new ArgumentNullException(nameof(receipt));
            // Passing false keeps the cash-drawer command out of a shift slip.
            return EscPosRasterTextRenderer.Build(BuildLines(receipt), paperSize, false);
        }

        private static IReadOnlyList<RasterTextLine> BuildLines(ShiftReceiptPrintData receipt)
        {
            var lines = new List<RasterTextLine>();
            Add(lines, receipt.CompanyName, true, true);
            Add(lines, string.IsNullOrWhiteSpace(receipt.CompanyPhone) ? string.Empty : "电话: " + receipt.CompanyPhone.Trim(), false, true);
            Add(lines, receipt.CompanyAddress, false, true);
            Add(lines, "交班结账单", true, true);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "交班号: " + Text(receipt.ServerShiftId), false, false);
            Add(lines, "员工: " + Text(receipt.EmployeeName), false, false);
            // Both times use a fixed year-month-day hour:minute pattern, so seconds are not
            // printed.
            Add(lines, "上班: " + receipt.StartedAt.ToString("yyyy-MM-dd HH:mm"), false, false);
            Add(lines, "下班: " + receipt.ClosedAt.ToString("yyyy-MM-dd HH:mm"), false, false);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "本机销售: " + receipt.SalesCount + " 笔", false, false);
            Add(lines, "服务端订单: " + receipt.ServerOrderCount + " 笔", false, false);
            AddMoney(lines, "服务端营业额", receipt.ServerTotalAmount);
            AddMoney(lines, "现金", receipt.CashTotal);
            AddMoney(lines, "微信", receipt.WeChatTotal);
            AddMoney(lines, "赊账", receipt.CreditTotal);
            AddMoney(lines, "优惠", receipt.DiscountTotal);
            Add(lines, "--------------------------------", false, false);
            AddMoney(lines, "期望现金", receipt.ExpectedCash);
            AddMoney(lines, "实盘现金", receipt.CountedCash);
            // The variance line always prints, even when its text is null, because the label keeps
            // it non-blank. Only the reason line below is optional.
            Add(lines, "盘点结果: " + Text(receipt.CashVarianceText), true, false);
            if (!string.IsNullOrWhiteSpace(receipt.VarianceReason))
                Add(lines, "原因: " + receipt.VarianceReason.Trim(), false, false);
            Add(lines, "--------------------------------", false, false);
            Add(lines, "交班完成", true, true);
            Add(lines, "本单由 Brightway 进销存 提供技术支持", false, true);
            Add(lines, "电话/微信: 10000000000 | pos-support.example", false, true);
            return lines;
        }

        /// <summary>
        /// Builds the label, a colon, the currency sign and the amount with two decimals, so 120
        /// prints as 120.00. Zero amounts still print.
        /// </summary>
        private static void AddMoney(List<RasterTextLine> lines, string label, decimal amount)
        {
            Add(lines, label + ": ￥" + amount.ToString("0.00"), false, false);
        }

        private static void Add(List<RasterTextLine> lines, string? text, bool bold, bool centered)
        {
            if (!string.IsNullOrWhiteSpace(text))
                lines.Add(new RasterTextLine(text!.Trim(), bold, centered));
        }

        /// <summary>
        /// Null becomes empty, so labelled lines still print their label.
        /// </summary>
        private static string Text(string? value)
        {
            return value ?? string.Empty;
        }
    }
}
