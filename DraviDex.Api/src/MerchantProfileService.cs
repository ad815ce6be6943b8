/*
 * Loads the shop profile of the logged-in merchant and refuses one that belongs to another
 * merchant. It maps the reply into an immutable MerchantProfile whose receipt phone prefers the
 * company number.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    public sealed class MerchantProfile
    {
        public MerchantProfile(string merchantId, string shopName, string shopNameUyghur, string ownerName, string phone, string companyPhone, string address)
        {
            MerchantId = merchantId ?? string.Empty;
            ShopName = shopName ?? string.Empty;
            ShopNameUyghur = shopNameUyghur ?? string.Empty;
            OwnerName = ownerName ?? string.Empty;
            Phone = phone ?? string.Empty;
            CompanyPhone = companyPhone ?? string.Empty;
            Address = address ?? string.Empty;
        }
        public string MerchantId { get; }
        public string ShopName { get; }
        public string ShopNameUyghur { get; }
        public string OwnerName { get; }
        public string Phone { get; }
        public string CompanyPhone { get; }
        public string Address { get; }
        /// <summary>小票电话优先公司电话，未配置时回退到商户电话。</summary>
        public string ReceiptPhone => string.IsNullOrWhiteSpace(CompanyPhone) ? Phone : CompanyPhone;
    }

    public sealed class MerchantProfileService
    {
        private readonly DraviDexHttpClient _client;
        /// <summary>
        /// A null client throws at construction, so GetAsync can always send its request.
        /// </summary>
        public MerchantProfileService(DraviDexHttpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// When an expected id is given, the server id must equal it ordinally. A missing server id
        /// reads as empty and therefore also fails. With a blank expected id, no check runs.
        /// </summary>
        public async Task<MerchantProfile> GetAsync(string expectedMerchantId, CancellationToken cancellationToken)
        {
            var response = await _client.GetAsync("merchant/profile/", cancellationToken).ConfigureAwait(false);
            var item = response.Body as JObject;
            if (item == null) throw new InvalidOperationException("Merchant profile response must be an object.");
            var serverMerchantId = Text(item, "merchant_id");
            if (!string.IsNullOrWhiteSpace(expectedMerchantId) &&
                !string.Equals(serverMerchantId, expectedMerchantId, StringComparison.Ordinal))
                throw new InvalidOperationException("商户资料与当前登录商户不一致。");
            return new MerchantProfile(
                string.IsNullOrWhiteSpace(serverMerchantId) ? expectedMerchantId : serverMerchantId,
                Text(item, "shop_name"), Text(item, "shop_name_ug"), Text(item, "owner_name"),
                Text(item, "phone"), Text(item, "company_phone"), Text(item, "address"));
        }

        /// <summary>
        /// Unlike the other readers, this one returns a whitespace-only value as is instead of
        /// treating it as missing; ReceiptPhone still treats a blank CompanyPhone as unset.
        /// </summary>
        private static string Text(JObject item, string name)
        {
            var token = item[name];
            return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
        }
    }
}
