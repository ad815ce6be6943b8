/*
 * Talks to the points-mall endpoints for the POS: it lists redeemable goods, reads one member's
 * points, redeems goods, and grants or deducts points. Each call goes through the shared HTTP
 * client. Replies are mapped with lenient readers that return a fallback instead of throwing on
 * missing or malformed fields. Redeem and grant return the server's figure instead of one computed
 * locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>线上兑换商品；PointsRequired 与 StockText 可直接绑定商品表现层。</summary>
    public sealed class PointsMallGoods
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int PointsRequired { get; set; }
        /// <summary>
        /// -1 marks unlimited stock. GetGoodsAsync also falls back to it when stock is missing or
        /// not an integer.
        /// </summary>
        public int Stock { get; set; } = -1;
        public string ImageUrl { get; set; } = string.Empty;
        public decimal CashSupplement { get; set; }
        /// <summary>
        /// Any negative stock shows as unlimited, while 0 shows as a stock of 0.
        /// </summary>
        public string StockText => Stock >= 0 ? "库存 " + Stock : "不限库存";
    }

    /// <summary>单个会员的积分快照。</summary>
    public sealed class PointsMemberBalance
    {
        public string MemberId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public int Points { get; set; }
        public int ExpiringPoints { get; set; }
    }

    /// <summary>POS 兑换与管理员赠分；商品 ID 是字符串，不能转成整数。</summary>
    public sealed class PointsMallService
    {
        private readonly DraviDexHttpClient _client;
        public PointsMallService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }
        public async Task<IReadOnlyList<PointsMallGoods>> GetGoodsAsync(CancellationToken cancellationToken = default)
        {
            var response = await _client.GetAsync("points-mall/pos/goods/", cancellationToken).ConfigureAwait(false);
            var goods = new List<PointsMallGoods>();
            // The foreach casts each item to JObject, so a non-object element throws
            // InvalidCastException.
            foreach (JObject item in response.Items)
            {
                goods.Add(new PointsMallGoods {
                    Id = Text(item, "id"), Name = Text(item, "name"),
                    PointsRequired = Integer(item, "points_required", 0),
                    Stock = Integer(item, "stock", -1),
                    ImageUrl = Text(item, "image_url"),
                    CashSupplement = Decimal(item, "cash_supplement")
                });
            }
            return goods;
        }
        /// <summary>会员 ID 是字符串 key；禁止转整数，保持长 ID 的原始格式。</summary>
        public async Task<PointsMemberBalance> GetMemberAsync(string memberId, CancellationToken cancellationToken = default)
        {
            // Uri.EscapeDataString throws ArgumentNullException for a null member id before any
            // request is sent.
            var response = await _client.GetAsync("points-mall/points/member/" + Uri.EscapeDataString(memberId) + "/",
                cancellationToken).ConfigureAwait(false);
            var item = response.Body as JObject ?? throw new InvalidOperationException("会员积分响应格式不正确。");
            return new PointsMemberBalance {
                MemberId = Text(item, "member_id"), Name = Text(item, "name"), Phone = Text(item, "phone"),
                Points = Integer(item, "points", 0), ExpiringPoints = Integer(item, "expiring_points", 0)
            };
        }
        /// <summary>返回线上 balance；调用方不得本地推算，保持对账源一致。</summary>
        public async Task<int> RedeemAsync(string memberId, string goodsId, int quantity, string employeeId,
            string employeeName, CancellationToken cancellationToken = default)
        {
            // quantity and the employee fields are sent as given, with no local check.
            var response = await _client.PostAsync("points-mall/pos/redeem/", new {
                member_id = memberId, goods_id = goodsId, quantity, source = "pos",
                employee_id = employeeId, employee_name = employeeName
            }, cancellationToken).ConfigureAwait(false);
            var item = response.Body as JObject ?? new JObject();
            // Reads balance first, then remaining_points. It returns -1 when neither holds an
            // integer or the body is not an object.
            return Integer(item, "balance", Integer(item, "remaining_points", -1));
        }
        /// <summary>负分调减只向服务端传负值；正分增发不得被本地限制阻断。</summary>
        public async Task<int> GrantPointsAsync(string memberId, int points, string remark,
            string employeeId, string employeeName, CancellationToken cancellationToken = default)
        {
            // points may be negative for a deduction and is sent unchanged.
            var response = await _client.PostAsync("points-mall/pos/grant/", new {
                member_id = memberId, points, remark, employee_id = employeeId, employee_name = employeeName
            }, cancellationToken).ConfigureAwait(false);
            var item = response.Body as JObject ?? new JObject();
            // A missing or non-integer points field, or a body that is not an object, returns 0.
            return Integer(item, "points", 0);
        }
        private static string Text(JObject item, string name)
        {
            var token = item == null ? null : item[name];
            return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
        }
        /// <summary>
        /// Missing, null or non-integer values, decimals included, return the caller's fallback;
        /// for example, stock gets -1 and points get 0.
        /// </summary>
        private static int Integer(JObject item, string name, int fallback = 0)
        {
            var token = item == null ? null : item[name];
            return token == null || token.Type == JTokenType.Null ||
                   !int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? fallback : value;
        }
        /// <summary>
        /// Missing, null or non-numeric values return 0. Invariant culture accepts a sign, a
        /// decimal point and thousands separators.
        /// </summary>
        private static decimal Decimal(JObject item, string name)
        {
            var token = item == null ? null : item[name];
            return token == null || token.Type == JTokenType.Null ||
                !decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? 0m : value;
        }
    }
}
