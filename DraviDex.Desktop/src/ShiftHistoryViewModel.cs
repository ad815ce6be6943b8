/*
 * Shows recent shift handover audit records for one merchant, read from an IShiftAuditStore once
 * at construction and again each time RefreshCommand runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    public sealed class ShiftHistoryViewModel : ObservableObject
    {
        private readonly IShiftAuditStore _store;
        private readonly string _merchantId;
        private string _statusText = string.Empty;

        public ShiftHistoryViewModel(IShiftAuditStore store, string merchantId)
        {
            _store = store ?? throw new ArgumentNullException("store");
            // A null merchant id becomes empty before it is passed to the store.
            _merchantId = merchantId ?? string.Empty;
            Records = new ObservableCollection<ShiftAuditRecord>();
            RefreshCommand = new RelayCommand(Refresh);
            // Loads synchronously, so an exception from the store propagates out of the
            // constructor.
            Refresh();
        }

        public ObservableCollection<ShiftAuditRecord> Records { get; }
        public ICommand RefreshCommand { get; }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        public void Refresh()
        {
            // The list is cleared first, so each refresh replaces the records rather than adding
            // to them.
            Records.Clear();
            // Asks for up to 500 records and keeps them in the order the store returns them.
            foreach (ShiftAuditRecord record in _store.ListRecent(_merchantId, 500))
            {
                Records.Add(record);
            }
            StatusText = Records.Count == 0 ? "暂无交班记录。" : "最近 " + Records.Count.ToString() + " 条交班记录。";
        }
    }
}
