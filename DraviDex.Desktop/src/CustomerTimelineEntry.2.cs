/*
 * Immutable timeline row with every text fixed at construction: the local clock time of creation,
 * null title or detail as empty, and the amount prefixed with ￥ to two decimals, or empty when
 * absent.
 */
using System;

namespace DraviDex.Desktop
{
    public sealed class CustomerTimelineEntry
    {
        public CustomerTimelineEntry(string title, string detail, decimal? amount)
        {
            TimeText = DateTime.Now.ToString("HH:mm:ss");
            Title = title ?? string.Empty;
            Detail = detail ?? string.Empty;
            AmountText = amount.HasValue ? "￥" + amount.Value.ToString("0.00") : string.Empty;
        }
        public string TimeText { get; }
        public string Title { get; }
        public string Detail { get; }
        public string AmountText { get; }
    }
}
