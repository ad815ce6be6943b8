/*
 * Read-only timeline row, stamped with the local time of its creation and carrying a preformatted
 * optional amount.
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
            // An amount of 12.5 becomes "￥12.50" using the current culture, and a null amount
            // becomes empty.
            AmountText = amount.HasValue ? "￥" + amount.Value.ToString("0.00") : string.Empty;
        }
        public string TimeText { get; }
        public string Title { get; }
        public string Detail { get; }
        public string AmountText { get; }
    }
}
