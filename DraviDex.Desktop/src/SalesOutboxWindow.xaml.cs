/*
 * Shows the sales outbox for review and lets the user act on the selected entry. Marking a
 * conflict accepts only a "pending" entry. Voiding accepts only a "conflict" entry and needs a
 * typed reason. Both actions need an account with CanResolveConflicts and a Yes confirmation
 * before the view model is called. The two exports write JSON to a file the user picks: one writes
 * the selected entry's raw payload, and the other writes every audit entry the view model returns.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public partial class SalesOutboxWindow : Window
    {
        public SalesOutboxWindow(SalesOutboxViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// The checks run in order: role, then selection, then status. Only an entry whose Status
        /// is exactly "pending" can be marked, and nothing changes unless the user answers Yes.
        /// </summary>
        private async void OnMarkConflict(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SalesOutboxViewModel viewModel) ||
                !viewModel.CanResolveConflicts)
            {
                LocalizedMessageBox.Show(this, "标记冲突仅限老板账号。", "标记冲突",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (viewModel?.SelectedEntry == null)
            {
                LocalizedMessageBox.Show(this, "请先选择待同步订单。", "标记冲突", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (viewModel.SelectedEntry.Status != "pending")
            {
                LocalizedMessageBox.Show(this, "只有待补传订单可以标记冲突。", "标记冲突", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (LocalizedMessageBox.Show(this,
                $"确认将订单 {viewModel.SelectedEntry.ClientOrderId} 标记为冲突？\n订单原始内容仍保留，但不会再自动补传。",
                "标记冲突", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await viewModel.MarkSelectedConflictAsync();
        }

        /// <summary>
        /// Voiding is allowed only for an entry whose Status is exactly "conflict", so a pending
        /// entry must be marked as a conflict first.
        /// </summary>
        private async void OnVoidConflict(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SalesOutboxViewModel viewModel) ||
                !viewModel.CanResolveConflicts)
            {
                LocalizedMessageBox.Show(this, "人工作废仅限老板账号。", "人工作废",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (viewModel?.SelectedEntry == null ||
                viewModel.SelectedEntry.Status != "conflict")
            {
                LocalizedMessageBox.Show(this, "请先选择冲突待处理订单。", "人工作废",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Text may be null, so it is coalesced before trimming. The reason passed on has no
            // surrounding whitespace, and a reason made only of spaces is rejected below.
            string reason = (VoidReasonBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(reason))
            {
                LocalizedMessageBox.Show(this, "人工作废必须填写原因。", "人工作废",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                VoidReasonBox.Focus();
                return;
            }
            if (LocalizedMessageBox.Show(this,
                $"确认作废订单 {viewModel.SelectedEntry.ClientOrderId}？\n请先确认顾客现金已退回、库存已核对。\n原始订单内容和原因会保留，不会物理删除。",
                "人工作废", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await viewModel.VoidSelectedConflictAsync(reason);
                // The box is cleared only after the awaited void returns. If the user answers No,
                // the typed reason stays for another try.
                VoidReasonBox.Clear();
            }
        }

        private void OnExportPayload(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SalesOutboxViewModel viewModel) ||
                viewModel.SelectedEntry == null)
            {
                LocalizedMessageBox.Show(this, "请先选择订单。", "导出载荷",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出订单载荷",
                Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                FileName = viewModel.SelectedEntry.ClientOrderId + ".json",
                AddExtension = true,
                DefaultExt = ".json",
            };
            if (dialog.ShowDialog(this) != true) return;

            // The payload string is written as-is in UTF-8 with no byte-order mark, replacing any
            // existing file at that path.
            File.WriteAllText(dialog.FileName, viewModel.SelectedEntry.Payload,
                new UTF8Encoding(false));
            LocalizedMessageBox.Show(this, "订单载荷已导出。", "导出载荷", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnExportHistory(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SalesOutboxViewModel;

            // This export has no CanResolveConflicts check. A missing view model and an empty
            // history both end with the same message.
            var history = viewModel?.GetAuditHistory();
            if (history == null || history.Count == 0)
            {
                LocalizedMessageBox.Show(this, "当前没有可导出的待同步/冲突/作废记录。", "导出历史", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出订单同步审计历史",
                Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                FileName = $"CYSATIX-Outbox-History-{DateTime.Now:yyyyMMdd-HHmmss}.json",
                AddExtension = true,
                DefaultExt = ".json",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Each entry becomes one object. created_at uses the round-trip "o" format, and
            // payload is stored as a JSON string value rather than parsed JSON, so a reader must
            // parse it a second time.
            var export = new JArray(history.Select(entry => new JObject
            {
                ["client_order_id"] = entry.ClientOrderId,
                ["status"] = entry.Status,
                ["attempt_count"] = entry.AttemptCount,
                ["last_error"] = entry.LastError,
                ["created_at"] = entry.CreatedAt.ToString("o"),
                ["payload"] = entry.Payload,
            }));
            File.WriteAllText(dialog.FileName, export.ToString(), new UTF8Encoding(false));
            LocalizedMessageBox.Show(this, $"同步审计历史已导出，共 {export.Count} 条。", "导出历史", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
