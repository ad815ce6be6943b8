/*
 * Mirrors each merchant's product list in the local SQLite table cached_goods, keyed by merchant
 * id and goods id. A bulk replace deletes and reinserts one merchant's rows in a single
 * transaction. The lookups share one SELECT column list and ReadGoods, which rebuilds CachedGoods
 * objects from it, while DecreaseStock reads, lowers and writes back stock inside a transaction.
 * Decimals are stored as invariant-culture text and flags as 0/1 integers, and each public method
 * opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    /// <summary>
    /// Holds no connection and no in-memory copy of the goods; each call opens its own connection
    /// from the stored path.
    /// </summary>
    public sealed class GoodsCacheRepository : IGoodsCacheWriter
    {
        private readonly string _databasePath;

        /// <summary>
        /// A blank path is rejected up front; the path is used unchanged for every connection
        /// string.
        /// </summary>
        public GoodsCacheRepository(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Database path is required.", nameof(databasePath));
            _databasePath = databasePath;
        }

        /// <summary>
        /// Replaces the whole product list of one merchant. If any item is null or any insert
        /// fails, disposing the uncommitted transaction rolls it back and the previous list
        /// survives intact. An empty sequence leaves the merchant with no goods.
        /// </summary>
        public void ReplaceMerchantGoods(string merchantId, IEnumerable<CachedGoods> goods)
        {
            if (string.IsNullOrWhiteSpace(merchantId))
                throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            if (goods == null)
                throw new ArgumentNullException(nameof(goods));

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // Deleting first means the inserted items are the merchant's entire list
                // afterwards, with no old item left over.
                using (var deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText =
                        "DELETE FROM cached_goods WHERE merchant_id = @merchant_id";
                    deleteCommand.Parameters.AddWithValue("@merchant_id", merchantId);
                    deleteCommand.ExecuteNonQuery();
                }

                // The command and its typed parameters are built once; the loop only swaps values,
                // so every item reuses the same SQL text.
                using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandText = @"
INSERT INTO cached_goods(
  merchant_id, goods_id, name, barcode, stock, unit,
  selling_price, member_price, wholesale_price,
  is_boxable, box_qty, box_price, is_weighing, image_url,
  category_id, category_name, top_category_id, top_category_name,
  top_category_sort_order)
VALUES(
  @merchant_id, @goods_id, @name, @barcode, @stock, @unit,
  @selling_price, @member_price, @wholesale_price,
  @is_boxable, @box_qty, @box_price, @is_weighing, @image_url,
  @category_id, @category_name, @top_category_id, @top_category_name,
  @top_category_sort_order)";
                    // Money and stock are declared as strings because they are stored as decimal
                    // text; the flags, box quantity and sort order are integers.
                    var merchantParameter = insertCommand.Parameters.Add("@merchant_id", DbType.String);
                    var goodsIdParameter = insertCommand.Parameters.Add("@goods_id", DbType.String);
                    var nameParameter = insertCommand.Parameters.Add("@name", DbType.String);
                    var barcodeParameter = insertCommand.Parameters.Add("@barcode", DbType.String);
                    var stockParameter = insertCommand.Parameters.Add("@stock", DbType.String);
                    var unitParameter = insertCommand.Parameters.Add("@unit", DbType.String);
                    var sellingParameter = insertCommand.Parameters.Add("@selling_price", DbType.String);
                    var memberParameter = insertCommand.Parameters.Add("@member_price", DbType.String);
                    var wholesaleParameter = insertCommand.Parameters.Add("@wholesale_price", DbType.String);
                    var isBoxableParameter = insertCommand.Parameters.Add("@is_boxable", DbType.Int32);
                    var boxQtyParameter = insertCommand.Parameters.Add("@box_qty", DbType.Int32);
                    var boxPriceParameter = insertCommand.Parameters.Add("@box_price", DbType.String);
                    var isWeighingParameter = insertCommand.Parameters.Add("@is_weighing", DbType.Int32);
                    var imageParameter = insertCommand.Parameters.Add("@image_url", DbType.String);
                    var categoryIdParameter = insertCommand.Parameters.Add("@category_id", DbType.String);
                    var categoryNameParameter = insertCommand.Parameters.Add("@category_name", DbType.String);
                    var topCategoryIdParameter = insertCommand.Parameters.Add("@top_category_id", DbType.String);
                    var topCategoryNameParameter = insertCommand.Parameters.Add("@top_category_name", DbType.String);
                    var topCategorySortOrderParameter = insertCommand.Parameters.Add("@top_category_sort_order", DbType.Int32);

                    foreach (var item in goods)
                    {
                        if (item == null)
                            throw new ArgumentException("Goods collection cannot contain null.", nameof(goods));

                        // The merchant id is the same for every row but is reassigned on each pass
                        // along with the other values.
                        merchantParameter.Value = merchantId;
                        goodsIdParameter.Value = item.GoodsId;
                        nameParameter.Value = item.Name;
                        barcodeParameter.Value = item.Barcode;
                        // DecimalText keeps the decimal's scale and always uses '.', so stock
                        // 2.500m is stored as "2.500" on any machine culture.
                        stockParameter.Value = DecimalText(item.Stock);
                        unitParameter.Value = item.Unit;
                        sellingParameter.Value = DecimalText(item.SellingPrice);
                        memberParameter.Value = DecimalText(item.MemberPrice);
                        wholesaleParameter.Value = DecimalText(item.WholesalePrice);
                        // Booleans are stored as 1 or 0; ReadGoods turns any non-zero value back
                        // into true.
                        isBoxableParameter.Value = item.IsBoxable ? 1 : 0;
                        boxQtyParameter.Value = item.BoxQty;
                        boxPriceParameter.Value = DecimalText(item.BoxPrice);
                        isWeighingParameter.Value = item.IsWeighing ? 1 : 0;
                        imageParameter.Value = item.ImageUrl;
                        categoryIdParameter.Value = item.CategoryId;
                        categoryNameParameter.Value = item.CategoryName;
                        topCategoryIdParameter.Value = item.TopCategoryId;
                        topCategoryNameParameter.Value = item.TopCategoryName;
                        topCategorySortOrderParameter.Value = item.TopCategorySortOrder;
                        insertCommand.ExecuteNonQuery();
                    }
                }

                // Reached only when every insert succeeded; only now do the delete and the inserts
                // take effect together.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Lists the merchant's goods by name, with goods id breaking ties; an unknown merchant
        /// gives an empty list.
        /// </summary>
        public IReadOnlyList<CachedGoods> GetAll(string merchantId)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT goods_id, name, barcode, stock, selling_price, member_price,
       wholesale_price, unit, image_url, is_boxable, box_qty, box_price
       , is_weighing, category_id, category_name, top_category_id,
       top_category_name, top_category_sort_order
FROM cached_goods
WHERE merchant_id = @merchant_id
ORDER BY name, goods_id";
                command.Parameters.AddWithValue("@merchant_id", merchantId);
                // ReadGoods runs the query and builds the whole list while the connection is still
                // open, before the using blocks close it.
                return ReadGoods(command);
            }
        }

        /// <summary>
        /// Returns the first match for an exact barcode, or null. A null barcode is searched as the
        /// empty string, which is what CachedGoods stores when it is given no barcode.
        /// </summary>
        public CachedGoods GetByBarcode(string merchantId, string barcode)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // With no ORDER BY, LIMIT 1 leaves it to SQLite which row comes back when several
                // goods share a barcode.
                command.CommandText = @"
SELECT goods_id, name, barcode, stock, selling_price, member_price,
       wholesale_price, unit, image_url, is_boxable, box_qty, box_price
       , is_weighing, category_id, category_name, top_category_id,
       top_category_name, top_category_sort_order
FROM cached_goods
WHERE merchant_id = @merchant_id AND barcode = @barcode
LIMIT 1";
                command.Parameters.AddWithValue("@merchant_id", merchantId);
                command.Parameters.AddWithValue("@barcode", barcode ?? string.Empty);
                var goods = ReadGoods(command);
                return goods.Count == 0 ? null : goods[0];
            }
        }

        /// <summary>
        /// Looks up one item by goods id. A null id is searched as the empty string, and a missing
        /// row gives null.
        /// </summary>
        public CachedGoods GetById(string merchantId, string goodsId)
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT goods_id, name, barcode, stock, selling_price, member_price,
       wholesale_price, unit, image_url, is_boxable, box_qty, box_price
       , is_weighing, category_id, category_name, top_category_id,
       top_category_name, top_category_sort_order
FROM cached_goods
WHERE merchant_id = @merchant_id AND goods_id = @goods_id
LIMIT 1";
                command.Parameters.AddWithValue("@merchant_id", merchantId);
                command.Parameters.AddWithValue("@goods_id", goodsId ?? string.Empty);
                var goods = ReadGoods(command);
                return goods.Count == 0 ? null : goods[0];
            }
        }

        /// <summary>
        /// Lowers one item's cached stock by a quantity in base units, floored at zero. A quantity
        /// of zero or less returns before any connection is opened.
        /// </summary>
        public void DecreaseStock(string merchantId, string goodsId, decimal baseUnitQuantity)
        {
            if (baseUnitQuantity <= decimal.Zero)
                return;

            // The read and the write share one transaction, so the value written back is computed
            // from the stock read in that same transaction.
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                string currentText;
                using (var read = connection.CreateCommand())
                {
                    read.Transaction = transaction;
                    read.CommandText = @"
SELECT stock FROM cached_goods
WHERE merchant_id = @merchant_id AND goods_id = @goods_id
LIMIT 1";
                    read.Parameters.AddWithValue("@merchant_id", merchantId);
                    read.Parameters.AddWithValue("@goods_id", goodsId ?? string.Empty);
                    // ExecuteScalar gives null when no row matches, and the as-cast also gives
                    // null for a value that is not text.
                    currentText = read.ExecuteScalar() as string;
                }

                // For unknown goods the empty transaction is rolled back and the call ends
                // quietly, with no error.
                if (currentText == null)
                {
                    transaction.Rollback();
                    return;
                }

                var current = ParseDecimal(currentText);
                // For example, stock 2.5 minus a sale of 4 gives -1.5, which is floored to 0;
                // stock 10 minus 0.25 gives 9.75.
                var next = Math.Max(decimal.Zero, current - baseUnitQuantity);
                using (var write = connection.CreateCommand())
                {
                    write.Transaction = transaction;
                    write.CommandText = @"
UPDATE cached_goods SET stock = @stock
WHERE merchant_id = @merchant_id AND goods_id = @goods_id";
                    // The new stock is written as invariant text, so ParseDecimal can read it back
                    // on the next call.
                    write.Parameters.AddWithValue("@stock", DecimalText(next));
                    write.Parameters.AddWithValue("@merchant_id", merchantId);
                    write.Parameters.AddWithValue("@goods_id", goodsId ?? string.Empty);
                    write.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Callers own the returned open connection and dispose it;
        /// SQLiteNativeBootstrap.EnsureLoaded runs before each connection is created.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            var connection = new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Executes the command and maps each row by column index, so the SELECT column order in
        /// every query above must match this mapping exactly. Columns 9 and 12 are 0/1 flags, and a
        /// stock or price text that is not a number makes ParseDecimal throw.
        /// </summary>
        private static IReadOnlyList<CachedGoods> ReadGoods(SQLiteCommand command)
        {
            var result = new List<CachedGoods>();
            using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                result.Add(new CachedGoods(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    ParseDecimal(reader.GetString(3)),
                    ParseDecimal(reader.GetString(4)),
                    ParseDecimal(reader.GetString(5)),
                    ParseDecimal(reader.GetString(6)),
                    reader.GetString(7),
                    reader.GetString(8),
                    reader.GetInt32(9) != 0,
                    reader.GetInt32(10),
                    ParseDecimal(reader.GetString(11)),
                    reader.GetInt32(12) != 0,
                    reader.GetString(13),
                    reader.GetString(14),
                    reader.GetString(15),
                    reader.GetString(16),
                    reader.GetInt32(17)));
            }
            return result;
        }

        /// <summary>
        /// Uses '.' as the separator, adds no group separators, and keeps the value's scale.
        /// </summary>
        private static string DecimalText(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads back text written by DecimalText, whose invariant format it matches; text that is
        /// not a number throws FormatException.
        /// </summary>
        private static decimal ParseDecimal(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
