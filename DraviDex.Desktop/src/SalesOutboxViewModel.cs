/*
 * Backs the upload outbox view with data from an ISalesOutboxStore: orders waiting to sync, orders
 * marked as conflicts and voided orders. Users can retry uploading or move the selected entry
 * between pending, conflict and voided. Each action writes to the store, clears the selection,
 * calls Refresh and then replaces StatusText with its own message. IncludeHistory switches Refresh
 * to a read-only audit list instead of the three queues. IsBusy and the selected entry's status
 * decide which commands can run, and their setters raise CanExecuteChanged so buttons update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public sealed class SalesOutboxViewModel : ObservableObject
    {
        private readonly string _merchantId;
        private readonly ISalesOutboxStore _store;
        /// <summary>
        /// Uploads the queue and returns how many orders succeeded; when null, RetryAsync does
        /// nothing.
        /// </summary>
        private readonly Func<Task<int>> _drain;
        private SalesOutboxEntry _selectedEntry;
        private bool _isBusy;
        private bool _includeHistory;
        private string _statusText = string.Empty;

        public SalesOutboxViewModel(
            string merchantId,
            ISalesOutboxStore store,
            Func<Task<int>> drain,
            bool canResolveConflicts = false)
        {
            _merchantId = merchantId ?? string.Empty;
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _drain = drain;
            // Fixed at construction; the conflict, restore and void methods all return without
            // effect when it is false.
            CanResolveConflicts = canResolveConflicts;
            Entries = new ObservableCollection<SalesOutboxEntry>();
            RefreshCommand = new RelayCommand(Refresh);
            RetryCommand = new AsyncRelayCommand(RetryAsync, () => !IsBusy);
            // Marking a conflict is offered only for a pending entry, and restoring only for a
            // conflict entry, both only while no retry runs.
            ConflictCommand = new AsyncRelayCommand(MarkSelectedConflictAsync, () => !IsBusy && CanResolveConflicts && IsPendingSelected);
            RestoreCommand = new AsyncRelayCommand(RestoreSelectedConflictAsync, () => !IsBusy && CanResolveConflicts && IsConflictSelected);
            Refresh();
        }


        public ObservableCollection<SalesOutboxEntry> Entries { get; }
        public bool CanResolveConflicts { get; }
        public ICommand RefreshCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand ConflictCommand { get; }
        public ICommand RestoreCommand { get; }

        public bool IncludeHistory
        {
            get { return _includeHistory; }
            // Toggling reloads immediately, switching between the history list and the three
            // queues.
            set { if (SetProperty(ref _includeHistory, value)) { Refresh(); } }
        }

        public SalesOutboxEntry SelectedEntry
        {
            get { return _selectedEntry; }
            set
            {
                // Conflict and restore availability depend on the selected entry's status, so both
                // commands re-evaluate whenever the selection changes.
                if (SetProperty(ref _selectedEntry, value))
                {
                    ((AsyncRelayCommand)ConflictCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)RestoreCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                // Every async command tests IsBusy, so each must be told when it flips.
                if (SetProperty(ref _isBusy, value))
                {
                    ((AsyncRelayCommand)RetryCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)ConflictCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)RestoreCommand).RaiseCanExecuteChanged();
                }
            }
        }

        private bool IsPendingSelected
        {
            get { return SelectedEntry != null && SelectedEntry.Status == "pending"; }
        }

        private bool IsConflictSelected
        {
            get { return SelectedEntry != null && SelectedEntry.Status == "conflict"; }
        }

        /// <summary>
        /// Rebuilds Entries from scratch. In normal mode it appends pending, then conflict, then
        /// voided entries, each read capped at 500, and derives each count from how much the
        /// collection grew. Example: 3 pending, 1 conflict and 2 voided give running totals 3, 4
        /// and 6, hence counts 3, 1 and 2.
        /// </summary>
        public void Refresh()
        {
            Entries.Clear();
            if (IncludeHistory)
            {
                foreach (var entry in _store.GetHistory(_merchantId, 1000))
                {
                    Entries.Add(entry);
                }
                // History mode reads up to 1000 entries and returns before the queue reads.
                StatusText = "正在显示最近 " + Entries.Count + " 笔全部同步审计历史（只读）。";
                return;
            }
            foreach (var entry in _store.GetPending(_merchantId, 500))
            {
                Entries.Add(entry);
            }
            var pendingCount = Entries.Count;
            foreach (var entry in _store.GetConflicts(_merchantId, 500))
            {
                Entries.Add(entry);
            }
            var conflictCount = Entries.Count - pendingCount;
            foreach (var entry in _store.GetVoided(_merchantId, 500))
            {
                Entries.Add(entry);
            }
            var voidedCount = Entries.Count - pendingCount - conflictCount;
            StatusText = Entries.Count == 0
                ? "所有订单均已同步。"
                : "共有 " + pendingCount + " 笔待同步，" + conflictCount + " 笔冲突待处理，" + voidedCount + " 笔历史作废。";
        }

        /// <summary>
        /// A separate, larger read of up to 5000 entries for the audit view; it does not touch
        /// Entries.
        /// </summary>
        public IReadOnlyList<SalesOutboxEntry> GetAuditHistory()
        {
            return _store.GetHistory(_merchantId, 5000);
        }

        public async Task RetryAsync()
        {
            // The IsBusy check stops overlapping drains even when the method is called directly
            // rather than through the command.
            if (_drain == null || IsBusy) { return; }
            IsBusy = true;
            StatusText = "正在补传订单...";
            try
            {
                var uploaded = await _drain().ConfigureAwait(true);
                // The remaining counts are re-read from the store rather than taken from Entries,
                // which holds history rows when IncludeHistory is on.
                Refresh();
                var pending = _store.GetPending(_merchantId, 500).Count;
                var conflicts = _store.GetConflicts(_merchantId, 500).Count;
                var voided = _store.GetVoided(_merchantId, 500).Count;
                StatusText = "本次成功补传 " + uploaded + " 笔；" +
                    (pending == 0 && conflicts == 0 ? "待处理队列已清空。" : "仍有 " + pending + " 笔待重试，" + conflicts + " 笔冲突待处理。") +
                    "历史作废 " + voided + " 笔。";
            }
            catch (Exception exception)
            {
                Refresh();
                StatusText = "补传失败：" + exception.Message;
            }
            finally
            {
                // Cleared in finally so the commands become available again after success or
                // failure.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Moves a pending entry to conflict, using its last upload error as the reason or a
        /// manual-mark text when there is none.
        /// </summary>
        public Task MarkSelectedConflictAsync()
        {
            if (!CanResolveConflicts || !IsPendingSelected) { return Task.CompletedTask; }
            _store.MarkConflict(
                _merchantId,
                SelectedEntry.ClientOrderId,
                string.IsNullOrWhiteSpace(SelectedEntry.LastError) ? "人工标记为冲突" : SelectedEntry.LastError,
                DateTime.UtcNow);
            // Read before clearing the selection, because SelectedEntry is null afterwards and the
            // id is still needed for the message.
            var clientOrderId = SelectedEntry.ClientOrderId;
            SelectedEntry = null;
            Refresh();
            StatusText = "订单 " + clientOrderId + " 已标记冲突，停止自动补传。";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a conflict entry to the pending queue, so after Refresh it appears among the
        /// pending entries again.
        /// </summary>
        public Task RestoreSelectedConflictAsync()
        {
            if (!CanResolveConflicts || !IsConflictSelected) { return Task.CompletedTask; }
            var clientOrderId = SelectedEntry.ClientOrderId;
            _store.RestoreConflict(_merchantId, clientOrderId, DateTime.UtcNow);
            SelectedEntry = null;
            Refresh();
            StatusText = "订单 " + clientOrderId + " 已恢复为待补传。";
            return Task.CompletedTask;
        }

        /// <summary>人工作废必须写明审计原因。</summary>
        public Task VoidSelectedConflictAsync(string reason)
        {
            // Only a selected conflict entry can be voided; the reason is trimmed before it is
            // stored with the current UTC time.
            if (!CanResolveConflicts || !IsConflictSelected) { return Task.CompletedTask; }
            if (string.IsNullOrWhiteSpace(reason))
            {
                StatusText = "人工作废必须填写原因。";
                return Task.CompletedTask;
            }
            var clientOrderId = SelectedEntry.ClientOrderId;
            _store.MarkVoided(_merchantId, clientOrderId, reason.Trim(), DateTime.UtcNow);
            SelectedEntry = null;
            Refresh();
            StatusText = "订单 " + clientOrderId + " 已作废，原始订单内容和原因已保留。";
            return Task.CompletedTask;
        }
    }
}
