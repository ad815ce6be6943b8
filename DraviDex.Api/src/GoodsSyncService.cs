/*
 * Downloads the full POS goods catalogue in pages of 200 and maps each entry to a CachedGoods. The
 * merchant's cached goods are replaced in one call only after every page has loaded, so a failure
 * or cancellation before that leaves the cache as it was. Member and wholesale prices default to
 * the selling price when missing, and the unit is normalised before caching. The Text, Decimal,
 * Integer and Boolean helpers read fields leniently, falling back to empty, zero or false values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DraviDex.Data;

namespace DraviDex.Api
{
    public sealed class GoodsSyncService
    {
        private const int PageSize = 200;
        private readonly DraviDexHttpClient _client;
        private readonly IGoodsCacheWriter _cache;

        public GoodsSyncService(DraviDexHttpClient client, IGoodsCacheWriter cache)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Returns the number of goods passed to the cache.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SyncAllAsync(string merchantId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            var page = 1;
            var total = 0;
            var all = new List<CachedGoods>();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var response = await _client.GetAsync("channel-goods/pos/?page=" + page + "&size=" + PageSize, cancellationToken).ConfigureAwait(false);
                var items = response.Items;
                // total is overwritten on every page, so the latest page's value decides the stop
                // test.
                total = response.Total;
                foreach (var item in items) all.Add(Map(item));
                // Stops on an empty or short page, or when the collected count reaches a positive
                // total. For example, a total of 450 gives pages of 200, 200 and 50, and the loop
                // stops after the third because 50 is less than 200.
                if (items.Count == 0 || items.Count < PageSize || total > 0 && all.Count >= total) break;
                page++;
            }
            // The full list, possibly empty, is handed over in one call after the loop.
            _cache.ReplaceMerchantGoods(merchantId, all);
            return all.Count;
        }

        /// <summary>
        /// A missing id throws and aborts the whole sync, leaving the cache unchanged.
        /// </summary>
        private static CachedGoods Map(Newtonsoft.Json.Linq.JObject item)
        {
            var id = Text(item, "id", "goods_id");
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Goods response is missing id.");
            var price = Decimal(item, "selling_price");
            // Member and wholesale prices default to the selling price. For example, an item with
            // only selling_price 3.5 gets 3.5 for all three prices.
            var member = Decimal(item, "member_price", price);
            var wholesale = Decimal(item, "wholesale_price", price);
            // base_unit is preferred over unit.
            var unit = Text(item, "base_unit", "unit");
            // A blank unit and the unit 箱 are both stored as 件.
            if (string.IsNullOrWhiteSpace(unit) || unit == "箱") unit = "件";
            var categoryId = Text(item, "category_id");
            var categoryName = Text(item, "category_name");
            var topCategoryId = Text(item, "top_category_id");
            var topCategoryName = Text(item, "top_category_name");
            return new CachedGoods(
                id,
                Text(item, "name", "goods_name"),
                Text(item, "barcode"),
                Decimal(item, "stock"),
                price,
                member,
                wholesale,
                unit,
                Text(item, "image_url"),
                Boolean(item, "is_boxable"),
                Integer(item, "box_qty"),
                Decimal(item, "box_price"),
                Boolean(item, "is_weighing"),
                categoryId,
                categoryName,
                topCategoryId,
                topCategoryName,
                Integer(item, "top_category_sort_order"));
        }

        /// <summary>
        /// Returns the first of the given fields that is present, non-null and not blank, otherwise
        /// an empty string. For example, the name falls back to goods_name.
        /// </summary>
        private static string Text(Newtonsoft.Json.Linq.JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var value = item[name];
                if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null) continue;
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, so "1,200.5" reads as 1200.5.
        /// Missing, null or unparseable values give the fallback, which is the selling price for
        /// member and wholesale prices.
        /// </summary>
        private static decimal Decimal(Newtonsoft.Json.Linq.JObject item, string name, decimal fallback = 0m)
        {
            var value = item[name];
            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            return decimal.TryParse((value as Newtonsoft.Json.Linq.JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? value.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// A fractional value such as 2.5 fails integer parsing and yields the fallback, for
        /// example for box_qty.
        /// </summary>
        private static int Integer(Newtonsoft.Json.Linq.JObject item, string name, int fallback = 0)
        {
            var value = item[name];
            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            return int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Uses bool.TryParse on the token text, so JSON true or the string "True" give true, while
        /// 1, "yes" or anything unparseable give false.
        /// </summary>
        private static bool Boolean(Newtonsoft.Json.Linq.JObject item, string name)
        {
            var value = item[name];
            if (value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null) return false;
            return bool.TryParse(value.ToString(), out var parsed) && parsed;
        }
    }
}
