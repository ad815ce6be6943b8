/*
 * Finds and creates member customers through the shared HTTP client and maps each JSON record into
 * an immutable MemberCustomer. Map is the single filter: records without an id, or whose
 * customer_type is not member, are dropped from both search results and creation responses.
 * Creation posts the entered name and phone, fetches the customer detail when the reply lacks a
 * type, and as a last resort builds a minimal member from the entered values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>
    /// 会员结算边界值。
    ///
    /// VIP2 均为“商品优惠后继续打折”；不要把 95/98 误解为减价。会员等级折扣优先覆盖客户专属折扣。
    /// </summary>
    public sealed class MemberCustomer
    {
        public MemberCustomer(string id, string name, string phone, string customerType, string level,
            int points, decimal balance, decimal discountRate, decimal memberLevelDiscount,
            string createdAtText = null)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
            Phone = phone ?? string.Empty;
            CustomerType = customerType ?? string.Empty;
            Level = level ?? string.Empty;
            Points = points;
            Balance = balance;
            DiscountRate = discountRate;
            MemberLevelDiscount = memberLevelDiscount;
            CreatedAtText = createdAtText ?? string.Empty;
        }
        public string Id { get; }
        public string Name { get; }
        public string Phone { get; }
        /// <summary>服务端客户类型；新增客户弹窗本地回退时也依此字段决定本次交易是否进入会员等级折扣。</summary>
        public string CustomerType { get; }
        public string Level { get; }
        public int Points { get; }
        public decimal Balance { get; }
        /// <summary>客户专属折扣率，0~1；旧版 95 会规范为 0.95。</summary>
        public decimal DiscountRate { get; }
        /// <summary>会员等级折扣百分值，例如 95；为零或无效时回退客户折扣。</summary>
        public decimal MemberLevelDiscount { get; }
        /// <summary>服务端 t_customer.created_at；新增客户响应缺该字段时保持空，不伪造注册时间。</summary>
        public string CreatedAtText { get; }

        /// <summary>返回本次结账实际系数；数据层仍负责与快照基准比较并生成折扣行。</summary>
        public decimal EffectiveDiscountFactor =>
            MemberLevelDiscount > 0m ? NormalizeFactor(MemberLevelDiscount / 100m) : NormalizeFactor(DiscountRate);

        /// <summary>
        /// Worked cases for EffectiveDiscountFactor: level 95 gives 95/100 = 0.95. Level 0 with
        /// rate 0.9 gives 0.9. Rate 95 is read as a percentage and also gives 0.95. A rate of 0 or
        /// below means no discount, so the factor is 1. Anything above 100 is clamped to 1.
        /// </summary>
        private static decimal NormalizeFactor(decimal value)
        {
            if (value <= 0m) return 1m;
            if (value > 1m && value <= 100m) value /= 100m;
            return Math.Max(0m, Math.Min(1m, value));
        }
    }

    /// <summary>
    /// 只读会员识别服务。
    /// 复用当前 token/X-Request-ID 客户端和统一错误码映射。
    /// </summary>
    public sealed class MemberLookupService
    {
        private readonly DraviDexHttpClient _client;

        public MemberLookupService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<IReadOnlyList<MemberCustomer>> SearchAsync(string keyword, CancellationToken cancellationToken)
        {
            var path = "customers/?page=1&size=50&customer_type=member";
            // Only the first page of at most 50 is requested. A blank keyword lists members with
            // no filter; otherwise the keyword is trimmed and URL-escaped.
            if (!string.IsNullOrWhiteSpace(keyword)) path += "&keyword=" + Uri.EscapeDataString(keyword.Trim());
            var response = await _client.GetAsync(path, cancellationToken).ConfigureAwait(false);
            var members = new List<MemberCustomer>();
            // The foreach casts each item to JObject, so a non-object element throws
            // InvalidCastException.
            foreach (JObject item in response.Items)
            {
                var member = Map(item);
                // Records that Map rejects are dropped silently, so the list can be shorter than
                // the page.
                if (member != null) members.Add(member);
            }
            return members;
        }

        /// <summary>
        /// 在线新建会员并返回服务端会员快照。
        ///
        /// 即时到账礼金可能在同一响应中抵消欠费余额，因此调用方必须以此处的积分/余额为权威值，
        /// 不能在 POST 成功后自行把欠费余额再累加一次。
        /// </summary>
        public async Task<MemberCustomer> CreateAsync(string name, string phone, CancellationToken cancellationToken = default)
        {
            var normalizedName = (name ?? string.Empty).Trim();
            var normalizedPhone = (phone ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedName)) throw new ArgumentException("会员姓名不能为空。", nameof(name));
            // Only the trimmed length is checked, not the characters.
            if (normalizedPhone.Length < 7) throw new ArgumentException("手机号格式不正确。", nameof(phone));

            var response = await _client.PostAsync("customers/",
                new { name = normalizedName, phone = normalizedPhone, customer_type = "member" },
                cancellationToken).ConfigureAwait(false);
            var item = response.Body as JObject ?? throw new InvalidOperationException("新建会员响应格式不正确。");
            // The detail GET runs only when the reply carries an id but no customer_type. A detail
            // body that is not an object leaves the original reply in use.
            if (string.IsNullOrWhiteSpace(Text(item, "customer_type")) && !string.IsNullOrWhiteSpace(Text(item, "id")))
            {
                // 兼容只返回标准客户主键的创建响应；真实创建流程可能先建客户后建会员档案。
                var detail = await _client.GetAsync("customers/" + Uri.EscapeDataString(Text(item, "id")) + "/",
                    cancellationToken).ConfigureAwait(false);
                item = detail.Body as JObject ?? item;
            }
            var created = Map(item);
            if (created != null) return created;

            // Reached when Map still rejects the record, for example when its type is not member.
            // The fallback uses the entered name and phone, zero points and balance, rate 1 and
            // level 0, so its factor is 1 and CreatedAtText is empty.
            var id = Text(item, "id");
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("新建会员响应缺少会员编号。");
            return new MemberCustomer(id, normalizedName, normalizedPhone, "member", string.Empty,
                0, 0m, 1m, 0m);
        }

        private static MemberCustomer Map(JObject item)
        {
            var id = Text(item, "id");
            var customerType = Text(item, "customer_type");
            // The type comparison ignores case, while CustomerType keeps the server's own
            // spelling. Level is read from level first, then from member_level_name.
            if (string.IsNullOrWhiteSpace(id) || !string.Equals(customerType, "member", StringComparison.OrdinalIgnoreCase)) return null;
            return new MemberCustomer(
                id,
                Text(item, "name"),
                Text(item, "phone"),
                customerType,
                Text(item, "level", "member_level_name"),
                Integer(item, "points"),
                Number(item, "balance"),
                Number(item, "discount_rate"),
                Number(item, "member_level_discount"),
                DateText(item, "created_at"));
        }

        private static string Text(JObject item, params string[] names)
        {
            foreach (var name in names)
            {
                var token = item == null ? null : item[name];
                if (token == null || token.Type == JTokenType.Null) continue;
                var value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// A missing field, a JSON null (empty text), or text that is not a whole number such as
        /// "12.5" returns 0.
        /// </summary>
        private static int Integer(JObject item, string name)
        {
            var token = item[name];
            return token != null && int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Number accepts a sign, a decimal point and thousands
        /// separators. Anything else, or a missing field, yields 0.
        /// </summary>
        private static decimal Number(JObject item, string name)
        {
            var token = item[name];
            return token != null && decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;
        }

        private static string DateText(JObject item, string name)
        {
            var raw = Text(item, name);
            // Parses with the current culture, converts to local time and keeps only the date.
            // Text that does not parse is returned unchanged, and a missing field stays empty.
            return DateTimeOffset.TryParse(raw, out var value)
                ? value.ToLocalTime().ToString("yyyy-MM-dd")
                : raw;
        }
    }
}
