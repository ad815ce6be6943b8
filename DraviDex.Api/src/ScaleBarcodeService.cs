/*
 * Resolves a scanned weighed-goods barcode by asking the server's resolve endpoint and turning the
 * JSON reply into a ScaleBarcodeResolution. ResolveAsync trims the code and makes one request. It
 * then returns either a not-found result or one built from the nested goods object plus the
 * top-level quantity and total price. The private Text, Decimal, Integer and Boolean readers
 * return a fallback instead of throwing when a field is missing, null or unparseable.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>通过 /scale-plu/resolve-barcode/ 解析称重码，并把解析所用的价格一并带回。</summary>
    public sealed class ScaleBarcodeService
    {
        private readonly DraviDexHttpClient _client;

        public ScaleBarcodeService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");
        }

        /// <summary>
        /// Trimming comes before the empty check, so a whitespace-only code is rejected. The
        /// trimmed value is the one sent to the server and echoed back in Barcode.
        /// </summary>
        public async Task<ScaleBarcodeResolution> ResolveAsync(string barcode, CancellationToken cancellationToken)
        {
            string value = (barcode ?? string.Empty).Trim();
            if (value.Length == 0) throw new ArgumentException("Barcode is required.", "barcode");

            // Escaping keeps characters such as & or + inside the code from splitting the query
            // string.
            var response = await _client.GetAsync("scale-plu/resolve-barcode/?code=" + Uri.EscapeDataString(value) + "&channel=pos", cancellationToken).ConfigureAwait(false);
            var body = response.Body as JObject;
            if (body == null) throw new InvalidOperationException("称重标签解析返回格式不正确。");

            // A missing found field is handled like false, so the caller gets a not-found result
            // rather than an error.
            if (body["found"] == null || !body["found"].Value<bool>())
            {
                return new ScaleBarcodeResolution { Found = false, Barcode = value };
            }

            var goods = body["goods"] as JObject;
            if (goods == null) throw new InvalidOperationException("称重标签解析结果缺少商品信息。");

            // The selling price is read first because the member and wholesale prices fall back to
            // it. For example, with selling_price 12.50 and no member_price, MemberPrice is 12.50.
            decimal sellingPrice = Decimal(goods, "selling_price");

            return new ScaleBarcodeResolution
            {
                Found = true,
                Barcode = value,
                GoodsId = Text(goods, "id", "goods_id"),
                Name = Text(goods, "name", "goods_name"),
                QuantityKg = Decimal(body, "quantity"),
                SellingPrice = sellingPrice,
                MemberPrice = Decimal(goods, "member_price", sellingPrice),
                WholesalePrice = Decimal(goods, "wholesale_price", sellingPrice),
                TotalPrice = Decimal(body, "total_price"),
                Unit = Text(goods, "base_unit", "unit"),
                ImageUrl = Text(goods, "image_url"),
                IsBoxable = Boolean(goods, "is_boxable"),
                BoxQty = Integer(goods, "box_qty")
            };
        }

        /// <summary>
        /// Tries each name in order and returns the first value that is neither null nor blank. For
        /// example, Text(goods, "id", "goods_id") with a blank id and goods_id "g1" gives "g1". If
        /// no name matches, it returns an empty string.
        /// </summary>
        private static string Text(JObject item, params string[] names)
        {
            foreach (string name in names)
            {
                JToken token = item[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    string value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses the token's text with the invariant culture, so "3.5" reads as 3.5 whatever the
        /// terminal's locale is.
        /// </summary>
        private static decimal Decimal(JObject item, string name, decimal fallback = 0)
        {
            JToken token = item[name];
            if (token == null || token.Type == JTokenType.Null) return fallback;
            decimal value;
            return decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static int Integer(JObject item, string name, int fallback = 0)
        {
            JToken token = item[name];
            int value;
            // A fractional value such as 2.5 fails the integer parse and yields the fallback.
            return token == null || token.Type == JTokenType.Null || !int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? fallback : value;
        }

        private static bool Boolean(JObject item, string name)
        {
            JToken token = item[name];
            bool value;
            // Only text that bool.TryParse accepts as true counts. A JSON true renders as "True"
            // and passes, while a value such as "1" gives false.
            return token != null && token.Type != JTokenType.Null && bool.TryParse(token.ToString(), out value) && value;
        }
    }
}
