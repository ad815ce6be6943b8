/*
 * Downloads the full active bundle catalogue page by page and maps each JSON entry to a
 * CachedCombo with its component goods. The merchant's cached bundles are replaced in one call
 * only after every page has loaded, so a failure or cancellation part-way through leaves the
 * previous cache untouched. The Text, Decimal and Integer helpers read fields leniently, giving
 * empty or zero values for missing, null or unparseable fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using DraviDex.Data;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class ComboSyncService
    {
        private const int PageSize = 100;
        private readonly DraviDexHttpClient _client;
        private readonly IComboCacheWriter _cache;

        public ComboSyncService(DraviDexHttpClient client, IComboCacheWriter cache)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Returns the number of bundles passed to the cache. warehouseId is optional; when given,
        /// it is trimmed and escaped into the query.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SyncAllAsync(string merchantId, string warehouseId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            var all = new List<CachedCombo>();
            var page = 1;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Because the path carries a query string, NormalizePath leaves it as built.
                var path = "combos/?page=" + page + "&size=" + PageSize + "&status=active";
                if (!string.IsNullOrWhiteSpace(warehouseId)) path += "&warehouse_id=" + Uri.EscapeDataString(warehouseId.Trim());
                var response = await _client.GetAsync(path, cancellationToken).ConfigureAwait(false);
                var items = response.Items;
                foreach (var item in items) all.Add(Map(item));
                // Stops on an empty or short page, or once the collected count reaches a positive
                // total. For example, a total of 250 gives pages of 100, 100 and 50, and the loop
                // stops on the third. A total of 0 leaves only the page-size tests.
                if (items.Count == 0 || items.Count < PageSize || response.Total > 0 && all.Count >= response.Total) break;
                page++;
            }
            // The full list, possibly empty, is handed over in one call after the loop.
            _cache.ReplaceMerchantCombos(merchantId, all);
            return all.Count;
        }

        /// <summary>
        /// A missing id throws and aborts the whole sync. Components with no goods_id or a
        /// non-positive quantity are dropped silently.
        /// </summary>
        private static CachedCombo Map(JObject item)
        {
            var id = Text(item, "id", "combo_id");
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Combo response is missing id.");
            var components = new List<CachedComboComponent>();
            if (item["items"] is JArray array)
            {
                foreach (var token in array)
                {
                    if (!(token is JObject entry)) continue;
                    var goodsId = Text(entry, "goods_id");
                    if (string.IsNullOrWhiteSpace(goodsId)) continue;
                    var quantity = Integer(entry, "quantity");
                    if (quantity <= 0) continue;
                    components.Add(new CachedComboComponent(goodsId, Text(entry, "goods_name"), quantity));
                }
            }
            return new CachedCombo(id, Text(item, "name"), Text(item, "barcode"), Decimal(item, "selling_price"), Decimal(item, "member_price"), Text(item, "image_url"), Integer(item, "available_sets"), components);
        }

        /// <summary>
        /// Returns the first of the given fields that is present, non-null and not blank, otherwise
        /// an empty string. For example, the id falls back to combo_id when id is null.
        /// </summary>
        private static string Text(JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var value = item[name];
                if (value == null || value.Type == JTokenType.Null) continue;
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture, so "12.50" reads as 12.5 whatever the machine's
        /// locale. Missing, null or unparseable values give the fallback.
        /// </summary>
        private static decimal Decimal(JObject item, string name, decimal fallback = 0m)
        {
            var value = item[name];
            if (value == null || value.Type == JTokenType.Null) return fallback;
            return decimal.TryParse((value as JValue)?.ToString(CultureInfo.InvariantCulture) ?? value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// A fractional value such as 2.5 fails integer parsing and yields the fallback, so such a
        /// component quantity would be dropped.
        /// </summary>
        private static int Integer(JObject item, string name, int fallback = 0)
        {
            var value = item[name];
            if (value == null || value.Type == JTokenType.Null) return fallback;
            return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }
    }
}
