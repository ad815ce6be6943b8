/*
 * Defines the cashier-facing sale summary and a repository that stores it in the SQLite table
 * local_sales. Upsert writes a whole record, MarkSynced and MarkStatus change status on an
 * existing row, and ListRecent and ListSince return rows newest first. Timestamps are written as
 * UTC round-trip strings by UtcText and turned back into local time by ReadRecord. Because every
 * stored created_at uses the same fixed-width UTC format, plain text ordering and comparison in
 * SQL follow time order. Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data;

/// <summary>A cashier-visible order summary persisted after local checkout.</summary>
public sealed class LocalSaleRecord
{
    /// <summary>
    /// Null strings become empty, except a null status, which becomes "pending". CreatedAt is kept
    /// with whatever DateTimeKind it has; conversion to UTC happens only on write.
    /// </summary>
    public LocalSaleRecord(
        string merchantId,
        string clientOrderId,
        string orderNumber,
        DateTime createdAt,
        decimal total,
        decimal discount,
        decimal roundOff,
        string paymentMethod,
        string status,
        int itemCount)
    {
        MerchantId = merchantId ?? string.Empty;
        ClientOrderId = clientOrderId ?? string.Empty;
        OrderNumber = orderNumber ?? string.Empty;
        CreatedAt = createdAt;
        Total = total;
        Discount = discount;
        RoundOff = roundOff;
        PaymentMethod = paymentMethod ?? string.Empty;
        Status = status ?? "pending";
        ItemCount = itemCount;
    }

    public string MerchantId { get; }
    public string ClientOrderId { get; }
    public string OrderNumber { get; }
    public DateTime CreatedAt { get; }
    public decimal Total { get; }
    public decimal Discount { get; }
    public decimal RoundOff { get; }
    public string PaymentMethod { get; }
    public string Status { get; }
    public int ItemCount { get; }
    /// <summary>
    /// Maps the known status codes to display labels. Any status not tested here, including
    /// "pending" and unknown codes, falls through to the last label.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (Status == "returned")
                return "已退货";
            if (Status == "refund_abnormal")
                return "退款异常";
            if (Status == "conflict")
                return "冲突待处理";
            if (Status == "voided")
                return "已作废";
            return Status == "synced" ? "已同步" : "待同步";
        }
    }
    /// <summary>
    /// Prefers the assigned order number. Otherwise it shows at most the first 10 characters of the
    /// client id, so a 15-character id "abcdef123456789" displays as "abcdef1234".
    /// </summary>
    public string DisplayNumber
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(OrderNumber))
                return OrderNumber;
            return ClientOrderId.Length <= 10
                ? ClientOrderId
                : ClientOrderId.Substring(0, 10);
        }
    }
}

/// <summary>Query and local status update port for recent orders.</summary>
public sealed class LocalSalesRepository
{
    /// <summary>
    /// Used to build the connection string on every open.
    /// </summary>
    private readonly string _databasePath;
    public LocalSalesRepository(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Database path is required.", nameof(databasePath));
        _databasePath = databasePath;
    }

    /// <summary>
    /// Writes the full record. If the new row collides with an existing one on a uniqueness
    /// constraint, INSERT OR REPLACE drops the old row and writes this one whole.
    /// </summary>
    public void Upsert(LocalSaleRecord record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        // Whitespace-only ids count as missing.
        if (string.IsNullOrWhiteSpace(record.MerchantId) ||
            string.IsNullOrWhiteSpace(record.ClientOrderId))
            throw new ArgumentException("Merchant and client order id are required.");
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
INSERT OR REPLACE INTO local_sales(
  merchant_id, client_order_id, order_number, created_at, total,
  discount, round_off, payment_method, status, item_count)
VALUES(
  @merchant_id, @client_order_id, @order_number, @created_at, @total,
  @discount, @round_off, @payment_method, @status, @item_count)";
        // Ids are trimmed before storing. MarkSynced and MarkStatus do not trim, so they match
        // only when given the trimmed ids.
        command.Parameters.AddWithValue("@merchant_id", record.MerchantId.Trim());
        command.Parameters.AddWithValue("@client_order_id", record.ClientOrderId.Trim());
        command.Parameters.AddWithValue("@order_number", record.OrderNumber ?? string.Empty);
        // Stored as UTC "O" text so that the ORDER BY and the >= comparison in the list queries
        // work as plain string comparisons.
        command.Parameters.AddWithValue("@created_at", UtcText(record.CreatedAt));
        command.Parameters.AddWithValue("@total", DecimalText(record.Total));
        command.Parameters.AddWithValue("@discount", DecimalText(record.Discount));
        command.Parameters.AddWithValue("@round_off", DecimalText(record.RoundOff));
        command.Parameters.AddWithValue("@payment_method", record.PaymentMethod ?? string.Empty);
        command.Parameters.AddWithValue("@status", record.Status ?? "pending");
        command.Parameters.AddWithValue("@item_count", record.ItemCount);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets status to synced and records the server order number. created_at is filled from
    /// updatedAt only when it is an empty string; otherwise the original time is kept. If no row
    /// matches the ids, nothing changes.
    /// </summary>
    public void MarkSynced(string merchantId, string clientOrderId, string orderNumber, System.DateTime updatedAt)
    {
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
UPDATE local_sales
SET status = 'synced',
    order_number = @order_number,
    created_at = CASE WHEN created_at = '' THEN @updated_at ELSE created_at END
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id";
        command.Parameters.AddWithValue("@order_number", orderNumber ?? string.Empty);
        command.Parameters.AddWithValue("@updated_at", UtcText(updatedAt));
        command.Parameters.AddWithValue("@merchant_id", merchantId ?? string.Empty);
        command.Parameters.AddWithValue("@client_order_id", clientOrderId ?? string.Empty);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites only the status column. A null status is stored as "returned".
    /// </summary>
    public void MarkStatus(string merchantId, string clientOrderId, string status, System.DateTime updatedAt)
    {
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
UPDATE local_sales
SET status = @status
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id";
        command.Parameters.AddWithValue("@status", status ?? "returned");
        command.Parameters.AddWithValue("@merchant_id", merchantId ?? string.Empty);
        command.Parameters.AddWithValue("@client_order_id", clientOrderId ?? string.Empty);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns up to limit records for the trimmed merchant id, newest first, or an empty list when
    /// there are none.
    /// </summary>
    public IReadOnlyList<LocalSaleRecord> ListRecent(string merchantId, int limit)
    {
        if (string.IsNullOrWhiteSpace(merchantId))
            throw new ArgumentException("Merchant id is required.", nameof(merchantId));
        // A non-positive limit is rejected here instead of being passed to SQLite.
        if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));
        var result = new List<LocalSaleRecord>();
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
SELECT merchant_id, client_order_id, order_number, created_at, total,
       discount, round_off, payment_method, status, item_count
FROM local_sales
WHERE merchant_id = @merchant_id
ORDER BY created_at DESC
LIMIT @limit";
        command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
        command.Parameters.AddWithValue("@limit", limit);
        using SQLiteDataReader reader = command.ExecuteReader();
        while (reader.Read()) result.Add(ReadRecord(reader));
        return result;
    }

    /// <summary>
    /// Returns records created at or after since, newest first, capped at limit.
    /// </summary>
    public IReadOnlyList<LocalSaleRecord> ListSince(
        string merchantId,
        DateTime since,
        int limit)
    {
        if (string.IsNullOrWhiteSpace(merchantId))
            throw new ArgumentException("Merchant id is required.", nameof(merchantId));
        if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));
        var result = new List<LocalSaleRecord>();
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
SELECT merchant_id, client_order_id, order_number, created_at, total,
       discount, round_off, payment_method, status, item_count
FROM local_sales
WHERE merchant_id = @merchant_id AND created_at >= @since
ORDER BY created_at DESC
LIMIT @limit";
        command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
        // since is converted to the same UTC "O" text as stored rows, so the string comparison in
        // SQL matches time order.
        command.Parameters.AddWithValue("@since", UtcText(since));
        command.Parameters.AddWithValue("@limit", limit);
        using SQLiteDataReader reader = command.ExecuteReader();
        while (reader.Read()) result.Add(ReadRecord(reader));
        return result;
    }

    /// <summary>
    /// RoundtripKind keeps the trailing Z as a UTC kind, and ToLocalTime then shifts the value to
    /// this machine's time zone for display. Ordinals must follow the SELECT column order.
    /// </summary>
    private static LocalSaleRecord ReadRecord(SQLiteDataReader reader)
    {
        return new LocalSaleRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            DateTime.Parse(
                reader.GetString(3),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind).ToLocalTime(),
            ParseDecimal(reader.GetString(4)),
            ParseDecimal(reader.GetString(5)),
            ParseDecimal(reader.GetString(6)),
            reader.GetString(7),
            reader.GetString(8),
            reader.GetInt32(9));
    }

    private SQLiteConnection OpenConnection()
    {
        SQLiteNativeBootstrap.EnsureLoaded();
        SQLiteConnection connection =
            new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
        connection.Open();
        return connection;
    }
    private static string DecimalText(decimal value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
    private static decimal ParseDecimal(string value)
    {
        return decimal.Parse(value, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Local and Unspecified values are both converted through ToUniversalTime, which treats
    /// Unspecified as local time. The "O" format always writes seven fractional digits and a Z
    /// suffix for UTC, which keeps stored strings at a fixed width.
    /// </summary>
    private static string UtcText(DateTime value)
    {
        return (value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime())
            .ToString("O", CultureInfo.InvariantCulture);
    }
}
