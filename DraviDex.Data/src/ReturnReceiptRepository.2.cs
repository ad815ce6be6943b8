/*
 * Stores and lists return receipts in the SQLite table return_receipts. ReturnReceiptRecord is a
 * mutable carrier whose strings default to empty. Save writes a whole receipt, and ListRecent
 * reads receipts back newest first. As in LocalSalesRepository, times are stored as UTC round-trip
 * text and read back as local time, and amounts are stored as invariant-culture text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data;

/// <summary>
/// Strings start empty but can still be set to null. Save turns null optional fields into empty
/// strings, but it rejects a null or blank merchant id, return id or receipt JSON.
/// </summary>
public sealed class ReturnReceiptRecord
{
    public string MerchantId { get; set; } = string.Empty;
    public string ReturnId { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string RefundStatus { get; set; } = string.Empty;
    public decimal RefundTotal { get; set; }
    public decimal RefundCash { get; set; }
    public decimal RefundOnline { get; set; }
    public decimal RefundBalance { get; set; }
    public string SignaturePath { get; set; } = string.Empty;
    public string ReceiptJson { get; set; } = string.Empty;
}

/// <summary>
/// Each call opens and disposes its own connection built from the stored database path.
/// </summary>
public sealed class ReturnReceiptRepository
{
    private readonly string _databasePath;

    public ReturnReceiptRepository(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Database path is required.", nameof(databasePath));
        _databasePath = databasePath;
    }

    /// <summary>
    /// Merchant id, return id and receipt JSON must be non-blank. Only the two ids are trimmed; the
    /// JSON is stored exactly as given.
    /// </summary>
    public void Save(ReturnReceiptRecord record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        if (string.IsNullOrWhiteSpace(record.MerchantId) ||
            string.IsNullOrWhiteSpace(record.ReturnId) ||
            string.IsNullOrWhiteSpace(record.ReceiptJson))
            throw new ArgumentException("Merchant, return id and receipt payload are required.");

        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        // Saving a receipt that collides with an existing row on a uniqueness constraint replaces
        // that row whole instead of failing.
        command.CommandText = @"
INSERT OR REPLACE INTO return_receipts(
  merchant_id, return_id, order_id, created_at, reason,
  refund_status, refund_total, refund_cash, refund_online,
  refund_balance, signature_path, receipt_json)
VALUES(
  @merchant_id, @return_id, @order_id, @created_at, @reason,
  @refund_status, @refund_total, @refund_cash, @refund_online,
  @refund_balance, @signature_path, @receipt_json)";
        command.Parameters.AddWithValue("@merchant_id", record.MerchantId.Trim());
        command.Parameters.AddWithValue("@return_id", record.ReturnId.Trim());
        // Optional text fields become empty strings so that no NULL is written for them.
        command.Parameters.AddWithValue("@order_id", record.OrderId ?? string.Empty);
        // A Local or Unspecified CreatedAt is converted to UTC before storing, so ORDER BY
        // created_at in ListRecent sorts by time.
        command.Parameters.AddWithValue("@created_at", UtcText(record.CreatedAt));
        command.Parameters.AddWithValue("@reason", record.Reason ?? string.Empty);
        command.Parameters.AddWithValue("@refund_status", record.RefundStatus ?? string.Empty);
        command.Parameters.AddWithValue("@refund_total", DecimalText(record.RefundTotal));
        command.Parameters.AddWithValue("@refund_cash", DecimalText(record.RefundCash));
        command.Parameters.AddWithValue("@refund_online", DecimalText(record.RefundOnline));
        command.Parameters.AddWithValue("@refund_balance", DecimalText(record.RefundBalance));
        command.Parameters.AddWithValue("@signature_path", record.SignaturePath ?? string.Empty);
        command.Parameters.AddWithValue("@receipt_json", record.ReceiptJson);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns up to limit receipts for the trimmed merchant id, newest first, or an empty list
    /// when there are none. A blank merchant id or a non-positive limit throws before any
    /// connection opens.
    /// </summary>
    public IReadOnlyList<ReturnReceiptRecord> ListRecent(string merchantId, int limit)
    {
        if (string.IsNullOrWhiteSpace(merchantId))
            throw new ArgumentException("Merchant id is required.", nameof(merchantId));
        if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));

        var result = new List<ReturnReceiptRecord>();
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
SELECT merchant_id, return_id, order_id, created_at, reason,
       refund_status, refund_total, refund_cash, refund_online,
       refund_balance, signature_path, receipt_json
FROM return_receipts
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
    /// CreatedAt is parsed with RoundtripKind and converted to local time. The four refund amounts
    /// are parsed from invariant text, and the result throws FormatException if a stored value is
    /// not a number.
    /// </summary>
    private static ReturnReceiptRecord ReadRecord(SQLiteDataReader reader)
    {
        return new ReturnReceiptRecord
        {
            MerchantId = reader.GetString(0),
            ReturnId = reader.GetString(1),
            OrderId = reader.GetString(2),
            CreatedAt = DateTime.Parse(
                reader.GetString(3),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind).ToLocalTime(),
            Reason = reader.GetString(4),
            RefundStatus = reader.GetString(5),
            RefundTotal = ParseDecimal(reader.GetString(6)),
            RefundCash = ParseDecimal(reader.GetString(7)),
            RefundOnline = ParseDecimal(reader.GetString(8)),
            RefundBalance = ParseDecimal(reader.GetString(9)),
            SignaturePath = reader.GetString(10),
            ReceiptJson = reader.GetString(11)
        };
    }

    /// <summary>
    /// Loads the native SQLite library before constructing the connection. The caller disposes the
    /// returned open connection.
    /// </summary>
    private SQLiteConnection OpenConnection()
    {
        SQLiteNativeBootstrap.EnsureLoaded();
        var connection = new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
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
    /// Lowercase "o" is the same round-trip pattern as "O" in LocalSalesRepository, so both tables
    /// store times in one format.
    /// </summary>
    private static string UtcText(DateTime value)
    {
        DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        return utc.ToString("o", CultureInfo.InvariantCulture);
    }
}
