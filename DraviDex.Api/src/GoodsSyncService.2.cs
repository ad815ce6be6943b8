/*
 * Downloads the merchant's full point-of-sale goods catalog page by page and maps each JSON item
 * to a CachedGoods record. The whole list goes to the cache writer in a single replace call.
 * Nothing is written until every page has been read, so a failed or cancelled sync makes no cache
 * call at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Data;
using Newtonsoft.Json.Linq;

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

        public async Task<int> SyncAllAsync(string merchantId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            int page = 1; int reportedTotal = 0; var all = new List<CachedGoods>();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var response = await _client.GetAsync("channel-goods/pos/?page=" + page + "&size=" + PageSize, cancellationToken).ConfigureAwait(false);
                IReadOnlyList<JObject> items = response.Items; reportedTotal = response.Total;
                foreach (var item in items) all.Add(Map(item));
                // Stops on an empty or short page, or once the server's total is reached. With 450
                // goods, pages hold 200, 200 and 50, and the 50-item page ends the loop.
                if (items.Count == 0 || items.Count < PageSize || (reportedTotal > 0 && all.Count >= reportedTotal)) break;
                page++;
            }
            _cache.ReplaceMerchantGoods(merchantId, all);
            return all.Count;
        }

        private static CachedGoods Map(JObject item)
        {
            string id = Text(item, "id", "goods_id");
            // One item without an id aborts the whole sync, so no partial catalog reaches the
            // cache.
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Goods response is missing id.");
            decimal selling = Decimal(item, "selling_price");
            // Member and wholesale prices fall back to the selling price when absent or
            // unparseable. For example, selling 5.00 with no member_price gives a member price of
            // 5.00.
            decimal member = Decimal(item, "member_price", selling);
            decimal wholesale = Decimal(item, "wholesale_price", selling);
            string unit = Text(item, "base_unit", "unit");
            // A blank base unit, or one equal to "箱", is stored as "件".
            if (string.IsNullOrWhiteSpace(unit) || unit == "箱") unit = "件";
            return new CachedGoods(id, Text(item, "name", "goods_name"), Text(item, "barcode"),
                Decimal(item, "stock"), selling, member, wholesale, unit, Text(item, "image_url"),
                Boolean(item, "is_boxable"), Integer(item, "box_qty"), Decimal(item, "box_price"),
                Boolean(item, "is_weighing"));
        }
        private static string Text(JObject item, params string[] names)
        { foreach (var name in names) { var token = item[name]; if (token != null && token.Type != JTokenType.Null) { string value = token.ToString(); if (!string.IsNullOrWhiteSpace(value)) return value; } } return string.Empty; }
        private static decimal Decimal(JObject item, string name, decimal fallback = 0m)
        { var token = item[name]; if (token == null || token.Type == JTokenType.Null) return fallback; return decimal.TryParse(token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ? value : fallback; }
        /// <summary>
        /// A fractional value such as 12.0 prints as "12.0", fails integer parsing and becomes 0.
        /// </summary>
        private static int Integer(JObject item, string name, int fallback = 0)
        { var token = item[name]; if (token == null || token.Type == JTokenType.Null) return fallback; return int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback; }
        /// <summary>
        /// Only a token whose text parses as a boolean counts. A JSON true prints as "True" and
        /// passes, while a missing, null, numeric 1 or unparseable value gives false.
        /// </summary>
        private static bool Boolean(JObject item, string name)
        { var token = item[name]; return token != null && token.Type != JTokenType.Null && bool.TryParse(token.ToString(), out bool value) && value; }
    }
}
