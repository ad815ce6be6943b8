/*
 * Holds nine immutable point-of-sale permission flags, built either all true by AllAllowed or from
 * a LoginSession by FromSession, which combines the session's payment methods, feature switches,
 * boss flag and permissions.
 */
using System;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public sealed class PosFeatureAccess
    {
        public PosFeatureAccess(
            bool canUseCash,
            bool canWholesale,
            bool canBoxSale,
            bool canDiscount,
            bool canUseWechatPay,
            bool canUseCredit,
            bool canManagePrinter,
            bool canManageScale,
            bool canProcessReturns)
        {
            CanUseCash = canUseCash;
            CanWholesale = canWholesale;
            CanBoxSale = canBoxSale;
            CanDiscount = canDiscount;
            CanUseWechatPay = canUseWechatPay;
            CanUseCredit = canUseCredit;
            CanManagePrinter = canManagePrinter;
            CanManageScale = canManageScale;
            CanProcessReturns = canProcessReturns;
        }

        public bool CanUseCash { get; }

        public bool CanWholesale { get; }

        public bool CanBoxSale { get; }

        public bool CanDiscount { get; }

        public bool CanUseWechatPay { get; }

        public bool CanUseCredit { get; }

        public bool CanManagePrinter { get; }

        public bool CanManageScale { get; }

        public bool CanProcessReturns { get; }

        public static PosFeatureAccess AllAllowed()
        {
            return new PosFeatureAccess(true, true, true, true, true, true, true, true, true);
        }

        public static PosFeatureAccess FromSession(LoginSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            // The wallet check blocks only when the binding is known and absent; an unknown
            // binding counts as allowed.
            bool walletAllows = !session.WxPayBindingKnown || session.HasWxPay;
            bool channelAllows = session.SupportsPaymentMethod("wechat_scan")
                || session.SupportsPaymentMethod("wechat")
                || session.SupportsPaymentMethod("codepay");
            // WeChat pay needs all three checks: a matching payment channel, the wallet check, and
            // either boss status or one of the listed permissions. For example, a non-boss with
            // sale:wechat and a wechat channel, whose binding is known but HasWxPay is false, gets
            // false.
            bool roleAllows = session.IsBoss
                || session.HasAnyPermission("wechat_scan_pay", "wechat_scan_pay.enabled", "sale:wechat");
            // Credit sale needs the credit payment method and either boss status or sale:credit.
            bool creditRoleAllows = session.IsBoss || session.HasAnyPermission("sale:credit");
            return new PosFeatureAccess(
                session.SupportsPaymentMethod("cash"),
                session.WholesaleEnabled,
                session.CanUseFeature("pos.box_sale", "pos.box_sale"),
                session.CanUseFeature("pos.discount", "pos.discount"),
                walletAllows && channelAllows && roleAllows,
                session.SupportsPaymentMethod("credit") && creditRoleAllows,
                session.CanUseFeature("pos.printer_mgmt", "pos.printer_mgmt", "printer"),
                session.CanUseFeature("pos.scale_mgmt", "pos.scale_mgmt"),
                session.CanUseFeature("pos.return_mgmt", "pos.return_mgmt", "sales_return_refund"));
        }
    }
}
