/*
 * Edits receipt printer preferences. Load reads the saved preferences and the local printer list,
 * picks a printer and copies the settings into bindable properties. Save writes them back to the
 * store, and TestPrint sends a sample receipt with the current, possibly unsaved, choices. The
 * constructor calls Load, and RefreshCommand repeats it. PaperIndex 0 stands for 58 mm paper and 1
 * for 80 mm in all three methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DraviDex.Hardware.Printing;

namespace DraviDex.Desktop
{
    public sealed class PrinterSettingsViewModel : ObservableObject
    {
        private readonly PrinterPreferencesStore _store;
        private readonly WindowsPrinterCatalog _catalog;
        private readonly EscPosPrintService _printService;
        private PrinterDescriptor _selectedPrinter;
        private int _paperIndex;
        private bool _printAfterCashCheckout;
        private bool _printReturnReceipt;
        private bool _openCashDrawer;
        private string _statusText = string.Empty;

        public PrinterSettingsViewModel(
            PrinterPreferencesStore store,
            WindowsPrinterCatalog catalog = null,
            EscPosPrintService printService = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // Catalog and print service default to new instances when not supplied; only the store
            // is required.
            _catalog = catalog ?? new WindowsPrinterCatalog();
            _printService = printService ?? new EscPosPrintService();
            Printers = new ObservableCollection<PrinterDescriptor>();
            RefreshCommand = new RelayCommand(Load);
            SaveCommand = new RelayCommand(Save);
            TestPrintCommand = new RelayCommand(TestPrint);
            Load();
        }

        public ObservableCollection<PrinterDescriptor> Printers { get; }

        public PrinterDescriptor SelectedPrinter
        {
            get => _selectedPrinter;
            set => SetProperty(ref _selectedPrinter, value);
        }

        public int PaperIndex
        {
            get => _paperIndex;
            // Out-of-range values fall back to 1 rather than being rejected: -1 or 2 both store 1,
            // that is 80 mm.
            set => SetProperty(ref _paperIndex, value < 0 || value > 1 ? 1 : value);
        }

        public bool PrintAfterCashCheckout
        {
            get => _printAfterCashCheckout;
            set => SetProperty(ref _printAfterCashCheckout, value);
        }

        public bool PrintReturnReceipt
        {
            get => _printReturnReceipt;
            set => SetProperty(ref _printReturnReceipt, value);
        }

        public bool OpenCashDrawer
        {
            get => _openCashDrawer;
            set => SetProperty(ref _openCashDrawer, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public ICommand RefreshCommand { get; }

        public ICommand SaveCommand { get; }

        public ICommand TestPrintCommand { get; }

        public void Load()
        {
            // Preferences are read before the list is rebuilt, so the saved printer name can be
            // matched against the fresh list.
            PrinterPreferences preferences = _store.Load();
            Printers.Clear();
            foreach (PrinterDescriptor printer in _catalog.List())
            {
                Printers.Add(printer);
            }
            // Selection order: the saved name compared case-insensitively, else the printer
            // flagged as default, else the first in the list, else null when none are found.
            PrinterDescriptor selected = Printers.FirstOrDefault(item => string.Equals(item.Name, preferences.ReceiptPrinterName, System.StringComparison.OrdinalIgnoreCase))
                ?? Printers.FirstOrDefault(item => item.IsDefault)
                ?? Printers.FirstOrDefault();
            SelectedPrinter = selected;
            // Any paper size other than Mm58 maps to index 1.
            PaperIndex = preferences.PaperSize == ReceiptPaperSize.Mm58 ? 0 : 1;
            PrintAfterCashCheckout = preferences.PrintAfterCashCheckout;
            PrintReturnReceipt = preferences.PrintReturnReceipt;
            OpenCashDrawer = preferences.OpenCashDrawer;
            StatusText = Printers.Count == 0 ? "未发现本机打印机，请先安装驱动。" : $"已发现 {Printers.Count} 台打印机。";
        }

        public void Save()
        {
            // Saving is refused without a named printer, and nothing is written to the store.
            if (SelectedPrinter == null || string.IsNullOrWhiteSpace(SelectedPrinter.Name))
            {
                StatusText = "请选择小票打印机。";
                return;
            }
            // All five settings are written together from the current property values.
            _store.Save(new PrinterPreferences
            {
                ReceiptPrinterName = SelectedPrinter.Name,
                PaperSize = PaperIndex == 0 ? ReceiptPaperSize.Mm58 : ReceiptPaperSize.Mm80,
                PrintAfterCashCheckout = PrintAfterCashCheckout,
                PrintReturnReceipt = PrintReturnReceipt,
                OpenCashDrawer = OpenCashDrawer
            });
            StatusText = "打印机配置已保存。";
        }

        public void TestPrint()
        {
            if (SelectedPrinter == null || string.IsNullOrWhiteSpace(SelectedPrinter.Name))
            {
                StatusText = "请选择小票打印机。";
                return;
            }
            // The sample receipt has a timestamped order number, so successive test pages differ,
            // and a single 0.01 line item.
            ReceiptPrintData data = new ReceiptPrintData
            {
                CompanyName = "DRAVIDEX 打印机测试",
                OrderNumber = "TEST-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                DateTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                CustomerName = "硬件测试",
                PaymentMethod = "测试页",
                Subtotal = 0.01m,
                Total = 0.01m,
                Items = { new ReceiptPrintLine("中文打印测试", "1", 0.01m, 0.01m) }
            };
            // Prints with preferences built from the current selections rather than the store,
            // carrying only printer name, paper size and the cash drawer setting.
            RawPrinterResult result = _printService.Print(new PrinterPreferences
            {
                ReceiptPrinterName = SelectedPrinter.Name,
                PaperSize = PaperIndex == 0 ? ReceiptPaperSize.Mm58 : ReceiptPaperSize.Mm80,
                OpenCashDrawer = OpenCashDrawer
            }, data);
            // Reports the byte count on success, otherwise the service's error text.
            StatusText = result.Success ? $"测试页已发送，共 {result.BytesWritten} 字节。" : $"测试打印失败：{result.Error}";
        }
    }
}
