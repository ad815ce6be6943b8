/*
 * Backs the receipt printer settings dialog. PrinterSettingsViewModel loads the saved
 * PrinterPreferences and the list of installed printers when it is built, and exposes every
 * setting as a bindable property. It rebuilds a text preview of a fixed sample receipt whenever
 * the paper size or a receipt content option changes. Its commands save the settings, send the
 * sample receipt or send a cash drawer command; each builds a fresh CurrentPreferences snapshot
 * and reports the outcome through StatusText. PrinterSettingsWindow only binds the view model and
 * fits itself inside the screen work area when shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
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
        private bool _printCompanyName = true;
        private bool _printCompanyPhone = true;
        private bool _printCompanyAddress = true;
        private bool _printOrderNumber = true;
        private bool _printDateTime = true;
        private bool _printCustomer = true;
        private bool _printItems = true;
        private bool _printTotals = true;
        private bool _printPaymentMethod = true;
        private string _previewText = string.Empty;
        private string _statusText = string.Empty;

        /// <summary>
        /// Only the store is required; the catalog and print service default to new instances. Load
        /// runs last, after the commands and collections exist, so the window opens with the
        /// printers and preview already filled.
        /// </summary>
        public PrinterSettingsViewModel(PrinterPreferencesStore store, WindowsPrinterCatalog catalog = null, EscPosPrintService printService = null)
        {
            _store = store ?? throw new ArgumentNullException("store");
            _catalog = catalog ?? new WindowsPrinterCatalog();
            _printService = printService ?? new EscPosPrintService();
            Printers = new System.Collections.ObjectModel.ObservableCollection<PrinterDescriptor>();
            PaperSizes = new[] { "58 mm", "80 mm" };
            RefreshCommand = new RelayCommand(new Action(Load));
            SaveCommand = new RelayCommand(new Action(Save));
            TestPrintCommand = new RelayCommand(new Action(TestPrint));
            OpenDrawerCommand = new RelayCommand(new Action(OpenCashDrawerTest));
            Load();
        }

        public System.Collections.ObjectModel.ObservableCollection<PrinterDescriptor> Printers { get; }
        public IReadOnlyList<string> PaperSizes { get; }

        public PrinterDescriptor SelectedPrinter
        {
            get => _selectedPrinter;
            set => SetProperty(ref _selectedPrinter, value);
        }

        public int PaperIndex
        {
            get => _paperIndex;
            set
            {
                // Any value outside 0 and 1 becomes 1, so -1 or 5 selects 80 mm. A real change
                // also raises SelectedPaperSizeText and rebuilds the preview.
                if (SetProperty(ref _paperIndex, value < 0 || value > 1 ? 1 : value))
                {
                    OnPropertyChanged("SelectedPaperSizeText");
                    RefreshPreview();
                }
            }
        }

        public string SelectedPaperSizeText
        {
            get { return PaperIndex == 0 ? "58 mm" : "80 mm"; }
            // Only the exact text "58 mm" maps to index 0. Every other string, null included,
            // selects 80 mm.
            set { PaperIndex = value == "58 mm" ? 0 : 1; }
        }

        /// <summary>
        /// These three settings change checkout behaviour, not receipt content, so they use plain
        /// SetProperty and leave the preview alone. The nine options below go through
        /// SetPrintOption instead.
        /// </summary>
        public bool PrintAfterCashCheckout { get => _printAfterCashCheckout; set => SetProperty(ref _printAfterCashCheckout, value); }
        public bool PrintReturnReceipt { get => _printReturnReceipt; set => SetProperty(ref _printReturnReceipt, value); }
        public bool OpenCashDrawer { get => _openCashDrawer; set => SetProperty(ref _openCashDrawer, value); }
        public bool PrintCompanyName { get => _printCompanyName; set => SetPrintOption(ref _printCompanyName, value); }
        public bool PrintCompanyPhone { get => _printCompanyPhone; set => SetPrintOption(ref _printCompanyPhone, value); }
        public bool PrintCompanyAddress { get => _printCompanyAddress; set => SetPrintOption(ref _printCompanyAddress, value); }
        public bool PrintOrderNumber { get => _printOrderNumber; set => SetPrintOption(ref _printOrderNumber, value); }
        public bool PrintDateTime { get => _printDateTime; set => SetPrintOption(ref _printDateTime, value); }
        public bool PrintCustomer { get => _printCustomer; set => SetPrintOption(ref _printCustomer, value); }
        public bool PrintItems { get => _printItems; set => SetPrintOption(ref _printItems, value); }
        public bool PrintTotals { get => _printTotals; set => SetPrintOption(ref _printTotals, value); }
        public bool PrintPaymentMethod { get => _printPaymentMethod; set => SetPrintOption(ref _printPaymentMethod, value); }
        public string PreviewText { get => _previewText; private set => SetProperty(ref _previewText, value); }
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

        public ICommand RefreshCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand TestPrintCommand { get; }
        public ICommand OpenDrawerCommand { get; }

        /// <summary>
        /// Reloads both the saved settings and the printer list, so it also serves as the refresh
        /// command and throws away unsaved edits.
        /// </summary>
        public void Load()
        {
            PrinterPreferences preferences = _store.Load();
            Printers.Clear();
            foreach (PrinterDescriptor printer in _catalog.List())
            {
                Printers.Add(printer);
            }

            // The saved printer is matched by name, ignoring case. If it is gone, the system
            // default printer is chosen, then the first one listed. SelectedPrinter stays null
            // when no printers are installed.
            PrinterDescriptor selected = Printers.FirstOrDefault(item => string.Equals(item.Name, preferences.ReceiptPrinterName, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                selected = Printers.FirstOrDefault(item => item.IsDefault) ?? Printers.FirstOrDefault();
            }

            SelectedPrinter = selected;
            // Any saved size other than Mm58 maps to the 80 mm index.
            PaperIndex = preferences.PaperSize == ReceiptPaperSize.Mm58 ? 0 : 1;
            PrintAfterCashCheckout = preferences.PrintAfterCashCheckout;
            PrintReturnReceipt = preferences.PrintReturnReceipt;
            OpenCashDrawer = preferences.OpenCashDrawer;
            PrintCompanyName = preferences.PrintCompanyName;
            PrintCompanyPhone = preferences.PrintCompanyPhone;
            PrintCompanyAddress = preferences.PrintCompanyAddress;
            PrintOrderNumber = preferences.PrintOrderNumber;
            PrintDateTime = preferences.PrintDateTime;
            PrintCustomer = preferences.PrintCustomer;
            PrintItems = preferences.PrintItems;
            PrintTotals = preferences.PrintTotals;
            PrintPaymentMethod = preferences.PrintPaymentMethod;
            // The setters rebuild the preview only when a value changes, so this explicit call
            // covers a load where every value already matched.
            RefreshPreview();
            StatusText = Printers.Count == 0 ? "未发现本机打印机，请先安装驱动。" : "已发现 " + Printers.Count.ToString() + " 台打印机。";
        }

        public void Save()
        {
            // Saving needs a printer with a name. Otherwise the store is not touched and the
            // status asks the user to choose a printer.
            if (SelectedPrinter == null || string.IsNullOrWhiteSpace(SelectedPrinter.Name))
            {
                StatusText = "请选择小票打印机。";
                return;
            }

            _store.Save(CurrentPreferences());
            StatusText = "打印机配置已保存。";
        }

        public void TestPrint()
        {
            if (SelectedPrinter == null || string.IsNullOrWhiteSpace(SelectedPrinter.Name))
            {
                StatusText = "请选择小票打印机。";
                return;
            }

            ReceiptPrintData receipt = BuildTestReceipt();
            // Prints with the settings on screen, not the saved ones, so options can be tried
            // before saving. The result's BytesWritten or Error goes into the status.
            RawPrinterResult result = _printService.Print(CurrentPreferences(), receipt);
            StatusText = result.Success ? "测试页已发送，共 " + result.BytesWritten.ToString() + " 字节。" : "测试打印失败：" + result.Error;
        }

        public void OpenCashDrawerTest()
        {
            // No printer check is made here. With nothing selected, the snapshot carries an empty
            // printer name and the outcome is reported from the result.
            RawPrinterResult result = _printService.OpenCashDrawer(CurrentPreferences());
            StatusText = result.Success ? "钱箱测试指令已发送，共 " + result.BytesWritten.ToString() + " 字节。" : "钱箱测试失败：" + result.Error;
        }

        /// <summary>
        /// CallerMemberName passes the calling property's name, so each option raises a change
        /// notification for itself and then refreshes the preview.
        /// </summary>
        private void SetPrintOption(ref bool field, bool value, [CallerMemberName] string propertyName = "")
        {
            if (SetProperty(ref field, value, propertyName))
            {
                RefreshPreview();
            }
        }

        private void RefreshPreview()
        {
            // The preview uses the same sample receipt and snapshot as TestPrint, so it shows what
            // a test print would send under the current options.
            PreviewText = ReceiptContentPolicy.BuildPreview(BuildTestReceipt(), CurrentPreferences());
        }

        /// <summary>
        /// Builds a new object on every call. Index 0 maps to Mm58 and anything else to Mm80, and a
        /// missing printer becomes an empty name.
        /// </summary>
        public PrinterPreferences CurrentPreferences()
        {
            return new PrinterPreferences
            {
                ReceiptPrinterName = SelectedPrinter == null ? string.Empty : SelectedPrinter.Name,
                PaperSize = PaperIndex == 0 ? ReceiptPaperSize.Mm58 : ReceiptPaperSize.Mm80,
                PrintAfterCashCheckout = PrintAfterCashCheckout,
                PrintReturnReceipt = PrintReturnReceipt,
                OpenCashDrawer = OpenCashDrawer,
                PrintCompanyName = PrintCompanyName,
                PrintCompanyPhone = PrintCompanyPhone,
                PrintCompanyAddress = PrintCompanyAddress,
                PrintOrderNumber = PrintOrderNumber,
                PrintDateTime = PrintDateTime,
                PrintCustomer = PrintCustomer,
                PrintItems = PrintItems,
                PrintTotals = PrintTotals,
                PrintPaymentMethod = PrintPaymentMethod
            };
        }

        /// <summary>
        /// Sample data only. The order number and time are read from the clock on each call, so
        /// every preview rebuild shows a new time. The single line is 2 at 18.25, which matches the
        /// 36.50 subtotal. Items uses a collection initializer, which adds to the list the object
        /// already exposes.
        /// </summary>
        private static ReceiptPrintData BuildTestReceipt()
        {
            return new ReceiptPrintData
            {
                CompanyName = "DRAVIDEX 打印机测试",
                CompanyPhone = "0996-1234567",
                CompanyAddress = "测试门店地址",
                OrderNumber = "TEST-" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                DateTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                CustomerName = "会员测试",
                CustomerPhone = "13800138000",
                PaymentMethod = "现金",
                Subtotal = 36.50m,
                Discount = 2.50m,
                RoundOff = 0.50m,
                Total = 33.50m,
                Items =
                {
                    new ReceiptPrintLine("中文打印测试", "2", 18.25m, 36.50m, "")
                }
            };
        }
    }

    public partial class PrinterSettingsWindow : Window
    {
        public PrinterSettingsWindow(PrinterSettingsViewModel viewModel)
        {
            InitializeComponent();
            // All bindings in the window resolve against the view model passed in.
            DataContext = viewModel;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Caps the window at the work area minus 24 units in each direction, never below its
            // minimums, then centres it. With a work area 728 high, an 800-high window shrinks to
            // 704 and sits at Top 12. The Math.Max calls keep a window larger than the work area
            // pinned to its left or top edge.
            Rect workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(MinWidth, workArea.Width - 24);
            MaxHeight = Math.Max(MinHeight, workArea.Height - 24);
            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }

            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }

            Left = Math.Max(workArea.Left, workArea.Left + ((workArea.Width - Width) / 2));
            Top = Math.Max(workArea.Top, workArea.Top + ((workArea.Height - Height) / 2));
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
