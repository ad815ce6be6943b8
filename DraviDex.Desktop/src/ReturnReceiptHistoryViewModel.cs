/*
 * Lists recent return receipts for one merchant, shows a text summary of the selected one and
 * reprints it. Load fills Records from the repository and selects the first entry. Selecting a
 * record rebuilds DetailText and re-evaluates the reprint command. ReprintSelected turns the
 * record's stored JSON back into print data and sends it with the saved printer preferences.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using Newtonsoft.Json;

namespace DraviDex.Desktop
{
    public sealed class ReturnReceiptHistoryViewModel : ObservableObject
    {
        private readonly ReturnReceiptRepository _repository;
        private readonly string _merchantId;
        private readonly PrinterPreferencesStore _printerStore;
        private readonly EscPosReturnReceiptPrintService _printService;
        private ReturnReceiptRecord _selectedRecord;
        private string _detailText = "请选择退货凭证。";
        private string _statusText = string.Empty;

        public ReturnReceiptHistoryViewModel(
            ReturnReceiptRepository repository,
            string merchantId,
            PrinterPreferencesStore printerStore,
            EscPosReturnReceiptPrintService printService = null)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // A null merchant id becomes empty and is passed to the repository as such; the
            // printer store may stay null, which ReprintSelected reports.
            _merchantId = merchantId ?? string.Empty;
            _printerStore = printerStore;
            _printService = printService ?? new EscPosReturnReceiptPrintService();
            Records = new ObservableCollection<ReturnReceiptRecord>();
            RefreshCommand = new RelayCommand(Load);
            // Reprint is enabled only with a selection; the SelectedRecord setter refreshes this
            // state.
            ReprintCommand = new RelayCommand(ReprintSelected, () => SelectedRecord != null);
            Load();
        }

        public ObservableCollection<ReturnReceiptRecord> Records { get; }

        public ReturnReceiptRecord SelectedRecord
        {
            get => _selectedRecord;
            set
            {
                // Detail text and command state update only on a real change, so reselecting the
                // same record after Load does not rebuild the text.
                if (SetProperty(ref _selectedRecord, value))
                {
                    DetailText = value == null
                        ? "请选择退货凭证。"
                        : BuildDetail(value);
                    ((RelayCommand)ReprintCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string DetailText
        {
            get => _detailText;
            private set => SetProperty(ref _detailText, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public ICommand RefreshCommand { get; }

        public ICommand ReprintCommand { get; }

        public void Load()
        {
            Records.Clear();
            // At most 200 records are requested from the repository per load.
            foreach (ReturnReceiptRecord record in _repository.ListRecent(_merchantId, 200))
            {
                Records.Add(record);
            }
            // Picks the first record, or clears the selection when the list is empty.
            SelectedRecord = Records.FirstOrDefault();
            StatusText = Records.Count == 0 ? "尚无退货凭证。" : $"共 {Records.Count} 张退货凭证。";
        }

        public void ReprintSelected()
        {
            if (SelectedRecord == null)
            {
                StatusText = "请选择退货凭证。";
                return;
            }
            if (_printerStore == null)
            {
                StatusText = "打印机配置不可用。";
                return;
            }
            try
            {
                // Deserializing, loading preferences and printing all sit in one try, so any
                // exception from them ends up in the data-damage message with its text.
                ReturnReceiptPrintData data = JsonConvert.DeserializeObject<ReturnReceiptPrintData>(SelectedRecord.ReceiptJson);
                RawPrinterResult result = _printService.Print(_printerStore.Load(), data);
                StatusText = result.Success ? "退货凭证已发送到打印机。" : $"补打失败：{result.Error}";
            }
            catch (Exception ex)
            {
                StatusText = $"退货凭证数据损坏：{ex.Message}";
            }
        }

        private static string BuildDetail(ReturnReceiptRecord record)
        {
            // Money values use two decimals, so a RefundTotal of 12.5 shows as 12.50; a blank
            // signature path is shown as a placeholder.
            return $"退货号：{record.ReturnId}" + Environment.NewLine +
                   $"时间：{record.CreatedAt:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine +
                   $"原因：{record.Reason}" + Environment.NewLine +
                   $"退款：￥{record.RefundTotal:0.00}（现金 ￥{record.RefundCash:0.00} / 线上 ￥{record.RefundOnline:0.00} / 赊账 ￥{record.RefundBalance:0.00}）" + Environment.NewLine +
                   $"状态：{record.RefundStatus}" + Environment.NewLine +
                   $"签字：{(string.IsNullOrWhiteSpace(record.SignaturePath) ? "无" : record.SignaturePath)}";
        }
    }
}
