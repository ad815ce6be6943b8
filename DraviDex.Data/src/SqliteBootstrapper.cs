/*
 * Prepares the local SQLite database file for use. Initialize loads the native engine, creates the
 * folder and reads the stored schema version. If an existing file is older, it copies that file to
 * a .bak. It then creates any missing tables and indexes, adds any columns that older files lack,
 * and writes the current version into schema_meta. BuildConnectionString is shared with the
 * repositories, so every connection opens the same absolute file with the same settings.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace DraviDex.Data
{
    public static class SqliteBootstrapper
    {
        /// <summary>
        /// Written to schema_meta at the end of every successful Initialize. An existing file whose
        /// stored version is lower than this gets one backup before migration.
        /// </summary>
        public const int CurrentSchemaVersion = 12;
        /// <summary>
        /// After each new backup, older ones are deleted until at most this many .pre-v*.bak copies
        /// of the database remain.
        /// </summary>
        private const int MaximumPreMigrationBackups = 5;

        /// <summary>
        /// Must run before the repositories use the file, because they open connections without
        /// creating tables. Every step creates or adds only what is missing, so it can run on each
        /// start.
        /// </summary>
        public static void Initialize(string databasePath)
        {
            // The native engine has to be loaded before any SQLiteConnection is created, including
            // the one ReadSchemaVersion opens.
            SQLiteNativeBootstrap.EnsureLoaded();
            if (String.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", "databasePath");
            }

            // The folder is created first so that opening the connection can create the database
            // file inside it. CreateDirectory does nothing when the folder already exists.
            string directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            if (!String.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Read before anything writes to the file, so the backup copies the file exactly as
            // the older version left it.
            int priorSchemaVersion = ReadSchemaVersion(databasePath);
            // A new file is never backed up. An existing file reading 0, for example one without
            // schema_meta, is backed up, as is any stored version below the current one.
            if (File.Exists(databasePath) && priorSchemaVersion < CurrentSchemaVersion)
            {
                BackupBeforeMigration(databasePath, priorSchemaVersion);
            }

            using (SQLiteConnection connection = new SQLiteConnection(BuildConnectionString(databasePath)))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                // Every statement is CREATE ... IF NOT EXISTS, so the script leaves existing
                // tables and their columns unchanged. Columns added to a table since it was first
                // created must therefore also appear in the ALTER steps below, or older files will
                // never get them.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS schema_meta (
  key TEXT PRIMARY KEY,
  value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS cached_goods (
  merchant_id TEXT NOT NULL,
  goods_id TEXT NOT NULL,
  name TEXT NOT NULL,
  barcode TEXT NOT NULL DEFAULT '',
  stock TEXT NOT NULL,
  unit TEXT NOT NULL DEFAULT '',
  selling_price TEXT NOT NULL,
  member_price TEXT NOT NULL,
  wholesale_price TEXT NOT NULL,
  is_boxable INTEGER NOT NULL,
  box_qty INTEGER NOT NULL,
  box_price TEXT NOT NULL DEFAULT '0',
  is_weighing INTEGER NOT NULL DEFAULT 0,
  image_url TEXT NOT NULL DEFAULT '',
  category_id TEXT NOT NULL DEFAULT '',
  category_name TEXT NOT NULL DEFAULT '',
  top_category_id TEXT NOT NULL DEFAULT '',
  top_category_name TEXT NOT NULL DEFAULT '',
  top_category_sort_order INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (merchant_id, goods_id)
);
CREATE INDEX IF NOT EXISTS ix_cached_goods_barcode
  ON cached_goods(merchant_id, barcode);
CREATE INDEX IF NOT EXISTS ix_cached_goods_merchant_name
  ON cached_goods(merchant_id, name);
CREATE TABLE IF NOT EXISTS cached_combos (
  merchant_id TEXT NOT NULL,
  combo_id TEXT NOT NULL,
  name TEXT NOT NULL,
  barcode TEXT NOT NULL DEFAULT '',
  selling_price TEXT NOT NULL DEFAULT '0',
  member_price TEXT NOT NULL DEFAULT '0',
  image_url TEXT NOT NULL DEFAULT '',
  available_sets INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (merchant_id, combo_id)
);
CREATE INDEX IF NOT EXISTS ix_cached_combos_barcode
  ON cached_combos(merchant_id, barcode);
CREATE INDEX IF NOT EXISTS ix_cached_combos_name
  ON cached_combos(merchant_id, name);
CREATE TABLE IF NOT EXISTS cached_combo_items (
  merchant_id TEXT NOT NULL,
  combo_id TEXT NOT NULL,
  goods_id TEXT NOT NULL,
  goods_name TEXT NOT NULL DEFAULT '',
  quantity INTEGER NOT NULL,
  PRIMARY KEY (merchant_id, combo_id, goods_id)
);
CREATE INDEX IF NOT EXISTS ix_cached_combo_items_combo
  ON cached_combo_items(merchant_id, combo_id);
CREATE TABLE IF NOT EXISTS sales_outbox (
  merchant_id TEXT NOT NULL,
  client_order_id TEXT NOT NULL,
  payload TEXT NOT NULL,
  status TEXT NOT NULL DEFAULT 'pending',
  attempt_count INTEGER NOT NULL DEFAULT 0,
  last_error TEXT NOT NULL DEFAULT '',
  confirmed_order_no TEXT NOT NULL DEFAULT '',
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (merchant_id, client_order_id)
);
CREATE INDEX IF NOT EXISTS ix_sales_outbox_pending
  ON sales_outbox(merchant_id, status, created_at);
CREATE TABLE IF NOT EXISTS local_sales (
  merchant_id TEXT NOT NULL,
  client_order_id TEXT NOT NULL,
  order_number TEXT NOT NULL DEFAULT '',
  created_at TEXT NOT NULL,
  total TEXT NOT NULL,
  discount TEXT NOT NULL,
  round_off TEXT NOT NULL,
  payment_method TEXT NOT NULL,
  status TEXT NOT NULL,
  item_count INTEGER NOT NULL,
  details_text TEXT NOT NULL DEFAULT '',
  customer_name TEXT NOT NULL DEFAULT '',
  customer_phone TEXT NOT NULL DEFAULT '',
  customer_type TEXT NOT NULL DEFAULT '',
  PRIMARY KEY (merchant_id, client_order_id)
);
CREATE INDEX IF NOT EXISTS ix_local_sales_recent
  ON local_sales(merchant_id, created_at DESC);
CREATE TABLE IF NOT EXISTS cached_wholesale_customers (
  merchant_id TEXT NOT NULL,
  customer_id TEXT NOT NULL,
  name TEXT NOT NULL,
  phone TEXT NOT NULL DEFAULT '',
  address TEXT NOT NULL DEFAULT '',
  credit_balance TEXT NOT NULL,
  credit_limit TEXT NOT NULL,
  customer_type TEXT NOT NULL DEFAULT 'wholesale',
  updated_at TEXT NOT NULL,
  PRIMARY KEY (merchant_id, customer_id)
);
CREATE INDEX IF NOT EXISTS ix_cached_wholesale_customers_name
  ON cached_wholesale_customers(merchant_id, name);
CREATE TABLE IF NOT EXISTS shift_audits (
  merchant_id TEXT NOT NULL,
  audit_id TEXT NOT NULL,
  employee_name TEXT NOT NULL DEFAULT '',
  started_at TEXT NOT NULL,
  closed_at TEXT NOT NULL DEFAULT '',
  expected_cash TEXT NOT NULL,
  counted_cash TEXT NOT NULL,
  variance TEXT NOT NULL,
  variance_reason TEXT NOT NULL DEFAULT '',
  server_shift_id TEXT NOT NULL DEFAULT '',
  server_order_count INTEGER NOT NULL DEFAULT 0,
  server_total_amount TEXT NOT NULL DEFAULT '0',
  status TEXT NOT NULL,
  last_error TEXT NOT NULL DEFAULT '',
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  PRIMARY KEY (merchant_id, audit_id)
);
CREATE INDEX IF NOT EXISTS ix_shift_audits_recent
  ON shift_audits(merchant_id, started_at DESC);
CREATE TABLE IF NOT EXISTS return_receipts (
  merchant_id TEXT NOT NULL,
  return_id TEXT NOT NULL,
  order_id TEXT NOT NULL DEFAULT '',
  created_at TEXT NOT NULL,
  reason TEXT NOT NULL DEFAULT '',
  refund_status TEXT NOT NULL DEFAULT '',
  refund_total TEXT NOT NULL,
  refund_cash TEXT NOT NULL,
  refund_online TEXT NOT NULL,
  refund_balance TEXT NOT NULL,
  signature_path TEXT NOT NULL DEFAULT '',
  receipt_json TEXT NOT NULL,
  PRIMARY KEY (merchant_id, return_id)
);
CREATE INDEX IF NOT EXISTS ix_return_receipts_recent
  ON return_receipts(merchant_id, created_at DESC);
CREATE TABLE IF NOT EXISTS held_orders (
  merchant_id TEXT NOT NULL,
  held_id TEXT NOT NULL,
  employee_id TEXT NOT NULL DEFAULT '',
  employee_name TEXT NOT NULL DEFAULT '',
  created_at TEXT NOT NULL,
  item_count INTEGER NOT NULL DEFAULT 0,
  total TEXT NOT NULL DEFAULT '0',
  payload TEXT NOT NULL,
  PRIMARY KEY (merchant_id, held_id)
);
CREATE INDEX IF NOT EXISTS ix_held_orders_employee_recent
  ON held_orders(merchant_id, employee_id, created_at DESC);
UPDATE local_sales
SET status = 'conflict'
WHERE status = 'pending'
  AND EXISTS (
    SELECT 1
    FROM sales_outbox
    WHERE sales_outbox.merchant_id = local_sales.merchant_id
      AND sales_outbox.client_order_id = local_sales.client_order_id
      AND sales_outbox.status = 'conflict'
  );";
                // The UPDATE at the end of the script runs on every start. A local sale still
                // 'pending' is set to 'conflict' when its outbox row, matched on merchant and
                // client order id, is 'conflict'. Sales without an outbox row keep their status.
                command.ExecuteNonQuery();

                bool hasBoxPriceColumn = false;
                using (SQLiteCommand infoCommand = connection.CreateCommand())
                {
                    infoCommand.CommandText = "PRAGMA table_info(cached_goods)";
                    using (SQLiteDataReader reader = infoCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (String.Equals(
                                reader.GetString(1),
                                "box_price",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                hasBoxPriceColumn = true;
                                break;
                            }
                        }
                    }
                }
                // SQLite accepts ADD COLUMN ... NOT NULL only with a non-null default, so existing
                // rows read '0' afterwards.
                if (!hasBoxPriceColumn)
                {
                    using (SQLiteCommand alterCommand = connection.CreateCommand())
                    {
                        alterCommand.CommandText = "ALTER TABLE cached_goods ADD COLUMN box_price TEXT NOT NULL DEFAULT '0'";
                        alterCommand.ExecuteNonQuery();
                    }
                }

                // Same check as for box_price. After the column is added, existing rows read 0.
                bool hasIsWeighingColumn = false;
                using (SQLiteCommand checkCommand = connection.CreateCommand())
                {
                    checkCommand.CommandText = "PRAGMA table_info(cached_goods)";
                    using (SQLiteDataReader reader = checkCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (String.Equals(reader.GetString(1), "is_weighing", StringComparison.OrdinalIgnoreCase))
                            {
                                hasIsWeighingColumn = true;
                                break;
                            }
                        }
                    }
                }
                if (!hasIsWeighingColumn)
                {
                    using (SQLiteCommand alterCommand = connection.CreateCommand())
                    {
                        alterCommand.CommandText = "ALTER TABLE cached_goods ADD COLUMN is_weighing INTEGER NOT NULL DEFAULT 0";
                        alterCommand.ExecuteNonQuery();
                    }
                }

                AddTableColumnIfMissing(connection, "local_sales", "details_text", "TEXT NOT NULL DEFAULT ''");
                AddTableColumnIfMissing(connection, "local_sales", "customer_name", "TEXT NOT NULL DEFAULT ''");
                AddTableColumnIfMissing(connection, "local_sales", "customer_phone", "TEXT NOT NULL DEFAULT ''");
                AddTableColumnIfMissing(connection, "local_sales", "customer_type", "TEXT NOT NULL DEFAULT ''");
                AddCachedGoodsColumnIfMissing(connection, "category_id", "TEXT NOT NULL DEFAULT ''");
                AddCachedGoodsColumnIfMissing(connection, "category_name", "TEXT NOT NULL DEFAULT ''");
                AddCachedGoodsColumnIfMissing(connection, "top_category_id", "TEXT NOT NULL DEFAULT ''");
                AddCachedGoodsColumnIfMissing(connection, "top_category_name", "TEXT NOT NULL DEFAULT ''");
                AddCachedGoodsColumnIfMissing(connection, "top_category_sort_order", "INTEGER NOT NULL DEFAULT 0");

                // The version is stamped last. If any step above throws, the stored version stays
                // old, and the next start backs up and migrates again. INSERT OR REPLACE on the
                // primary key keeps a single schema_version row.
                using (SQLiteCommand versionCommand = connection.CreateCommand())
                {
                    versionCommand.CommandText = @"
INSERT OR REPLACE INTO schema_meta(key, value)
VALUES('schema_version', '" + CurrentSchemaVersion + @"');";
                    versionCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// FailIfMissing false lets Open create an empty database, which is why ReadSchemaVersion
        /// checks File.Exists first. Pooling lets the many short-lived repository connections reuse
        /// open handles.
        /// </summary>
        internal static string BuildConnectionString(string databasePath)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder
            {
                DataSource = Path.GetFullPath(databasePath),
                Version = 3,
                Pooling = true,
                FailIfMissing = false,
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Returns 0 in each of these cases: the file is missing; the query throws (for example, no
        /// schema_meta table); no row exists, so ExecuteScalar gives null; or the text is not an
        /// integer.
        /// </summary>
        private static int ReadSchemaVersion(string databasePath)
        {
            // Checked before opening, because an open with FailIfMissing false would create the
            // file.
            if (!File.Exists(databasePath))
            {
                return 0;
            }
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(BuildConnectionString(databasePath)))
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = "SELECT value FROM schema_meta WHERE key='schema_version' LIMIT 1";
                    int version;
                    object value = command.ExecuteScalar();
                    return Int32.TryParse(value as string, out version) ? version : 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds one cached_goods column only if it is absent. columnName and definition go into the
        /// SQL text as given, so they must be a valid identifier and a valid column definition.
        /// </summary>
        private static void AddCachedGoodsColumnIfMissing(
            SQLiteConnection connection,
            string columnName,
            string definition)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(cached_goods)";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (String.Equals(
                            reader.GetString(1),
                            columnName,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }
                }
            }

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "ALTER TABLE cached_goods ADD COLUMN " + columnName + " " + definition;
                command.ExecuteNonQuery();
            }
        }

        private static void AddTableColumnIfMissing(
            SQLiteConnection connection,
            string tableName,
            string columnName,
            string definition)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(" + tableName + ")";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (String.Equals(
                            reader.GetString(1),
                            columnName,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }
                }
            }

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + definition;
                command.ExecuteNonQuery();
            }
        }

        private static void BackupBeforeMigration(string databasePath, int previousSchemaVersion)
        {
            string fullPath = Path.GetFullPath(databasePath);
            string directory = Path.GetDirectoryName(fullPath);
            string fileName = Path.GetFileName(fullPath);
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
            string backupPath = Path.Combine(
                directory,
                fileName + ".pre-v" + previousSchemaVersion + "-" + timestamp + ".bak");
            // With overwrite false, Copy throws if a file with that exact name already exists, and
            // Initialize stops before changing the database.
            File.Copy(fullPath, backupPath, false);

            string[] backups = Directory.GetFiles(
                directory,
                fileName + ".pre-v*.bak",
                SearchOption.TopDirectoryOnly);
            // The names differ only after the shared prefix. They are ordered by version number,
            // then by timestamp, and the names that sort first are removed.
            int prefixLength = (fileName + ".pre-v").Length;
            Array.Sort(backups, (a, b) => String.Compare(
                BackupSortKey(a, prefixLength),
                BackupSortKey(b, prefixLength),
                StringComparison.OrdinalIgnoreCase));
            // Example: seven backups give removeCount 2, and the first two sorted names are
            // deleted. With five or fewer backups the count is zero or negative, and the loop does
            // not run.
            int removeCount = backups.Length - MaximumPreMigrationBackups;
            for (int i = 0; i < removeCount; i++)
            {
                File.Delete(backups[i]);
            }
        }

        private static string BackupSortKey(string path, int prefixLength)
        {
            string name = Path.GetFileName(path);
            string rest = name.Length > prefixLength ? name.Substring(prefixLength) : name;
            int dash = rest.IndexOf('-');
            int version;
            if (dash > 0 && Int32.TryParse(rest.Substring(0, dash), out version))
            {
                return version.ToString("D10") + rest.Substring(dash);
            }
            return rest;
        }
    }
}
