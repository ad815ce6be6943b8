/*
 * Keeps a per-merchant copy of wholesale customers in cached_wholesale_customers and answers
 * keyword lookups from it. UpsertMany writes a batch in one transaction. Search filters by
 * merchant and by a substring of name, phone or address. Each call opens its own connection
 * through OpenConnection, which loads the native engine first and uses the shared connection
 * string. The table must already exist from SqliteBootstrapper.Initialize. Money values are stored
 * as invariant-culture text and parsed back with the same culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

namespace DraviDex.Data
{
    public sealed class WholesaleCustomerCacheRepository
    {
        /// <summary>
        /// Passed unchanged to BuildConnectionString, so a relative path resolves against the
        /// current directory at each open.
        /// </summary>
        private readonly string _databasePath;

        public WholesaleCustomerCacheRepository(string databasePath)
        {
            if (String.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path is required.", "databasePath");
            }
            _databasePath = databasePath;
        }

        /// <summary>
        /// Inserts new customers and overwrites existing ones with the same merchant and customer
        /// id. Cached customers missing from the input are kept. Null entries and entries with a
        /// blank Id are skipped.
        /// </summary>
        public void UpsertMany(string merchantId, IEnumerable<CachedWholesaleCustomer> customers)
        {
            if (String.IsNullOrWhiteSpace(merchantId))
            {
                throw new ArgumentException("Merchant id is required.", "merchantId");
            }
            if (customers == null)
            {
                throw new ArgumentNullException("customers");
            }

            // If any insert throws, the transaction is disposed without Commit, and the whole
            // batch is rolled back.
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The command text and parameters are set up once, and only the parameter values
                // change for each customer.
                command.CommandText = @"
INSERT OR REPLACE INTO cached_wholesale_customers(
  merchant_id, customer_id, name, phone, address, credit_balance,
  credit_limit, customer_type, updated_at)
VALUES(
  @merchant_id, @customer_id, @name, @phone, @address, @credit_balance,
  @credit_limit, @customer_type, @updated_at)";
                SQLiteParameter pMerchantId = command.Parameters.Add("@merchant_id", DbType.String);
                SQLiteParameter pCustomerId = command.Parameters.Add("@customer_id", DbType.String);
                SQLiteParameter pName = command.Parameters.Add("@name", DbType.String);
                SQLiteParameter pPhone = command.Parameters.Add("@phone", DbType.String);
                SQLiteParameter pAddress = command.Parameters.Add("@address", DbType.String);
                SQLiteParameter pBalance = command.Parameters.Add("@credit_balance", DbType.String);
                SQLiteParameter pLimit = command.Parameters.Add("@credit_limit", DbType.String);
                SQLiteParameter pType = command.Parameters.Add("@customer_type", DbType.String);
                SQLiteParameter pUpdatedAt = command.Parameters.Add("@updated_at", DbType.String);
                // Taken once, so every row in a batch gets the same round-trip UTC timestamp.
                string updatedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                foreach (CachedWholesaleCustomer customer in customers)
                {
                    if (customer == null || String.IsNullOrWhiteSpace(customer.Id))
                    {
                        continue;
                    }
                    // The merchant id is trimmed, but the customer id is stored as given, so " 42"
                    // and "42" are different keys.
                    pMerchantId.Value = merchantId.Trim();
                    pCustomerId.Value = customer.Id;
                    pName.Value = customer.Name;
                    pPhone.Value = customer.Phone;
                    pAddress.Value = customer.Address;
                    // Invariant culture always uses '.' as the decimal separator, whatever the
                    // machine locale, so 1500.50 is stored as "1500.50". ParseDecimal relies on
                    // this.
                    pBalance.Value = customer.CreditBalance.ToString(CultureInfo.InvariantCulture);
                    pLimit.Value = customer.CreditLimit.ToString(CultureInfo.InvariantCulture);
                    pType.Value = customer.CustomerType;
                    pUpdatedAt.Value = updatedAt;
                    command.ExecuteNonQuery();
                }
                // Input that is empty or entirely skipped still commits, writing nothing.
                transaction.Commit();
            }
        }

        /// <summary>
        /// limit must be from 1 to 200, otherwise ArgumentOutOfRangeException is thrown.
        /// </summary>
        public IReadOnlyList<CachedWholesaleCustomer> Search(string merchantId, string keyword, int limit)
        {
            if (String.IsNullOrWhiteSpace(merchantId))
            {
                throw new ArgumentException("Merchant id is required.", "merchantId");
            }
            if (limit <= 0 || limit > 200)
            {
                throw new ArgumentOutOfRangeException("limit");
            }

            // A null or blank keyword becomes "%%", which the query's first test matches, so all
            // of the merchant's customers are returned. "138" becomes "%138%", matching rows whose
            // name, phone or address contains it. A % or _ typed in the keyword acts as a LIKE
            // wildcard.
            string pattern = "%" + (keyword ?? String.Empty).Trim() + "%";
            List<CachedWholesaleCustomer> customers = new List<CachedWholesaleCustomer>();
            using (SQLiteConnection connection = OpenConnection())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // SQLite's LIKE ignores case only for ASCII letters. Rows with the same name are
                // ordered by customer_id, so paging through results gives a stable order.
                command.CommandText = @"
SELECT customer_id, name, phone, address, credit_balance,
       credit_limit, customer_type
FROM cached_wholesale_customers
WHERE merchant_id = @merchant_id
  AND (@keyword = '%%' OR name LIKE @keyword OR phone LIKE @keyword OR address LIKE @keyword)
ORDER BY name, customer_id
LIMIT @limit";
                command.Parameters.AddWithValue("@merchant_id", merchantId.Trim());
                command.Parameters.AddWithValue("@keyword", pattern);
                command.Parameters.AddWithValue("@limit", limit);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column ordinals follow the SELECT list. credit_balance and credit_limit
                        // are parsed back from the text that UpsertMany wrote.
                        customers.Add(new CachedWholesaleCustomer(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            ParseDecimal(reader.GetString(4)),
                            ParseDecimal(reader.GetString(5)),
                            reader.GetString(6)));
                    }
                }
            }
            return customers;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            SQLiteNativeBootstrap.EnsureLoaded();
            SQLiteConnection connection = new SQLiteConnection(
                SqliteBootstrapper.BuildConnectionString(_databasePath));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Throws FormatException if a stored value is not invariant decimal text.
        /// </summary>
        private static decimal ParseDecimal(string value)
        {
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
