/*
 * Shows the merchant's licence status and a button that opens the online renewal page in the
 * default browser. A null info is replaced by a default instance so every text still renders.
 */
using System;
using System.Windows;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public partial class SubscriptionWindow : Window
    {
        public SubscriptionWindow(MerchantSubscriptionInfo info)
        {
            InitializeComponent();
            var safeInfo = info ?? new MerchantSubscriptionInfo();
            UiLocalizationService.SetText(TerminalBadgeText, safeInfo.DisplayBadge);
            // Buyout is checked first, then HasExpiry, and anything else is shown as free.
            UiLocalizationService.SetText(PlanStateText, safeInfo.IsBuyout ? "买断授权" : safeInfo.HasExpiry ? "有效授权" : "免费授权");
            // The expiry line checks whether PaidUntil has a value, while the plan label uses
            // HasExpiry.
            UiLocalizationService.SetText(ExpiryText, safeInfo.IsBuyout
                ? "买断制 · 无到期日期"
                : safeInfo.PaidUntil.HasValue
                    ? "到期日期：" + safeInfo.PaidUntil.Value.ToString("yyyy-MM-dd")
                    : "当前为免费版，升级后显示到期日期。");
            // The caption goes through the current UI language. Buyout holders get a view label,
            // everyone else a renewal label.
            OpenPaymentButton.Content = UiLocalizationService.TranslateCurrent(safeInfo.IsBuyout
                ? "查看在线授权中心"
                : "打开在线续费中心");
        }

        private void OnOpenPayment(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute passes the address to the shell, which opens it in the default
                // browser. Any failure is shown in a warning box instead of being thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://pos-licensing.example/authorization/",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                LocalizedMessageBox.Show(this, "无法打开在线续费中心：" + exception.Message, "续费中心", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
