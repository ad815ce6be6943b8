/*
 * Window code-behind that sets the view model as DataContext, forwards button clicks to it and
 * opens the history dialog. Refresh, load-on-open and close all go through the view model, whose
 * IsBusy flag keeps them from overlapping. Closing first asks for confirmation and shows the
 * expected, counted and variance figures. Shift history needs both an audit store and a merchant
 * id, and passes the optional server history loader on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DraviDex.Api;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public partial class ShiftSummaryWindow : Window
    {
        /// <summary>
        /// These fields are used only to build the history dialog.
        /// </summary>
        private readonly IShiftAuditStore _auditStore;
        private readonly string _merchantId;
        private readonly Func<Task<IReadOnlyList<ServerShiftHistoryItem>>> _loadShiftHistory;

        public ShiftSummaryWindow(
            ShiftSummaryViewModel viewModel,
            IShiftAuditStore auditStore = null,
            string merchantId = "",
            Func<Task<IReadOnlyList<ServerShiftHistoryItem>>> loadShiftHistory = null)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            _auditStore = auditStore;
            _merchantId = merchantId ?? string.Empty;
            _loadShiftHistory = loadShiftHistory;
        }

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ShiftSummaryViewModel;
            if (viewModel != null)
            {
                // Local sales are reloaded first, then the server load starts. The view model
                // skips that load if one is already running.
                viewModel.Refresh();
                viewModel.LoadServerAsync();
            }
        }

        /// <summary>滚到订单列表（概览导航）。</summary>
        private void OnOverview(object sender, RoutedEventArgs e)
        {
            if (OrdersGrid != null) OrdersGrid.Focus();
        }

        /// <summary>滚到现金盘点并聚焦输入框。</summary>
        private void OnCash(object sender, RoutedEventArgs e)
        {
            if (CashPanel != null) CashPanel.BringIntoView();
            if (CountedCashInput != null)
            {
                CountedCashInput.BringIntoView();
                CountedCashInput.Focus();
            }
        }

        private void OnTogglePrint(object sender, RoutedEventArgs e)
        {
            if (PrintShiftReceiptCheckBox != null)
            {
                // Flips the checkbox, and its two-way binding updates PrintShiftReceiptAfterClose.
                // An indeterminate state counts as unchecked.
                PrintShiftReceiptCheckBox.IsChecked = !(PrintShiftReceiptCheckBox.IsChecked ?? false);
            }
        }

        /// <summary>填入「应收」或按钮标签中的金额。</summary>
        private void OnCashPreset(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ShiftSummaryViewModel;
            var button = sender as Button;
            if (viewModel == null || button == null) return;
            // The tag "expected" copies the current expected cash; any other tag is written as it
            // is. The empty tag of the clear button therefore leaves the count null. Going through
            // the setter marks the count as edited.
            var tag = button.Tag as string;
            viewModel.CountedCashText = string.Equals(tag, "expected", StringComparison.Ordinal)
                ? viewModel.ExpectedCash.ToString("0.00")
                : tag ?? string.Empty;
        }

        /// <summary>
        /// An event handler, hence async void. LoadServerAsync catches loader errors itself, so
        /// those do not reach this handler.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ShiftSummaryViewModel;
            if (viewModel != null)
            {
                await viewModel.LoadServerAsync();
            }
        }

        private async void OnCloseShift(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ShiftSummaryViewModel;
            if (viewModel == null) return;
            // Any answer except Yes cancels. The view model still checks every gate, so this
            // dialog only confirms.
            if (LocalizedMessageBox.Show(
                this,
                string.Format(
                    "确认提交服务端交班日结并结束当前账号班次？\n交班成功后将回到登录页，由下一位员工登录换班。\n期望现金：￥{0}\n实盘现金：{1}\n现金差异：{2}\n待同步或冲突订单未清零时将拒绝交班。",
                    viewModel.ExpectedCash.ToString("0.00"),
                    viewModel.CountedCashText ?? string.Empty,
                    viewModel.CashVarianceText),
                "正式交班",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            await viewModel.CloseAndLogoutAsync();
        }

        private void OnHistory(object sender, RoutedEventArgs e)
        {
            // Both an audit store and a non-blank merchant id are needed; otherwise a warning is
            // shown and nothing opens.
            if (_auditStore == null || string.IsNullOrWhiteSpace(_merchantId))
            {
                LocalizedMessageBox.Show(this, "交班历史服务不可用。", "交班历史", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var window = new ShiftHistoryWindow(new ShiftHistoryViewModel(_auditStore, _merchantId, _loadShiftHistory))
            {
                Owner = this
            };
            window.ShowDialog();
        }
    }
}
