/*
 * Keeps a per-merchant outbox of sale payloads in a local SQLite table and moves each row through
 * statuses as upload results come back. Enqueue inserts a row as pending, MarkAttemptFailed counts
 * failures on pending rows, MarkConflict parks a pending row as conflict, RestoreConflict returns
 * a conflict to pending, MarkVoided closes a conflict as voided, and MarkSynced sets synced
 * whatever the current status. The three conflict-related transitions also update the matching
 * local_sales row in the same transaction, but only when the outbox row actually changed. Each
 * method opens and disposes its own connection, and rows are matched on trimmed merchant and
 * client order ids.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// Immutable snapshot of one outbox row, built from the repository's query results.
    /// </summary>
    public sealed class SalesOutboxEntry
    {
        /// <summary>
        /// Merchant id, client order id and payload must be non-null; a null last error becomes
        /// empty, and a null, empty or whitespace status falls back to pending, so Status is never
        /// blank.
        /// </summary>
        public SalesOutboxEntry(
            string merchantId,
            string clientOrderId,
            string payload,
            int attemptCount,
            string lastError,
            DateTime createdAt,
            string status = "pending")
        {
            MerchantId = merchantId ?? throw new ArgumentNullException(nameof(merchantId));
            ClientOrderId = clientOrderId ?? throw new ArgumentNullException(nameof(clientOrderId));
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
            AttemptCount = attemptCount;
            LastError = lastError ?? string.Empty;
            CreatedAt = createdAt;
            Status = string.IsNullOrWhiteSpace(status) ? "pending" : status;
        }

        public string MerchantId { get; }
        public string ClientOrderId { get; }
        public string Payload { get; }
        public int AttemptCount { get; }
        public string LastError { get; }
        /// <summary>
        /// When built by the repository, this is parsed with RoundtripKind from text written by
        /// UtcText, so it comes back with Kind Utc and is not converted to local time.
        /// </summary>
        public DateTime CreatedAt { get; }
        public string Status { get; }

        /// <summary>
        /// Display label for Status: synced, conflict and voided have their own labels, and every
        /// other value, pending included, gets the pending-upload label.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (Status == "conflict") return "冲突待处理";
                if (Status == "voided") return "已作废";
                if (Status == "synced") return "已同步";
                return "待补传";
            }
        }
    }

    /// <summary>
    /// Holds only the database path; each method opens a fresh connection and disposes it before
    /// returning.
    /// </summary>
    public sealed class SalesOutboxRepository : ISalesOutboxStore
    {
        private readonly string _databasePath;

        /// <summary>
        /// Only a blank path is rejected here; whether the file can be opened is found out when a
        /// connection opens.
        /// </summary>
        public SalesOutboxRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            _databasePath = databasePath;
        }

        /// <summary>
        /// New rows always start pending with zero attempts, an empty error and an empty confirmed
        /// order number, and both timestamps take createdAtUtc. With INSERT OR IGNORE, a row that a
        /// table constraint rejects is skipped without an error, and the row already stored stays
        /// as it was.
        /// </summary>
        public void Enqueue(
            string merchantId,
            string clientOrderId,
            string payload,
            DateTime createdAtUtc)
        {
            ValidateIdentity(merchantId, clientOrderId);
            if (string.IsNullOrWhiteSpace(payload))
                throw new ArgumentException("Outbox payload is required.", nameof(payload));

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT OR IGNORE INTO sales_outbox(
  merchant_id, client_order_id, payload, status, attempt_count,
  last_error, confirmed_order_no, created_at, updated_at)
VALUES(
  @merchant_id, @client_order_id, @payload, 'pending', 0,
  '', '', @created_at, @updated_at)";
                // Ids are trimmed here and in every update, so " A1 " and "A1" address the same
                // row; the payload is stored exactly as given.
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                command.Parameters.AddWithValue("@payload", payload);
                var now = UtcText(createdAtUtc);
                command.Parameters.AddWithValue("@created_at", now);
                command.Parameters.AddWithValue("@updated_at", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Oldest pending rows first, at most limit of them; validation and ordering come from
        /// GetByStatus.
        /// </summary>
        public IReadOnlyList<SalesOutboxEntry> GetPending(string merchantId, int limit)
        {
            return GetByStatus(merchantId, "pending", limit);
        }

        public IReadOnlyList<SalesOutboxEntry> GetConflicts(string merchantId, int limit)
        {
            return GetByStatus(merchantId, "conflict", limit);
        }

        public IReadOnlyList<SalesOutboxEntry> GetVoided(string merchantId, int limit)
        {
            return GetByStatus(merchantId, "voided", limit);
        }

        /// <summary>
        /// Recent activity across every outbox state, newest first.
        /// </summary>
        public IReadOnlyList<SalesOutboxEntry> GetHistory(string merchantId, int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            // A limit of zero or less throws rather than returning an empty list.
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));

            var entries = new List<SalesOutboxEntry>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Unlike GetByStatus, there is no status filter and created_at sorts descending,
                // so the newest rows come first; client_order_id orders rows with the same
                // timestamp.
                command.CommandText = @"
SELECT merchant_id, client_order_id, payload, attempt_count,
       last_error, created_at, status
FROM sales_outbox
WHERE merchant_id = @merchant_id
ORDER BY created_at DESC, client_order_id
LIMIT @limit";
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The reader ordinals must follow the SELECT column order; GetByStatus
                        // repeats the same mapping, so a column change has to be made in both
                        // queries and both readers.
                        entries.Add(new SalesOutboxEntry(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetInt32(3),
                            reader.GetString(4),
                            DateTime.Parse(
                                reader.GetString(5),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind),
                            reader.GetString(6)));
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Shared reader behind GetPending, GetConflicts and GetVoided. created_at is stored as
        /// round-trip UTC text of one fixed shape, so sorting the strings ascending gives oldest
        /// first, and client_order_id keeps the order stable within one timestamp.
        /// </summary>
        private IReadOnlyList<SalesOutboxEntry> GetByStatus(
            string merchantId,
            string status,
            int limit)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (limit <= 0) throw new ArgumentOutOfRangeException(nameof(limit));

            var entries = new List<SalesOutboxEntry>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT merchant_id, client_order_id, payload, attempt_count,
       last_error, created_at, status
FROM sales_outbox
WHERE merchant_id = @merchant_id AND status = @status
ORDER BY created_at, client_order_id
LIMIT @limit";
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                // status comes only from the three public wrappers, never straight from a caller.
                command.Parameters.AddWithValue("@status", status);
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(new SalesOutboxEntry(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetInt32(3),
                            reader.GetString(4),
                            DateTime.Parse(
                                reader.GetString(5),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind),
                            reader.GetString(6)));
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Sets synced, stores the server order number (null stored as empty) and clears
        /// last_error, leaving attempt_count as it was. The WHERE has no status condition, so any
        /// row with these ids is overwritten whatever its status, and local_sales is not touched.
        /// </summary>
        public void MarkSynced(
            string merchantId,
            string clientOrderId,
            string confirmedOrderNumber,
            DateTime updatedAtUtc)
        {
            ValidateIdentity(merchantId, clientOrderId);
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE sales_outbox
SET status = 'synced',
    confirmed_order_no = @order_no,
    last_error = '',
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id";
                command.Parameters.AddWithValue("@order_no", confirmedOrderNumber ?? "");
                command.Parameters.AddWithValue("@updated_at", UtcText(updatedAtUtc));
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts one failed upload: attempt_count goes up by one and last_error is replaced by the
        /// newest message cut to 2000 characters. The pending guard means a row at 2 attempts moves
        /// to 3 only while still pending; for synced, conflict or voided rows the call changes
        /// nothing.
        /// </summary>
        public void MarkAttemptFailed(
            string merchantId,
            string clientOrderId,
            string error,
            DateTime updatedAtUtc)
        {
            ValidateIdentity(merchantId, clientOrderId);
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE sales_outbox
SET attempt_count = attempt_count + 1,
    last_error = @error,
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'pending'";
                command.Parameters.AddWithValue("@error", TrimError(error));
                command.Parameters.AddWithValue("@updated_at", UtcText(updatedAtUtc));
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Moves a pending row to conflict and records the error. Both updates share one
        /// transaction; if either throws, the transaction is disposed without Commit and neither
        /// change is kept.
        /// </summary>
        public void MarkConflict(
            string merchantId,
            string clientOrderId,
            string error,
            DateTime updatedAtUtc)
        {
            ValidateIdentity(merchantId, clientOrderId);
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                int updated;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = @"
UPDATE sales_outbox
SET status = 'conflict',
    last_error = @error,
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'pending'";
                    command.Parameters.AddWithValue("@error", TrimError(error));
                    command.Parameters.AddWithValue("@updated_at", UtcText(updatedAtUtc));
                    command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                    command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                    updated = command.ExecuteNonQuery();
                }

                // updated is the number of outbox rows changed; it is 0 when the row is missing or
                // not pending, and then local_sales is left alone, so local_sales only changes
                // when the outbox row did.
                if (updated > 0)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
UPDATE local_sales
SET status = 'conflict'
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'pending'";
                        command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                        command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                        command.ExecuteNonQuery();
                    }
                }

                // Commit also runs when nothing matched; the transaction is then empty.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reverses MarkConflict: only a conflict row goes back to pending, keeping its last_error
        /// and attempt_count, so GetPending returns it again. local_sales follows only if the
        /// outbox row changed.
        /// </summary>
        public void RestoreConflict(
            string merchantId,
            string clientOrderId,
            DateTime updatedAtUtc)
        {
            ValidateIdentity(merchantId, clientOrderId);
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                int updated;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = @"
UPDATE sales_outbox
SET status = 'pending',
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'conflict'";
                    command.Parameters.AddWithValue("@updated_at", UtcText(updatedAtUtc));
                    command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                    command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                    updated = command.ExecuteNonQuery();
                }

                if (updated > 0)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
UPDATE local_sales
SET status = 'pending'
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'conflict'";
                        command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                        command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Ends a conflict by voiding it; only rows in conflict qualify, so a pending row has to
        /// pass through MarkConflict first. A blank reason is rejected before any connection opens.
        /// </summary>
        public void MarkVoided(
            string merchantId,
            string clientOrderId,
            string reason,
            DateTime updatedAtUtc)
        {
            ValidateIdentity(merchantId, clientOrderId);
            if (string.IsNullOrWhiteSpace(reason))
                throw new ArgumentException("Void reason is required.", nameof(reason));

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                int updated;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The reason is appended to the existing error after a newline (char(10))
                    // instead of replacing it, so the conflict message stays readable. Example:
                    // last_error "price mismatch" becomes "price mismatch", a newline, then the
                    // prefixed reason; an empty last_error becomes just the prefixed reason.
                    command.CommandText = @"
UPDATE sales_outbox
SET status = 'voided',
    last_error = CASE
      WHEN last_error = '' THEN @reason
      ELSE last_error || char(10) || @reason
    END,
    updated_at = @updated_at
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'conflict'";
                    // The fixed prefix is added after TrimError, so the stored reason can run a
                    // few characters past 2000, and the combined last_error has no length cap.
                    command.Parameters.AddWithValue("@reason", "人工作废：" + TrimError(reason));
                    command.Parameters.AddWithValue("@updated_at", UtcText(updatedAtUtc));
                    command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                    command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                    updated = command.ExecuteNonQuery();
                }

                if (updated > 0)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
UPDATE local_sales
SET status = 'voided'
WHERE merchant_id = @merchant_id AND client_order_id = @client_order_id
  AND status = 'conflict'";
                        command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                        command.Parameters.AddWithValue("@client_order_id", clientOrderId.Trim());
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Makes sure the native SQLite library is loaded before a connection is built; the
        /// connection comes back already open, and the caller owns and disposes it.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            var connection = new SQLiteConnection(
                SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Guard shared by every write; whitespace-only ids count as missing.
        /// </summary>
        private static void ValidateIdentity(string merchantId, string clientOrderId)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (string.IsNullOrWhiteSpace(clientOrderId))
                throw new ArgumentException("Client order id is required.", nameof(clientOrderId));
        }

        /// <summary>
        /// Local and Unspecified values go through ToUniversalTime, so Unspecified is treated as
        /// local time; "O" then writes round-trip text ending in Z, which the readers parse back as
        /// a UTC DateTime.
        /// </summary>
        private static string UtcText(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            return utc.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes empty; longer text keeps its first 2000 characters, so a 2500-character
        /// message is stored as characters 0 to 1999.
        /// </summary>
        private static string TrimError(string error)
        {
            var value = error ?? "";
            return value.Length <= 2000 ? value : value.Substring(0, 2000);
        }
    }
}
