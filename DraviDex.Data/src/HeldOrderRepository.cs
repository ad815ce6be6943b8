/*
 * Stores parked carts in the held_orders table and hands them back on request. HeldOrderRecord
 * validates and normalises one parked cart. HeldOrderRepository writes it with Save, lists a
 * cashier's carts newest first with GetAll, and either discards one with Delete or restores it
 * with Take, which reads and removes the row in one transaction. Every public method opens its own
 * connection through OpenConnection and disposes it before returning, so no connection state is
 * shared between calls. Timestamps and totals are written as invariant-culture text and parsed
 * back with the same formats, so Save and GetAll must keep their formats in step.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// One queued order that the cashier deliberately parked. The payload
    /// is opaque to the data layer so the UI can evolve its cart shape
    /// (new fields like weighed-by or age-verified) without requiring
    /// schema changes.
    /// </summary>
    public sealed class HeldOrderRecord
    {
        /// <summary>
        /// Merchant id, held id and payload must be non-blank or an ArgumentException is thrown.
        /// The employee fields fall back to empty strings so they still match the empty-employee
        /// filter the repository uses. A negative item count is clamped to zero, so -3 becomes 0.
        /// Total is kept as given, with no range check.
        /// </summary>
        public HeldOrderRecord(
            string merchantId,
            string heldId,
            string employeeId,
            string employeeName,
            DateTime createdAt,
            int itemCount,
            decimal total,
            string payload)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
            {
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            }
            if (string.IsNullOrWhiteSpace(heldId))
            {
                throw new ArgumentException("Held order id is required.", nameof(heldId));
            }
            if (string.IsNullOrWhiteSpace(payload))
            {
                throw new ArgumentException("Held order payload is required.", nameof(payload));
            }
            MerchantId = merchantId;
            HeldId = heldId;
            EmployeeId = employeeId ?? string.Empty;
            EmployeeName = employeeName ?? string.Empty;
            CreatedAt = createdAt;
            ItemCount = Math.Max(0, itemCount);
            Total = total;
            Payload = payload;
        }

        public string MerchantId { get; }
        public string HeldId { get; }
        public string EmployeeId { get; }
        public string EmployeeName { get; }
        public DateTime CreatedAt { get; }
        public int ItemCount { get; }
        public decimal Total { get; }
        public string Payload { get; }

        /// <summary>
        /// Second precision only, so the milliseconds that Save writes are dropped from this
        /// display text.
        /// </summary>
        public string CreatedAtText => CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Count followed by a fixed unit label, so an ItemCount of 3 gives "3 件".
        /// </summary>
        public string ItemCountText => ItemCount + " 件";
    }

    /// <summary>
    /// Parks unfinished carts so a cashier can start serving the next
    /// customer and resume the held one later. Rows are keyed on
    /// (merchant_id, held_id) and further scoped by employee_id, so a busy
    /// store doesn't have cashiers reach into each other's parked orders.
    /// </summary>
    public sealed class HeldOrderRepository
    {
        /// <summary>
        /// Checked non-blank once in the constructor, then passed to
        /// SqliteBootstrapper.BuildConnectionString every time a connection is opened.
        /// </summary>
        private readonly string _databasePath;

        public HeldOrderRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            }
            _databasePath = databasePath;
        }

        public void Save(HeldOrderRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // INSERT OR REPLACE means a row that clashes on the table's key is overwritten
                // rather than rejected, so saving the same held id again updates that parked cart
                // in place.
                command.CommandText = @"
INSERT OR REPLACE INTO held_orders(
  merchant_id, held_id, employee_id, employee_name, created_at,
  item_count, total, payload)
VALUES(
  @mid, @id, @employee_id, @employee_name, @created,
  @count, @total, @payload)";
                command.Parameters.AddWithValue("@mid", record.MerchantId);
                command.Parameters.AddWithValue("@id", record.HeldId);
                command.Parameters.AddWithValue("@employee_id", record.EmployeeId);
                command.Parameters.AddWithValue("@employee_name", record.EmployeeName);
                // Fixed-width, zero-padded local-time text with milliseconds. GetAll parses
                // exactly this pattern and sorts on it as text, which is chronological only
                // because every value has the same width and field order.
                command.Parameters.AddWithValue(
                    "@created", record.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@count", record.ItemCount);
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // culture is, so decimal.Parse in GetAll reads the same value back.
                command.Parameters.AddWithValue(
                    "@total", record.Total.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@payload", record.Payload);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Most recent held orders for the (merchant, employee) pair,
        /// newest first. Default cap keeps the in-memory list small for
        /// the caller.
        /// </summary>
        public IReadOnlyList<HeldOrderRecord> GetAll(string merchantId, string employeeId, int limit = 200)
        {
            var result = new List<HeldOrderRecord>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT merchant_id, held_id, employee_id, employee_name, created_at,
       item_count, total, payload
FROM held_orders
WHERE merchant_id = @mid AND employee_id = @employee
ORDER BY created_at DESC
LIMIT @limit";
                command.Parameters.AddWithValue("@mid", merchantId);
                // A null employee id is matched as the empty string, the same value
                // HeldOrderRecord stores for a null employee, so carts saved without an employee
                // are still found.
                command.Parameters.AddWithValue("@employee", employeeId ?? string.Empty);
                // The limit is clamped to at least 1, so passing 0 or a negative value returns at
                // most one row rather than none or an error.
                command.Parameters.AddWithValue("@limit", Math.Max(1, limit));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column positions must match the SELECT list. A created_at that is not in
                        // the exact Save format, or a malformed total, makes the parse throw and
                        // aborts the whole listing.
                        result.Add(new HeldOrderRecord(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            DateTime.ParseExact(
                                reader.GetString(4), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            reader.GetInt32(5),
                            decimal.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                            reader.GetString(7)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes a cart without reading it first. The employee id is part of the match, and when
        /// no row matches, nothing happens and no error is raised.
        /// </summary>
        public void Delete(string merchantId, string employeeId, string heldId)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
DELETE FROM held_orders
WHERE merchant_id = @mid
  AND employee_id = @employee
  AND held_id = @id";
                command.Parameters.AddWithValue("@mid", merchantId);
                command.Parameters.AddWithValue("@employee", employeeId ?? string.Empty);
                command.Parameters.AddWithValue("@id", heldId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the payload for a held order and removes the row in
        /// the same transaction so a restore cannot also be re-picked by a
        /// concurrent window. Returns null if the order is missing.
        /// </summary>
        public string Take(string merchantId, string employeeId, string heldId)
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // Stays null when no row matches, which is the signal to roll back and return null
                // instead of deleting anything.
                string payload = null;
                using (var read = connection.CreateCommand())
                {
                    read.Transaction = transaction;
                    read.CommandText = @"
SELECT payload
FROM held_orders
WHERE merchant_id = @mid
  AND employee_id = @employee
  AND held_id = @id
LIMIT 1";
                    read.Parameters.AddWithValue("@mid", merchantId);
                    read.Parameters.AddWithValue("@employee", employeeId ?? string.Empty);
                    read.Parameters.AddWithValue("@id", heldId);
                    using (var reader = read.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            payload = reader.GetString(0);
                        }
                    }
                }
                if (payload == null)
                {
                    transaction.Rollback();
                    return null;
                }
                // The delete runs inside the same transaction as the read, so the row only
                // disappears once Commit succeeds. If the delete throws, the uncommitted
                // transaction is disposed and rolled back, and the row stays in place.
                using (var delete = connection.CreateCommand())
                {
                    delete.Transaction = transaction;
                    delete.CommandText = @"
DELETE FROM held_orders
WHERE merchant_id = @mid
  AND employee_id = @employee
  AND held_id = @id";
                    delete.Parameters.AddWithValue("@mid", merchantId);
                    delete.Parameters.AddWithValue("@employee", employeeId ?? string.Empty);
                    delete.Parameters.AddWithValue("@id", heldId);
                    delete.ExecuteNonQuery();
                }
                transaction.Commit();
                return payload;
            }
        }

        /// <summary>
        /// Calls SQLiteNativeBootstrap.EnsureLoaded before any SQLiteConnection is built, then
        /// returns an open connection. The caller owns that connection and must dispose it, as
        /// every method here does with using.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            var connection = new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }
    }
}
