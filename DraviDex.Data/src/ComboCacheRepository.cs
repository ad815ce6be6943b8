/*
 * Mirrors each merchant's set bundles in a local SQLite database as two tables: header rows in
 * cached_combos and per-goods component rows in cached_combo_items, both keyed by merchant id. A
 * bulk replace deletes and rewrites one merchant's rows in a single transaction. Reads fetch
 * headers first, then attach each bundle's components through LoadComponents on the same
 * connection, and turn the text-stored prices back into decimals via ComboRow. Every public call
 * opens and closes its own connection, so the class keeps no state besides the database path and
 * calls need no set order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// Each instance remembers only the database path and keeps no connection between calls, so one
    /// instance can serve any merchant id passed in.
    /// </summary>
    public sealed class ComboCacheRepository : IComboCacheWriter
    {
        private readonly string _databasePath;

        /// <summary>
        /// A null, empty or whitespace path is rejected here, so OpenConnection never builds a
        /// connection string from it.
        /// </summary>
        public ComboCacheRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            _databasePath = databasePath;
        }

        /// <summary>
        /// Replaces every bundle of one merchant with the given sequence and leaves other
        /// merchants' rows untouched. An exception anywhere, such as a null entry or a failing
        /// insert, leaves the transaction uncommitted. Disposing it then rolls back the deletes, so
        /// the old cache stays as it was.
        /// </summary>
        public void ReplaceMerchantCombos(string merchantId, IEnumerable<CachedCombo> combos)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (combos == null)
                throw new ArgumentNullException(nameof(combos));

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // Both tables are cleared for this merchant in the same transaction, so after
                // commit no component row of an old bundle can remain beside the new headers.
                Execute(connection, transaction,
                    "DELETE FROM cached_combo_items WHERE merchant_id = @mid",
                    merchantId);
                Execute(connection, transaction,
                    "DELETE FROM cached_combos WHERE merchant_id = @mid",
                    merchantId);

                foreach (var combo in combos)
                {
                    // Null entries are found only during enumeration, after the deletes have run;
                    // throwing still discards those deletes because Commit is never reached.
                    if (combo == null)
                        throw new ArgumentException("Combos collection cannot contain null.", nameof(combos));

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
INSERT INTO cached_combos(
  merchant_id, combo_id, name, barcode, selling_price, member_price,
  image_url, available_sets)
VALUES(
  @mid, @id, @name, @barcode, @selling, @member, @image, @sets)";
                        command.Parameters.AddWithValue("@mid", merchantId);
                        command.Parameters.AddWithValue("@id", combo.ComboId);
                        command.Parameters.AddWithValue("@name", combo.Name);
                        command.Parameters.AddWithValue("@barcode", combo.Barcode);
                        // Prices are stored as invariant-culture text, for example 12.50m becomes
                        // "12.50", so ParseDecimal reads them back exactly whatever the machine's
                        // regional settings.
                        command.Parameters.AddWithValue("@selling", combo.SellingPrice.ToString(CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@member", combo.MemberPrice.ToString(CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@image", combo.ImageUrl);
                        // AvailableSets was already clamped to zero or more by the CachedCombo
                        // constructor.
                        command.Parameters.AddWithValue("@sets", combo.AvailableSets);
                        command.ExecuteNonQuery();
                    }

                    // Components were merged by goods id when the CachedCombo was built, so each
                    // goods id is inserted at most once per bundle, carrying the summed quantity.
                    foreach (var component in combo.Components)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO cached_combo_items(
  merchant_id, combo_id, goods_id, goods_name, quantity)
VALUES(
  @mid, @combo, @goods, @name, @quantity)";
                            command.Parameters.AddWithValue("@mid", merchantId);
                            command.Parameters.AddWithValue("@combo", combo.ComboId);
                            command.Parameters.AddWithValue("@goods", component.GoodsId);
                            command.Parameters.AddWithValue("@name", component.GoodsName);
                            command.Parameters.AddWithValue("@quantity", component.Quantity);
                            command.ExecuteNonQuery();
                        }
                    }
                }

                // Reached only when every insert succeeded; only now do the deletes and inserts
                // take effect together.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns the merchant's bundles sorted by name, with combo id breaking ties, each with
        /// its components attached; an unknown merchant yields an empty list.
        /// </summary>
        public IReadOnlyList<CachedCombo> GetAll(string merchantId)
        {
            // Headers are buffered here so the reader is closed before any component query runs on
            // the same connection.
            var headers = new List<ComboRow>();
            using (var connection = OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT combo_id, name, barcode, selling_price, member_price,
       image_url, available_sets
FROM cached_combos
WHERE merchant_id = @mid
ORDER BY name, combo_id";
                    command.Parameters.AddWithValue("@mid", merchantId);
                    using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Index order must match the SELECT list: 3 and 4 are the price texts and
                        // 6 is the set count.
                        headers.Add(new ComboRow(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            reader.GetString(4),
                            reader.GetString(5),
                            reader.GetInt32(6)));
                    }
                }

                // Each buffered header costs one more query, so 20 bundles mean 21 queries on one
                // connection.
                var result = new List<CachedCombo>(headers.Count);
                foreach (var header in headers)
                    result.Add(header.ToCombo(LoadComponents(connection, merchantId, header.ComboId)));
                return result;
            }
        }

        /// <summary>
        /// Finds one bundle of the merchant by exact barcode, or returns null when the barcode is
        /// blank or nothing matches.
        /// </summary>
        public CachedCombo GetByBarcode(string merchantId, string barcode)
        {
            // Blank input returns before a connection is opened, so it never matches bundles
            // stored with an empty barcode.
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // With no ORDER BY, LIMIT 1 leaves it to SQLite which row comes back when several
                // bundles share a barcode.
                command.CommandText = @"
SELECT combo_id, name, barcode, selling_price, member_price,
       image_url, available_sets
FROM cached_combos
WHERE merchant_id = @mid AND barcode = @barcode
LIMIT 1";
                command.Parameters.AddWithValue("@mid", merchantId);
                command.Parameters.AddWithValue("@barcode", barcode);
                ComboRow header;
                using (var reader = command.ExecuteReader())
                {
                    // Returning inside the using blocks still disposes the reader, the command and
                    // the connection.
                    if (!reader.Read()) return null;
                    header = new ComboRow(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetString(4),
                        reader.GetString(5),
                        reader.GetInt32(6));
                }
                // The header reader is closed by this point, so the component query can run on the
                // same connection.
                return header.ToCombo(LoadComponents(connection, merchantId, header.ComboId));
            }
        }

        /// <summary>
        /// Lowers one bundle's cached set count after a sale. A quantity of zero or less, or a
        /// blank combo id, does nothing, and an unknown id updates no rows without raising an
        /// error.
        /// </summary>
        public void DecreaseAvailableSets(string merchantId, string comboId, int quantity)
        {
            if (quantity <= 0 || string.IsNullOrWhiteSpace(comboId)) return;
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The floor is applied in one SQL statement: 3 sets minus a sale of 5 gives MAX(0,
                // -2) = 0, so the count never goes negative.
                command.CommandText = @"
UPDATE cached_combos
SET available_sets = MAX(0, available_sets - @quantity)
WHERE merchant_id = @mid AND combo_id = @id";
                command.Parameters.AddWithValue("@quantity", quantity);
                command.Parameters.AddWithValue("@mid", merchantId);
                command.Parameters.AddWithValue("@id", comboId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads one bundle's component rows, ordered by goods name then goods id, on a connection
        /// the caller owns and keeps open; this method does not dispose it.
        /// </summary>
        private IReadOnlyList<CachedComboComponent> LoadComponents(
            SQLiteConnection connection, string merchantId, string comboId)
        {
            var result = new List<CachedComboComponent>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT goods_id, goods_name, quantity
FROM cached_combo_items
WHERE merchant_id = @mid AND combo_id = @combo
ORDER BY goods_name, goods_id";
                command.Parameters.AddWithValue("@mid", merchantId);
                command.Parameters.AddWithValue("@combo", comboId);
                using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // Each row goes through the CachedComboComponent constructor, which throws on
                    // a blank goods id or a quantity of zero or less.
                    result.Add(new CachedComboComponent(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetInt32(2)));
                }
            }
            return result;
        }

        /// <summary>
        /// Every caller wraps the returned open connection in a using block;
        /// SQLiteNativeBootstrap.EnsureLoaded runs before each connection is created.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            var connection = new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }

        private static void Execute(
            SQLiteConnection connection,
            SQLiteTransaction transaction,
            string sql,
            string merchantId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@mid", merchantId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reverses the invariant-culture text written by ReplaceMerchantCombos; text that is not a
        /// number throws FormatException.
        /// </summary>
        private static decimal ParseDecimal(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds a header row with its prices still as text, so the reader can close before prices
        /// are parsed and components are loaded.
        /// </summary>
        private sealed class ComboRow
        {
            public ComboRow(
                string comboId,
                string name,
                string barcode,
                string sellingPrice,
                string memberPrice,
                string imageUrl,
                int availableSets)
            {
                ComboId = comboId;
                Name = name;
                Barcode = barcode;
                SellingPrice = sellingPrice;
                MemberPrice = memberPrice;
                ImageUrl = imageUrl;
                AvailableSets = availableSets;
            }

            public string ComboId { get; }
            public string Name { get; }
            public string Barcode { get; }
            public string SellingPrice { get; }
            public string MemberPrice { get; }
            public string ImageUrl { get; }
            public int AvailableSets { get; }

            /// <summary>
            /// Parses both prices and passes everything to the CachedCombo constructor, which also
            /// merges duplicate components and clamps the set count.
            /// </summary>
            public CachedCombo ToCombo(IReadOnlyList<CachedComboComponent> components)
            {
                return new CachedCombo(
                    ComboId,
                    Name,
                    Barcode,
                    ParseDecimal(SellingPrice),
                    ParseDecimal(MemberPrice),
                    ImageUrl,
                    AvailableSets,
                    components);
            }
        }
    }
}
