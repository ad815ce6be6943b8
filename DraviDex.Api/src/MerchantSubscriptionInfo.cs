/*
 * Builds the billing snapshot from the capabilities and pricing_info objects of the login
 * response. Display names are filled from the codes when the server omits them. The snapshot then
 * derives the badge, and whether an expiry date and the payment entry apply.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DraviDex.Api
{
    /// <summary>服务端登录响应中决定本机续费入口的商户计费快照。</summary>
    public sealed class MerchantSubscriptionInfo
    {
        public string TerminalType { get; set; } = string.Empty;
        public string TerminalName { get; set; } = string.Empty;
        public string BillingPlan { get; set; } = string.Empty;
        public string BillingName { get; set; } = string.Empty;
        public string PricingMode { get; set; } = string.Empty;
        public DateTime? PaidUntil { get; set; }
        public bool IsBuyout { get; set; }
        public static MerchantSubscriptionInfo FromResponse(JObject response)
        {
            // A null response or missing objects leave every code empty; the terminal name then
            // falls back to the Windows label, and the billing name stays empty.
            var capabilities = response?["capabilities"] as JObject;
            var pricing = response?["pricing_info"] as JObject;
            var terminal = Text(capabilities, "terminal_type");
            var plan = Text(capabilities, "billing_plan");
            var legacyMode = Text(pricing, "pricing_mode");
            // paid_until is parsed with invariant culture as local time, and only the date is
            // kept. Missing or unparsable text leaves PaidUntil null.
            var hasPaidUntil = DateTime.TryParse(Text(pricing, "paid_until"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var paidUntil);
            // billing_plan wins, and pricing_mode is used only when billing_plan is blank.
            // PricingMode always keeps the raw pricing_mode value.
            if (string.IsNullOrWhiteSpace(plan)) plan = legacyMode;
            return new MerchantSubscriptionInfo {
                TerminalType = terminal,
                TerminalName = Fallback(Text(capabilities, "terminal_name"), ResolveTerminalName(terminal)),
                BillingPlan = plan,
                BillingName = Fallback(Text(capabilities, "billing_name"), ResolveBillingName(plan)),
                PricingMode = legacyMode,
                PaidUntil = hasPaidUntil ? paidUntil.Date : (DateTime?)null,
                IsBuyout = string.Equals(plan, "buyout", StringComparison.OrdinalIgnoreCase)
            };
        }
        /// <summary>
        /// Joins only the non-blank names, so a terminal name alone appears without the separator.
        /// </summary>
        public string DisplayBadge => string.Join(" · ", new[] { TerminalName, BillingName }.Where(value => !string.IsNullOrWhiteSpace(value)));
        /// <summary>
        /// A buyout plan never shows an expiry, even when paid_until is set.
        /// </summary>
        public bool HasExpiry => PaidUntil.HasValue && !IsBuyout;
        public bool CanOpenPayment => !IsBuyout;
        private static string Text(JObject item, string name)
        { var token = item?[name]; return token != null && token.Type != JTokenType.Null ? token.ToString() : string.Empty; }
        private static string ResolveTerminalName(string terminalType)
        {
            switch ((terminalType ?? string.Empty).ToLowerInvariant())
            {
                case "supermarket": return "超市终端·Vip";
                case "wholesale": return "批发终端·Vip";
                case "gold": return "金钻终端·Vip";
                default: return "Windows 终端·Vip";
            }
        }
        private static string ResolveBillingName(string plan)
        {
            switch ((plan ?? string.Empty).ToLowerInvariant())
            {
                case "free": return "免费版";
                case "monthly": return "月费版";
                case "annual": return "年费版";
                case "buyout": return "买断版";
                // An unknown plan code is shown as the code itself.
                default: return plan ?? string.Empty;
            }
        }
        private static string Fallback(string value, string fallback)
        { return string.IsNullOrWhiteSpace(value) ? fallback : value; }
    }
}
