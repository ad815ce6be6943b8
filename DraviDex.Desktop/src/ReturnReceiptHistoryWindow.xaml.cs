/*
 * Lists up to 200 recent return receipts for one merchant, shows a text summary of the selected
 * one, and reprints it. Load runs in the constructor and on RefreshCommand, and it selects the
 * first record. That selection builds the detail text and updates whether ReprintCommand can run.
 * Reprinting deserializes the receipt JSON stored with the record and sends it to the ESC/POS
 * print service, together with the printer settings loaded at that moment.
 */
using System;
using System.Linq;
using System.Windows;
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

        /// <summary>
        /// printerStore may be null, in which case reprinting only reports that the printer setup
        /// is unavailable; printService defaults to a new instance.
        /// </summary>
        public ReturnReceiptHistoryViewModel(ReturnReceiptRepository repository, string merchantId, PrinterPreferencesStore printerStore, EscPosReturnReceiptPrintService printService = null)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _merchantId = merchantId ?? string.Empty;
            _printerStore = printerStore;
            _printService = printService ?? new EscPosReturnReceiptPrintService();
            Records = new System.Collections.ObjectModel.ObservableCollection<ReturnReceiptRecord>();
            RefreshCommand = new RelayCommand(Load);
            ReprintCommand = new RelayCommand(ReprintSelected, () => SelectedRecord != null);
            Load();
        }

        public System.Collections.ObjectModel.ObservableCollection<ReturnReceiptRecord> Records { get; }

        public ReturnReceiptRecord SelectedRecord
        {
            get => _selectedRecord;
            set
            {
                if (SetProperty(ref _selectedRecord, value))
                {
                    // Clearing the selection restores the prompt text, and the reprint button's
                    // enabled state is refreshed either way.
                    DetailText = value == null ? "请选择退货凭证。" : BuildDetail(value);
                    ((RelayCommand)ReprintCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string DetailText { get => _detailText; private set => SetProperty(ref _detailText, value); }
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
        public System.Windows.Input.ICommand RefreshCommand { get; }
        public System.Windows.Input.ICommand ReprintCommand { get; }

        public void Load()
        {
            Records.Clear();
            // The list is rebuilt in the order ListRecent returns, and the previous selection is
            // replaced by the first record, or by null when there are none, which also disables
            // reprint.
            foreach (var record in _repository.ListRecent(_merchantId, 200)) Records.Add(record);
            SelectedRecord = Records.FirstOrDefault();
            StatusText = Records.Count == 0 ? "尚无退货凭证。" : "共 " + Records.Count + " 张退货凭证。";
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
            // Deserialization and printing share one catch, so an exception from either is
            // reported through StatusText rather than escaping the command.
            try
            {
                var receipt = JsonConvert.DeserializeObject<ReturnReceiptPrintData>(SelectedRecord.ReceiptJson);
                // Printer preferences are reloaded on each reprint, so changed settings take
                // effect without reopening the window.
                var result = _printService.Print(_printerStore.Load(), receipt);
                StatusText = result.Success ? "退货凭证已发送到打印机。" : "补打失败：" + result.Error;
            }
            catch (Exception ex)
            {
                StatusText = "退货凭证数据损坏：" + ex.Message;
            }
        }

        /// <summary>
        /// Builds a multi-line summary: the refund total followed by its cash, online and credit
        /// parts, then the signature file path, or a placeholder when none was stored.
        /// </summary>
        private static string BuildDetail(ReturnReceiptRecord record)
        {
            return "退货号：" + record.ReturnId + Environment.NewLine
                + "时间：" + record.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine
                + "原因：" + record.Reason + Environment.NewLine
                + "退款：￥" + record.RefundTotal.ToString("0.00") + "（现金 ￥" + record.RefundCash.ToString("0.00") + " / 线上 ￥" + record.RefundOnline.ToString("0.00") + " / 赊账 ￥" + record.RefundBalance.ToString("0.00") + "）" + Environment.NewLine
                + "状态：" + record.RefundStatus + Environment.NewLine
                + "签字：" + (string.IsNullOrWhiteSpace(record.SignaturePath) ? "无" : record.SignaturePath);
        }
    }

    public partial class ReturnReceiptHistoryWindow : Window
    {
        public ReturnReceiptHistoryWindow(ReturnReceiptHistoryViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
