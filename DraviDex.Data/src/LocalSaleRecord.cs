/*
 * Keeps a local copy of each completed sale in local_sales and tracks whether it has been synced,
 * returned or otherwise resolved. LocalSaleRecord carries one sale, with display helpers for
 * customer, status and order number. LocalSalesRepository upserts records, changes status and
 * order number in place with MarkSynced and MarkStatus, and reads sales back newest first: over
 * the whole history, from a moment onward, or over a half-open range. Times are stored as UTC
 * round-trip text and amounts as invariant text, so text comparisons in WHERE and ORDER BY follow
 * time order, and ReadRecord turns both back into local times and decimals.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// Immutable snapshot of one sale row from local_sales, plus display text derived from its
    /// fields.
    /// </summary>
    public sealed class LocalSaleRecord
    {
        /// <summary>
        /// Every string falls back to an empty string when null, except Status, which becomes
        /// "pending". An empty status string is kept as it is. Amounts and the item count are
        /// stored unchanged, so negative values pass through.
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
            int itemCount,
            string detailsText = "",
            string customerName = "",
            string customerPhone = "",
            string customerType = "")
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
            DetailsText = detailsText ?? string.Empty;
            CustomerName = customerName ?? string.Empty;
            CustomerPhone = customerPhone ?? string.Empty;
            CustomerType = customerType ?? string.Empty;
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
        public string DetailsText { get; }
        public string CustomerName { get; }
        public string CustomerPhone { get; }
        public string CustomerType { get; }
        public string CustomerDisplayText
        {
            get
            {
                // The customer type is matched case-insensitively against "member" and
                // "wholesale". Any other value, including an empty one, gets the default walk-in
                // label.
                string typeLabel = string.Equals(CustomerType, "member", StringComparison.OrdinalIgnoreCase)
                    ? "会员"
                    : string.Equals(CustomerType, "wholesale", StringComparison.OrdinalIgnoreCase)
                        ? "批发客户"
                        : "散客";
                // The phone is appended only when a name is present. Type "member" with name "N"
                // and phone "P" gives the member label followed by " · N · P". A blank name yields
                // the type label alone, even when a phone is set.
                return string.IsNullOrWhiteSpace(CustomerName)
                    ? typeLabel
                    : typeLabel + " · " + CustomerName + (string.IsNullOrWhiteSpace(CustomerPhone) ? string.Empty : " · " + CustomerPhone);
            }
        }
        /// <summary>
        /// Comparisons are exact and case-sensitive, so "pending", an empty status and any
        /// unrecognised or differently cased value all fall through to the final pending-sync
        /// label.
        /// </summary>
        public string StatusText => Status == "returned"
            ? "已退货"
            : Status == "refund_abnormal"
                ? "退款异常"
                : Status == "conflict"
                    ? "冲突待处理"
                    : Status == "voided"
                        ? "已作废"
            : Status == "synced"
                ? "已同步"
                : "待同步";
        /// <summary>
        /// When no order number is set, shows at most the first 10 characters of ClientOrderId. A
        /// 36-character id shows its first 10 characters, while a 6-character id is shown whole.
        /// </summary>
        public string DisplayNumber => string.IsNullOrWhiteSpace(OrderNumber)
            ? (ClientOrderId.Length > 10 ? ClientOrderId.Substring(0, 10) : ClientOrderId)
            : OrderNumber;
    }

    public sealed class LocalSalesRepository
    {
        private readonly string _databasePath;

        public LocalSalesRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            }
            _databasePath = databasePath;
        }

        /// <summary>
        /// Inserts the sale or, on a key clash, replaces the existing row entirely. A repeated
        /// upsert therefore also overwrites any status and order number previously written by
        /// MarkSynced or MarkStatus.
        /// </summary>
        public void Upsert(LocalSaleRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (string.IsNullOrWhiteSpace(record.MerchantId) || string.IsNullOrWhiteSpace(record.ClientOrderId))
            {
                throw new ArgumentException("Merchant and client order id are required.");
            }

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT OR REPLACE INTO local_sales(
  merchant_id, client_order_id, order_number, created_at, total,
  discount, round_off, payment_method, status, item_count, details_text,
  customer_name, customer_phone, customer_type)
VALUES(
  @merchant_id, @client_order_id, @order_number, @created_at, @total,
  @discount, @round_off, @payment_method, @status, @item_count, @details_text,
  @customer_name, @customer_phone, @customer_type)";
                // Ids are trimmed before storage, and the list methods trim merchantId as well, so
                // " m1 " and "m1" reach the same rows there.
                command.Parameters.AddWithValue("@merchant_id", record.MerchantId.Trim());
                command.Parameters.AddWithValue("@client_order_id", record.ClientOrderId.Trim());
                command.Parameters.AddWithValue("@order_number", record.OrderNumber ?? string.Empty);
                command.Parameters.AddWithValue("@created_at", UtcText(record.CreatedAt));
                command.Parameters.AddWithValue("@total", DecimalText(record.Total));
                command.Parameters.AddWithValue("@discount", DecimalText(record.Discount));
                command.Parameters.AddWithValue("@round_off", DecimalText(record.RoundOff));
                command.Parameters.AddWithValue("@payment_method", record.PaymentMethod ?? string.Empty);
                command.Parameters.AddWithValue("@status", record.Status ?? "pending");
                command.Parameters.AddWithValue("@item_count", record.ItemCount);
                command.Parameters.AddWithValue("@details_text", record.DetailsText ?? string.Empty);
                command.Parameters.AddWithValue("@customer_name", record.CustomerName ?? string.Empty);
                command.Parameters.AddWithValue("@customer_phone", record.CustomerPhone ?? string.Empty);
                command.Parameters.AddWithValue("@customer_type", record.CustomerType ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        public void MarkSynced(string merchantId, string clientOrderId, string orderNumber, DateTime updatedAt)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Status and order number are always overwritten. created_at is filled from
                // updatedAt only while it is still the empty string, so an existing sale time is
                // never moved. When no row matches, nothing changes and no error is raised.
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
        }

        public void MarkStatus(string merchantId, string clientOrderId, string status, DateTime updatedAt)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE local_sales
SET status = @status
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id";
                // A null status is written as "returned". As in MarkSynced, a merchant and client
                // order id that match no row leave the table untouched.
                command.Parameters.AddWithValue("@status", status ?? "returned");
                command.Parameters.AddWithValue("@merchant_id", merchantId ?? string.Empty);
                command.Parameters.AddWithValue("@client_order_id", clientOrderId ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        public IReadOnlyList<LocalSaleRecord> ListRecent(string merchantId, int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
            {
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            }
            // Unlike HeldOrderRepository.GetAll, a non-positive limit throws instead of being
            // clamped.
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));

            var records = new List<LocalSaleRecord>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // ORDER BY compares text. This gives newest first because UtcText always writes
                // the same fixed-width UTC round-trip form ending in Z.
                command.CommandText = @"
SELECT merchant_id, client_order_id, order_number, created_at, total,
       discount, round_off, payment_method, status, item_count, details_text,
       customer_name, customer_phone, customer_type
FROM local_sales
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

        public IReadOnlyList<LocalSaleRecord> ListSince(string merchantId, DateTime since, int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));
            var records = new List<LocalSaleRecord>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT merchant_id, client_order_id, order_number, created_at, total,
       discount, round_off, payment_method, status, item_count, details_text,
       customer_name, customer_phone, customer_type
FROM local_sales
WHERE merchant_id = @merchant_id AND created_at >= @since
ORDER BY created_at DESC
LIMIT @limit";
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                // The bound is converted to UTC text first, so a local-time argument compares
                // correctly against the stored UTC text. Sales at exactly that moment are
                // included.
                command.Parameters.AddWithValue("@since", UtcText(since));
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) records.Add(ReadRecord(reader));
                }
            }
            return records;
        }

        public IReadOnlyList<LocalSaleRecord> ListRange(string merchantId, DateTime startInclusive, DateTime endExclusive, int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            // The range is half-open: a sale at exactly endExclusive is left out, so back-to-back
            // ranges such as midnight to next midnight never count a sale twice. An empty or
            // inverted range throws.
            if (endExclusive <= startInclusive)
                throw new ArgumentOutOfRangeException(nameof(endExclusive), "Range end must be later than range start.");
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));
            var records = new List<LocalSaleRecord>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT merchant_id, client_order_id, order_number, created_at, total,
       discount, round_off, payment_method, status, item_count, details_text,
       customer_name, customer_phone, customer_type
FROM local_sales
WHERE merchant_id = @merchant_id
  AND created_at >= @start
  AND created_at < @end
ORDER BY created_at DESC
LIMIT @limit";
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@start", UtcText(startInclusive));
                command.Parameters.AddWithValue("@end", UtcText(endExclusive));
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) records.Add(ReadRecord(reader));
                }
            }
            return records;
        }

        /// <summary>
        /// Column positions must match the SELECT list shared by the three list queries.
        /// RoundtripKind reads the trailing Z as a UTC time, and ToLocalTime converts it back to
        /// local time for display. Malformed time or amount text throws and aborts the whole
        /// listing.
        /// </summary>
        private static LocalSaleRecord ReadRecord(SQLiteDataReader reader)
        {
            return new LocalSaleRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                ParseDecimal(reader.GetString(4)),
                ParseDecimal(reader.GetString(5)),
                ParseDecimal(reader.GetString(6)),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetInt32(9),
                reader.GetString(10),
                reader.GetString(11),
                reader.GetString(12),
                reader.GetString(13));
        }

        /// <summary>
        /// Each call gets a fresh open connection after SQLiteNativeBootstrap.EnsureLoaded, and the
        /// calling method disposes it through using.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            var connection = new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Invariant culture writes decimals with '.' whatever the machine's culture is, so
        /// ParseDecimal reads exactly the same value back.
        /// </summary>
        private static string DecimalText(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static decimal ParseDecimal(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Utc values are kept as they are. Local and Unspecified values go through
        /// ToUniversalTime, which treats Unspecified as local time. "O" yields the fixed-width
        /// yyyy-MM-ddTHH:mm:ss.fffffffZ shape, which is why comparing the text matches time order.
        /// </summary>
        private static string UtcText(DateTime value)
        {
            DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            return utc.ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
