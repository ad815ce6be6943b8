/*
 * Records cash-drawer shift audits per merchant in a local SQLite table: Begin inserts the counted
 * figures, then MarkClosed stores the server's shift totals or MarkFailed stores an error. Money
 * is kept as invariant-culture decimal text and timestamps as round-trip UTC text. ListRecent
 * reads them back, parsing the decimals and converting times to local for display. Each call opens
 * and disposes its own connection, and rows are keyed by trimmed merchant and audit ids.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// A locally recorded shift summary; <see cref="Status"/> moves
    /// pending → closed or failed.
    /// </summary>
    public sealed class ShiftAuditRecord
    {
        public string MerchantId { get; set; } = "";
        public string AuditId { get; set; } = "";
        public string EmployeeName { get; set; } = "";
        /// <summary>
        /// Local time when filled by ListRecent; Begin converts it to UTC text before storing.
        /// </summary>
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Null until the shift is closed; ListRecent maps the stored empty text to null.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public decimal ExpectedCash { get; set; }
        public decimal CountedCash { get; set; }
        /// <summary>Positive over, negative short.</summary>
        public decimal Variance { get; set; }
        public string VarianceReason { get; set; } = "";
        public string ServerShiftId { get; set; } = "";
        public int ServerOrderCount { get; set; }
        public decimal ServerTotalAmount { get; set; }
        /// <summary>
        /// Begin stores a blank status as pending.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string LastError { get; set; } = "";

        /// <summary>
        /// closed and failed have their own labels; pending and any unrecognized value get the
        /// unfinished label.
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case "closed": return "已封账";
                    case "failed": return "交班失败";
                    default: return "待完成";
                }
            }
        }

        /// <summary>
        /// The sign picks the over or short label, and the amount is shown as a positive
        /// two-decimal figure in the current culture. For example, Variance -12.5 gives the short
        /// label with 12.50, and exactly zero gives the balanced label.
        /// </summary>
        public string CashVarianceText
        {
            get
            {
                if (Variance > 0) return "长款 ￥" + Variance.ToString("0.00");
                if (Variance < 0) return "短款 ￥" + (-Variance).ToString("0.00");
                return "账实相符";
            }
        }

        public string ClosedAtText
        {
            // Formats ClosedAt as it stands, with no time-zone conversion; ListRecent has already
            // made it local.
            get { return ClosedAt.HasValue ? ClosedAt.Value.ToString("yyyy-MM-dd HH:mm") : "-"; }
        }
    }

    /// <summary>
    /// Holds only the database path; every method opens its own connection and disposes it.
    /// </summary>
    public sealed class ShiftAuditRepository : IShiftAuditStore
    {
        private readonly string _databasePath;

        public ShiftAuditRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            _databasePath = databasePath;
        }

        /// <summary>
        /// Variance is stored as supplied and is not recomputed from ExpectedCash and CountedCash.
        /// This is a plain INSERT, so any constraint violation surfaces as an exception rather than
        /// being skipped.
        /// </summary>
        public void Begin(ShiftAuditRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (string.IsNullOrWhiteSpace(record.MerchantId) || string.IsNullOrWhiteSpace(record.AuditId))
                throw new ArgumentException("Merchant and audit id are required.");

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // server_total_amount starts as the text '0' rather than empty so that
                // ParseDecimal in ListRecent reads unclosed rows as zero; closed_at starts empty,
                // which ListRecent treats as not closed.
                command.CommandText = @"
INSERT INTO shift_audits(
  merchant_id, audit_id, employee_name, started_at, closed_at,
  expected_cash, counted_cash, variance, variance_reason,
  server_shift_id, server_order_count, server_total_amount,
  status, last_error, created_at, updated_at)
VALUES(
  @merchant_id, @audit_id, @employee_name, @started_at, '',
  @expected_cash, @counted_cash, @variance, @variance_reason,
  '', 0, '0', @status, '', @created_at, @updated_at)";
                command.Parameters.AddWithValue("@merchant_id", record.MerchantId.Trim());
                command.Parameters.AddWithValue("@audit_id", record.AuditId.Trim());
                command.Parameters.AddWithValue("@employee_name", record.EmployeeName ?? "");
                command.Parameters.AddWithValue("@started_at", UtcText(record.StartedAt));
                command.Parameters.AddWithValue("@expected_cash", DecimalText(record.ExpectedCash));
                command.Parameters.AddWithValue("@counted_cash", DecimalText(record.CountedCash));
                command.Parameters.AddWithValue("@variance", DecimalText(record.Variance));
                command.Parameters.AddWithValue("@variance_reason", record.VarianceReason ?? "");
                command.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(record.Status) ? "pending" : record.Status);
                // Both timestamps take StartedAt, or the current UTC time when StartedAt was never
                // set.
                var now = UtcText(record.StartedAt == default(DateTime) ? DateTime.UtcNow : record.StartedAt);
                command.Parameters.AddWithValue("@created_at", now);
                command.Parameters.AddWithValue("@updated_at", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets closed, stores the server shift id (null as empty), order count and total, and
        /// clears last_error. There is no status condition, so a failed audit can still be closed,
        /// and closedAt also becomes updated_at.
        /// </summary>
        public void MarkClosed(
            string merchantId,
            string auditId,
            string serverShiftId,
            DateTime closedAt,
            int serverOrderCount,
            decimal serverTotalAmount)
        {
            ValidateIdentity(merchantId, auditId);
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE shift_audits
SET status = 'closed',
    closed_at = @closed_at,
    server_shift_id = @server_shift_id,
    server_order_count = @server_order_count,
    server_total_amount = @server_total_amount,
    last_error = '',
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND audit_id = @audit_id";
                command.Parameters.AddWithValue("@closed_at", UtcText(closedAt));
                command.Parameters.AddWithValue("@server_shift_id", serverShiftId ?? "");
                command.Parameters.AddWithValue("@server_order_count", serverOrderCount);
                command.Parameters.AddWithValue("@server_total_amount", DecimalText(serverTotalAmount));
                command.Parameters.AddWithValue("@updated_at", UtcText(closedAt));
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@audit_id", auditId.Trim());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets failed with the error cut to 2000 characters; like MarkClosed it matches on the ids
        /// alone, so it overwrites a closed row too.
        /// </summary>
        public void MarkFailed(string merchantId, string auditId, string error, DateTime updatedAt)
        {
            ValidateIdentity(merchantId, auditId);
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE shift_audits
SET status = 'failed',
    last_error = @last_error,
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND audit_id = @audit_id";
                command.Parameters.AddWithValue("@last_error", Trim(error));
                command.Parameters.AddWithValue("@updated_at", UtcText(updatedAt));
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@audit_id", auditId.Trim());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Newest shifts first by started_at text, with audit_id descending ordering equal start
        /// times; limit must be positive.
        /// </summary>
        public IReadOnlyList<ShiftAuditRecord> ListRecent(string merchantId, int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));

            var records = new List<ShiftAuditRecord>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT merchant_id, audit_id, employee_name, started_at, closed_at,
       expected_cash, counted_cash, variance, variance_reason,
       server_shift_id, server_order_count, server_total_amount,
       status, last_error
FROM shift_audits
WHERE merchant_id = @merchant_id
ORDER BY started_at DESC, audit_id DESC
LIMIT @limit";
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // closed_at holds empty text until MarkClosed runs, so blank maps to null
                        // instead of being parsed.
                        var closedText = reader.GetString(4);
                        // Dates written by UtcText parse with Kind Utc, and ToLocalTime shifts
                        // them to the machine's zone. Amounts are parsed with the invariant
                        // culture, so a malformed stored amount throws and ends the whole read.
                        records.Add(new ShiftAuditRecord
                        {
                            MerchantId = reader.GetString(0),
                            AuditId = reader.GetString(1),
                            EmployeeName = reader.GetString(2),
                            StartedAt = ParseDate(reader.GetString(3)).ToLocalTime(),
                            ClosedAt = string.IsNullOrWhiteSpace(closedText)
                                ? new DateTime?()
                                : ParseDate(closedText).ToLocalTime(),
                            ExpectedCash = ParseDecimal(reader.GetString(5)),
                            CountedCash = ParseDecimal(reader.GetString(6)),
                            Variance = ParseDecimal(reader.GetString(7)),
                            VarianceReason = reader.GetString(8),
                            ServerShiftId = reader.GetString(9),
                            ServerOrderCount = reader.GetInt32(10),
                            ServerTotalAmount = ParseDecimal(reader.GetString(11)),
                            Status = reader.GetString(12),
                            LastError = reader.GetString(13)
                        });
                    }
                }
            }
            return records;
        }

        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            var connection = new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }

        private static void ValidateIdentity(string merchantId, string auditId)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (string.IsNullOrWhiteSpace(auditId))
                throw new ArgumentException("Audit id is required.", nameof(auditId));
        }

        /// <summary>
        /// RoundtripKind turns the Z suffix into Kind Utc, which ListRecent needs for ToLocalTime
        /// to convert correctly.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static decimal ParseDecimal(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The invariant culture keeps a dot separator, so 1234.5 is stored as "1234.5" on any
        /// machine locale, matching ParseDecimal.
        /// </summary>
        private static string DecimalText(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Local and Unspecified values go through ToUniversalTime, so Unspecified counts as local;
        /// "O" writes round-trip text ending in Z.
        /// </summary>
        private static string UtcText(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            return utc.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes empty; text over 2000 characters keeps its first 2000.
        /// </summary>
        private static string Trim(string value)
        {
            var text = value ?? "";
            return text.Length <= 2000 ? text : text.Substring(0, 2000);
        }
    }
}
