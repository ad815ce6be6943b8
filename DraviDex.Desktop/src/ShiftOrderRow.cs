/*
 * Immutable order row for the shift window whose constructor turns null strings into empty ones.
 * StatusText maps the raw status, ignoring case and surrounding spaces, to a display label.
 */
using System;

namespace DraviDex.Desktop;

/// <summary>
/// 交班窗口里展示订单的一行（含已同步与未同步的本地订单）。
/// </summary>
public sealed class ShiftOrderRow
{
    public ShiftOrderRow(
        string id,
        string orderNumber,
        DateTime createdAt,
        int itemCount,
        decimal total,
        decimal discount,
        string paymentMethod,
        string status)
    {
        Id = id ?? string.Empty;
        OrderNumber = orderNumber ?? string.Empty;
        CreatedAt = createdAt;
        ItemCount = itemCount;
        Total = total;
        Discount = discount;
        PaymentMethod = paymentMethod ?? string.Empty;
        RawStatus = status ?? string.Empty;
    }

    public string Id { get; }
    public string OrderNumber { get; }
    public DateTime CreatedAt { get; }
    public int ItemCount { get; }
    public decimal Total { get; }
    public decimal Discount { get; }
    public string PaymentMethod { get; }
    public string RawStatus { get; }

    public string StatusText
    {
        get
        {
            // Trimmed and lowercased before matching, so " Paid " maps the same way as "paid".
            switch ((RawStatus ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "completed":
                case "synced":
                case "paid":
                    return "已完成";
                case "partial":
                    return "部分完成";
                case "pending":
                    return "待同步";
                case "conflict":
                    return "冲突待处理";
                case "returned":
                    return "已退货";
                case "cancelled":
                case "voided":
                    return "已作废";
                default:
                    // A blank status counts as completed. Any unrecognised value is shown as the
                    // original untrimmed raw text.
                    return string.IsNullOrWhiteSpace(RawStatus) ? "已完成" : RawStatus;
            }
        }
    }
}
