/*
 * Holds plain data for closing a shift: a summary with the order count, totals split into cash,
 * WeChat and credit, and the start time, plus a close result with success, shift id, count, total
 * and message.
 */
using System;

namespace DraviDex.Api
{
    public sealed class ServerShiftSummary
    {
        public int OrderCount { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal CashTotal { get; set; }
        public decimal WeChatTotal { get; set; }
        public decimal CreditTotal { get; set; }
        public DateTime Since { get; set; }
    }

    public sealed class ServerShiftCloseResult
    {
        public bool Success { get; set; }
        public string ShiftId { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalAmount { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
