/*
 * Replaces, reads and decrements a merchant's goods in the SQLite table cached_goods. Each public
 * method opens its own connection through OpenConnection and disposes it before returning, so no
 * connection or transaction is shared between calls. Decimal values go in as invariant-culture
 * text through DecimalText and come back through ParseDecimal, so they round-trip the same under
 * any machine locale. Flags are written as 0 or 1 integers. Every read funnels through ReadGoods,
 * which depends on each SELECT listing its columns in one fixed order.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data;

/// <summary>SQLite implementation of the goods cache port.</summary>
public sealed class GoodsCacheRepository : IGoodsCacheWriter
{
    /// <summary>
    /// Passed to the connection-string builder on every open; no connection is kept between calls.
    /// </summary>
    private readonly string _databasePath;

    public GoodsCacheRepository(string databasePath)
    {
        // Rejects null, empty and whitespace-only paths here, so a bad path fails at construction
        // instead of at the first query.
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new System.ArgumentException("Database path is required.", nameof(databasePath));
        _databasePath = databasePath;
    }

    /// <summary>
    /// Swaps the merchant's whole cached catalogue inside one transaction. The delete and all
    /// inserts either commit together or, if anything throws before Commit, are rolled back when
    /// the transaction is disposed, leaving the previous rows intact. An empty collection commits
    /// with no rows left for that merchant.
    /// </summary>
    public void ReplaceMerchantGoods(string merchantId, IEnumerable<CachedGoods> goods)
    {
        if (string.IsNullOrWhiteSpace(merchantId))
            throw new System.ArgumentException("Merchant id is required.", nameof(merchantId));
        if (goods == null) throw new System.ArgumentNullException(nameof(goods));

        using SQLiteConnection connection = OpenConnection();
        using SQLiteTransaction transaction = connection.BeginTransaction();

        // Deleting first ensures goods absent from the new list do not survive the refresh.
        using (SQLiteCommand deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText =
                "DELETE FROM cached_goods WHERE merchant_id = @merchant_id";
            deleteCommand.Parameters.AddWithValue("@merchant_id", merchantId);
            deleteCommand.ExecuteNonQuery();
        }

        using (SQLiteCommand insertCommand = connection.CreateCommand())
        {
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = @"
INSERT INTO cached_goods(
  merchant_id, goods_id, name, barcode, stock, unit,
  selling_price, member_price, wholesale_price,
  is_boxable, box_qty, box_price, is_weighing, image_url)
VALUES(
  @merchant_id, @goods_id, @name, @barcode, @stock, @unit,
  @selling_price, @member_price, @wholesale_price,
  @is_boxable, @box_qty, @box_price, @is_weighing, @image_url)";
            // Parameters are created once and only their values change per row, so the same
            // prepared command is reused for every item. Decimal columns are bound as strings
            // because DecimalText produces text.
            SQLiteParameter merchantParameter = insertCommand.Parameters.Add("@merchant_id", DbType.String);
            SQLiteParameter goodsParameter = insertCommand.Parameters.Add("@goods_id", DbType.String);
            SQLiteParameter nameParameter = insertCommand.Parameters.Add("@name", DbType.String);
            SQLiteParameter barcodeParameter = insertCommand.Parameters.Add("@barcode", DbType.String);
            SQLiteParameter stockParameter = insertCommand.Parameters.Add("@stock", DbType.String);
            SQLiteParameter unitParameter = insertCommand.Parameters.Add("@unit", DbType.String);
            SQLiteParameter sellingParameter = insertCommand.Parameters.Add("@selling_price", DbType.String);
            SQLiteParameter memberParameter = insertCommand.Parameters.Add("@member_price", DbType.String);
            SQLiteParameter wholesaleParameter = insertCommand.Parameters.Add("@wholesale_price", DbType.String);
            SQLiteParameter boxableParameter = insertCommand.Parameters.Add("@is_boxable", DbType.Int32);
            SQLiteParameter boxQtyParameter = insertCommand.Parameters.Add("@box_qty", DbType.Int32);
            SQLiteParameter boxPriceParameter = insertCommand.Parameters.Add("@box_price", DbType.String);
            SQLiteParameter weighingParameter = insertCommand.Parameters.Add("@is_weighing", DbType.Int32);
            SQLiteParameter imageParameter = insertCommand.Parameters.Add("@image_url", DbType.String);

            // The collection is enumerated inside the open transaction, so a lazy sequence runs
            // its code while the write is in progress.
            foreach (CachedGoods item in goods)
            {
                // A null item aborts mid-loop; the delete and earlier inserts are discarded
                // because Commit is never reached.
                if (item == null)
                    throw new System.ArgumentException("Goods collection cannot contain null.", nameof(goods));

                merchantParameter.Value = merchantId;
                goodsParameter.Value = item.GoodsId;
                nameParameter.Value = item.Name;
                barcodeParameter.Value = item.Barcode;
                stockParameter.Value = DecimalText(item.Stock);
                unitParameter.Value = item.Unit;
                sellingParameter.Value = DecimalText(item.SellingPrice);
                memberParameter.Value = DecimalText(item.MemberPrice);
                wholesaleParameter.Value = DecimalText(item.WholesalePrice);
                // Written as 1 or 0 to match ReadGoods, which treats any non-zero integer as true.
                boxableParameter.Value = item.IsBoxable ? 1 : 0;
                boxQtyParameter.Value = item.BoxQty;
                boxPriceParameter.Value = DecimalText(item.BoxPrice);
                weighingParameter.Value = item.IsWeighing ? 1 : 0;
                imageParameter.Value = item.ImageUrl;
                insertCommand.ExecuteNonQuery();
            }
        }

        // Committed only after every row is inserted.
        transaction.Commit();
    }

    /// <summary>
    /// Returns all goods for the merchant, sorted by name with goods_id breaking ties so the order
    /// is stable. The result is an empty list when nothing is cached.
    /// </summary>
    public IReadOnlyList<CachedGoods> GetAll(string merchantId)
    {
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        // Column order here must match the ordinals in ReadGoods.
        command.CommandText = @"
SELECT goods_id, name, barcode, stock, selling_price, member_price,
       wholesale_price, unit, image_url, is_boxable, box_qty, box_price
       , is_weighing
FROM cached_goods
WHERE merchant_id = @merchant_id
ORDER BY name, goods_id";
        command.Parameters.AddWithValue("@merchant_id", merchantId);
        return ReadGoods(command);
    }

    /// <summary>
    /// A null barcode is searched as an empty string. Returns null when no row matches. There is no
    /// ORDER BY, so if several rows share a barcode, SQLite decides which one LIMIT 1 returns.
    /// </summary>
    public CachedGoods GetByBarcode(string merchantId, string barcode)
    {
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
SELECT goods_id, name, barcode, stock, selling_price, member_price,
       wholesale_price, unit, image_url, is_boxable, box_qty, box_price
       , is_weighing
FROM cached_goods
WHERE merchant_id = @merchant_id AND barcode = @barcode
LIMIT 1";
        command.Parameters.AddWithValue("@merchant_id", merchantId);
        command.Parameters.AddWithValue("@barcode", barcode ?? string.Empty);
        IReadOnlyList<CachedGoods> result = ReadGoods(command);
        return result.Count == 0 ? null : result[0];
    }

    /// <summary>
    /// Looks up a goods row by id, treating a null id as empty. Returns null when there is no
    /// match.
    /// </summary>
    public CachedGoods GetById(string merchantId, string goodsId)
    {
        using SQLiteConnection connection = OpenConnection();
        using SQLiteCommand command = connection.CreateCommand();
        command.CommandText = @"
SELECT goods_id, name, barcode, stock, selling_price, member_price,
       wholesale_price, unit, image_url, is_boxable, box_qty, box_price
       , is_weighing
FROM cached_goods
WHERE merchant_id = @merchant_id AND goods_id = @goods_id
LIMIT 1";
        command.Parameters.AddWithValue("@merchant_id", merchantId);
        command.Parameters.AddWithValue("@goods_id", goodsId ?? string.Empty);
        IReadOnlyList<CachedGoods> result = ReadGoods(command);
        return result.Count == 0 ? null : result[0];
    }

    /// <summary>
    /// Subtracts a sold quantity from cached stock as a read-then-write inside one transaction, and
    /// clamps the result at zero. For example, stored "3.5" minus 5 gives -1.5, so "0" is written.
    /// A zero or negative quantity returns before any connection is opened.
    /// </summary>
    public void DecreaseStock(string merchantId, string goodsId, decimal baseUnitQuantity)
    {
        if (baseUnitQuantity <= 0m) return;

        using SQLiteConnection connection = OpenConnection();
        using SQLiteTransaction transaction = connection.BeginTransaction();
        string currentText;
        using (SQLiteCommand read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = @"
SELECT stock FROM cached_goods
WHERE merchant_id = @merchant_id AND goods_id = @goods_id
LIMIT 1";
            read.Parameters.AddWithValue("@merchant_id", merchantId);
            read.Parameters.AddWithValue("@goods_id", goodsId ?? string.Empty);
            // The "as string" cast yields null when the row is missing or the stored value is not
            // text; both cases take the rollback path below.
            currentText = read.ExecuteScalar() as string;
        }
        // An unknown goods id is ignored silently instead of raising an error.
        if (currentText == null)
        {
            transaction.Rollback();
            return;
        }

        decimal current = ParseDecimal(currentText);
        decimal updated = current - baseUnitQuantity;
        // Clamped so the cached stock never goes negative, however large the sale is.
        if (updated < 0m) updated = 0m;
        using (SQLiteCommand write = connection.CreateCommand())
        {
            write.Transaction = transaction;
            write.CommandText = @"
UPDATE cached_goods SET stock = @stock
WHERE merchant_id = @merchant_id AND goods_id = @goods_id";
            write.Parameters.AddWithValue("@stock", DecimalText(updated));
            write.Parameters.AddWithValue("@merchant_id", merchantId);
            write.Parameters.AddWithValue("@goods_id", goodsId ?? string.Empty);
            write.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// The native SQLite library is ensured loaded before the first connection is constructed. The
    /// caller owns the returned open connection and must dispose it.
    /// </summary>
    private SQLiteConnection OpenConnection()
    {
        SQLiteNativeBootstrap.EnsureLoaded();
        SQLiteConnection connection =
            new SQLiteConnection(SqliteBootstrapper.BuildConnectionString(_databasePath));
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Maps each row to CachedGoods by fixed ordinal. Unit and image_url are read at positions 7
    /// and 8, after the prices, which matches the constructor's parameter order. Integer columns 9
    /// and 12 become booleans by comparing with zero.
    /// </summary>
    private static IReadOnlyList<CachedGoods> ReadGoods(SQLiteCommand command)
    {
        var result = new List<CachedGoods>();
        using SQLiteDataReader reader = command.ExecuteReader();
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
                reader.GetInt32(12) != 0));
        }
        return result;
    }

    /// <summary>
    /// Invariant culture always writes a dot as the decimal separator. Decimal.ToString keeps
    /// scale, so 2.50m is stored as "2.50".
    /// </summary>
    private static string DecimalText(decimal value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Throws FormatException if a stored value is not an invariant-culture number.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return decimal.Parse(value, CultureInfo.InvariantCulture);
    }
}
