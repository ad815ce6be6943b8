/*
 * Resolves a barcode printed by a scale through the server's resolve endpoint into a
 * ScaleBarcodeResolution. The response must be a JSON object. When found is missing or false, the
 * result carries only Found false and the barcode. Otherwise the goods object supplies the item
 * data, and quantity and total price come from the top level of the response. The helper readers
 * fall back to defaults on missing, null or unparseable fields instead of throwing.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class ScaleBarcodeResolution
    {
        public bool Found { get; set; }
        public string Barcode { get; set; }
        public string GoodsId { get; set; }
        public string Name { get; set; }
        public decimal QuantityKg { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal MemberPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public decimal TotalPrice { get; set; }
        public string Unit { get; set; }
        public string ImageUrl { get; set; }
        public bool IsBoxable { get; set; }
        public int BoxQty { get; set; }
    }

    public sealed class ScaleBarcodeService
    {
        private readonly DraviDexHttpClient _client;

        public ScaleBarcodeService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<ScaleBarcodeResolution> ResolveAsync(string barcode, CancellationToken cancellationToken)
        {
            // A null barcode is treated as empty, and the trimmed value is both sent and echoed
            // back in the result.
            string value = (barcode ?? string.Empty).Trim();
            if (value.Length == 0) throw new ArgumentException("Barcode is required.", nameof(barcode));
            // The channel is fixed to pos, and the code is escaped so characters in the barcode
            // cannot alter the query string.
            ApiResponse response = await _client.GetAsync(
                "scale-plu/resolve-barcode/?code=" + Uri.EscapeDataString(value) + "&channel=pos",
                cancellationToken).ConfigureAwait(false);
            if (!(response.Body is JObject item))
            {
                throw new InvalidOperationException("称重标签解析返回格式不正确。");
            }
            // A missing found field counts as not found, just like an explicit false.
            if (item["found"] == null || !item["found"].Value<bool>())
            {
                return new ScaleBarcodeResolution { Found = false, Barcode = value };
            }
            // When found is true, goods must be an object, or the call throws.
            if (!(item["goods"] is JObject goods))
            {
                throw new InvalidOperationException("称重标签解析结果缺少商品信息。");
            }
            // The selling price is read first because member and wholesale prices fall back to it.
            // For example, selling_price 12 with no member_price gives MemberPrice 12.
            decimal sellingPrice = Decimal(goods, "selling_price");
            return new ScaleBarcodeResolution
            {
                Found = true,
                Barcode = value,
                GoodsId = Text(goods, "id", "goods_id"),
                Name = Text(goods, "name", "goods_name"),
                QuantityKg = Decimal(item, "quantity"),
                SellingPrice = sellingPrice,
                MemberPrice = Decimal(goods, "member_price", sellingPrice),
                WholesalePrice = Decimal(goods, "wholesale_price", sellingPrice),
                TotalPrice = Decimal(item, "total_price"),
                Unit = Text(goods, "base_unit", "unit"),
                ImageUrl = Text(goods, "image_url"),
                IsBoxable = Boolean(goods, "is_boxable"),
                BoxQty = Integer(goods, "box_qty"),
            };
        }

        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token == null || token.Type == JTokenType.Null) continue;
                string value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// A missing, null or unparseable field returns the fallback, which is 0 unless the caller
        /// passes one.
        /// </summary>
        private static decimal Decimal(JObject item, string name, decimal fallback = 0m)
        {
            JToken token = item[name];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            return decimal.TryParse(token.ToString(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal value) ? value : fallback;
        }

        private static int Integer(JObject item, string name, int fallback = 0)
        {
            JToken token = item[name];
            // NumberStyles.Integer rejects a decimal point, so "12.0" falls back to 0.
            return token == null || token.Type == JTokenType.Null
                || !int.TryParse(token.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value) ? fallback : value;
        }

        private static bool Boolean(JObject item, string name)
        {
            JToken token = item[name];
            // bool.TryParse accepts only true or false text, in any case. Values like "1" or
            // "yes", a missing field, or null all give false.
            return token != null && token.Type != JTokenType.Null
                && bool.TryParse(token.ToString(), out bool value) && value;
        }
    }
}
