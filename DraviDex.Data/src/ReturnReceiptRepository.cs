/*
 * Stores refund receipts for returns in return_receipts and lists them back newest first per
 * merchant. ReturnReceiptRecord is a mutable holder whose strings default to empty. Save checks
 * the required fields, trims the ids and upserts the row, and ListRecent reads rows back through
 * ReadRecord. Times and amounts use the same UTC round-trip and invariant-culture text as
 * LocalSalesRepository, so created_at text sorts in time order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// Settable properties with empty-string defaults, so an object initializer may set only the
    /// fields it needs. CreatedAt defaults to DateTime.MinValue and the amounts default to zero.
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

    public sealed class ReturnReceiptRepository
    {
        private readonly string _databasePath;

        public ReturnReceiptRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            }
            _databasePath = databasePath;
        }

        public void Save(ReturnReceiptRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            // Merchant id, return id and receipt JSON must be non-blank. The other strings may be
            // null and are stored as empty strings.
            if (string.IsNullOrWhiteSpace(record.MerchantId) ||
                string.IsNullOrWhiteSpace(record.ReturnId) ||
                string.IsNullOrWhiteSpace(record.ReceiptJson))
            {
                throw new ArgumentException("Merchant, return id and receipt payload are required.");
            }

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A row that clashes on the table's key is replaced entirely, including its
                // receipt JSON and signature path.
                command.CommandText = @"
INSERT OR REPLACE INTO return_receipts(
  merchant_id, return_id, order_id, created_at, reason,
  refund_status, refund_total, refund_cash, refund_online,
  refund_balance, signature_path, receipt_json)
VALUES(
  @merchant_id, @return_id, @order_id, @created_at, @reason,
  @refund_status, @refund_total, @refund_cash, @refund_online,
  @refund_balance, @signature_path, @receipt_json)";
                // Ids are trimmed here, and ListRecent trims its merchantId too, so padded and
                // unpadded ids find the same rows.
                command.Parameters.AddWithValue("@merchant_id", record.MerchantId.Trim());
                command.Parameters.AddWithValue("@return_id", record.ReturnId.Trim());
                command.Parameters.AddWithValue("@order_id", record.OrderId ?? string.Empty);
                command.Parameters.AddWithValue("@created_at", UtcText(record.CreatedAt));
                command.Parameters.AddWithValue("@reason", record.Reason ?? string.Empty);
                command.Parameters.AddWithValue("@refund_status", record.RefundStatus ?? string.Empty);
                // Each refund amount is written as invariant text with '.' as the separator, so
                // ParseDecimal reads it back exactly.
                command.Parameters.AddWithValue("@refund_total", DecimalText(record.RefundTotal));
                command.Parameters.AddWithValue("@refund_cash", DecimalText(record.RefundCash));
                command.Parameters.AddWithValue("@refund_online", DecimalText(record.RefundOnline));
                command.Parameters.AddWithValue("@refund_balance", DecimalText(record.RefundBalance));
                command.Parameters.AddWithValue("@signature_path", record.SignaturePath ?? string.Empty);
                command.Parameters.AddWithValue("@receipt_json", record.ReceiptJson);
                command.ExecuteNonQuery();
            }
        }

        public IReadOnlyList<ReturnReceiptRecord> ListRecent(string merchantId, int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
            {
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            }
            // A non-positive limit throws rather than being clamped.
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));
            var records = new List<ReturnReceiptRecord>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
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
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) records.Add(ReadRecord(reader));
                }
            }
            return records;
        }

        /// <summary>
        /// Column positions follow the SELECT list in ListRecent. The UTC created_at text is parsed
        /// with RoundtripKind and converted to local time, and malformed time or amount text
        /// throws.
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
        /// Opens a fresh connection per call after SQLiteNativeBootstrap.EnsureLoaded, and the
        /// caller disposes it.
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
        /// Lower-case "o" is the same round-trip format as "O", so receipts and local sales share
        /// one timestamp shape. Unspecified times are treated as local when converted to UTC.
        /// </summary>
        private static string UtcText(DateTime value)
        {
            DateTime utc = value.Kind == DateTimeKind.Utc
                ? value
                : value.ToUniversalTime();
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
