/*
 * Turns a login session into a fixed set of yes-or-no flags, one per checkout feature. FromSession
 * combines the payment methods the session supports, permissions, boss status and backend feature
 * switches. AllAllowed returns a set with every flag on.
 */
using System;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    /// <summary>
    /// POS 收银能力索引。
    /// </summary>
    public sealed class PosFeatureAccess
    {
        /// <summary>
        /// The last six flags default to false, so a caller that omits them denies those features.
        /// </summary>
        public PosFeatureAccess(
            bool canUseCash,
            bool canWholesale,
            bool canBoxSale,
            bool canDiscount,
            bool canUseWechatPay,
            bool canUseCredit,
            bool canManagePrinter,
            bool canManageScale,
            bool canProcessReturns,
            bool canSuspendOrder = false,
            bool canQuickSale = false,
            bool canQuickSaleReport = false,
            bool canUseMember = false,
            bool canUsePointsMall = false,
            bool canGrantPoints = false)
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
            CanSuspendOrder = canSuspendOrder;
            CanQuickSale = canQuickSale;
            CanQuickSaleReport = canQuickSaleReport;
            CanUseMember = canUseMember;
            CanUsePointsMall = canUsePointsMall;
            CanGrantPoints = canGrantPoints;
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
        public bool CanSuspendOrder { get; }
        public bool CanQuickSale { get; }
        public bool CanQuickSaleReport { get; }
        public bool CanUseMember { get; }
        public bool CanUsePointsMall { get; }
        public bool CanGrantPoints { get; }

        public static PosFeatureAccess AllAllowed()
        {
            // Arguments follow the constructor's order; all fifteen are true.
            return new PosFeatureAccess(true, true, true, true, true, true, true, true, true, true, true, true, true, true, true);
        }

        public static PosFeatureAccess FromSession(LoginSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            // An unknown binding state counts as bound. Only a session that knows the binding is
            // missing blocks scan pay here.
            bool wechatBound = !session.WxPayBindingKnown || session.HasWxPay;
            bool hasWechatMethod = session.SupportsPaymentMethod("wechat_scan")
                || session.SupportsPaymentMethod("wechat")
                || session.SupportsPaymentMethod("codepay");
            // Boss sessions skip the permission check for starting scan pay, and below for credit
            // and wholesale as well.
            bool canStartWechat = session.IsBoss
                || session.HasAnyPermission("wechat_scan_pay", "wechat_scan_pay.enabled", "sale:wechat");
            bool hasCreditMethod = session.IsBoss || session.HasAnyPermission("sale:credit");
            bool hasWholesalePermission = session.IsBoss || session.HasAnyPermission("sale:wholesale", "pos.wholesale", "pos.wholesale_customer");
            // Boss status covers only the permission half; wholesale still needs WholesaleEnabled
            // on the session.
            bool canWholesale = session.WholesaleEnabled && hasWholesalePermission;
            // Box sale follows wholesale: a session allowed wholesale may also sell by the box,
            // even without the box sale feature.
            bool backendCanBoxSale = canWholesale || session.CanUseFeature("pos.box_sale", "pos.box_sale");
            bool canUsePoints = session.CanUseFeature("pos.points_redeem", "pos.points_redeem");
            bool canGrantPoints = session.CanUseFeature("pos.points_grant", "pos.points_grant");
            // Arguments are positional and map by order to the constructor, so inserting or moving
            // one shifts every later flag. Cash needs only the payment method. Scan pay needs the
            // binding, a matching method and permission together. Credit needs the method plus
            // boss status or permission.
            return new PosFeatureAccess(
                session.SupportsPaymentMethod("cash"),
                canWholesale,
                backendCanBoxSale,
                session.CanUseFeature("pos.discount", "pos.discount"),
                wechatBound && hasWechatMethod && canStartWechat,
                session.SupportsPaymentMethod("credit") && hasCreditMethod,
                session.CanUseFeature("pos.printer_mgmt", "pos.printer_mgmt", "printer"),
                session.CanUseFeature("pos.scale_mgmt", "pos.scale_mgmt"),
                session.CanUseFeature("pos.return_mgmt", "pos.return_mgmt", "sales_return_refund"),
                session.CanUseFeature("pos.suspend_order", "pos.suspend_order"),
                session.CanUseFeature("pos.quick_sale", "pos.quick_sale"),
                session.CanUseFeature("pos.quick_sale_report", "pos.quick_sale_report"),
                session.CanUseFeature("pos.use_member", "pos.use_member"),
                canUsePoints,
                canGrantPoints);
        }
    }
}
