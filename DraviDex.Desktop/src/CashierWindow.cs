/*
 * Runs the cashier screen. It binds one CashierViewModel, which holds the cart, totals and
 * customer, to the top bar, navigation rail, configurable action rail, keyboard shortcuts and a
 * set of modal dialogs for weighing, checkout, payments, members, history, outbox and shift
 * handover. Most collaborators are optional constructor arguments, and each handler checks its
 * service for null and shows a warning instead of opening a dialog. After nearly every dialog or
 * action, focus returns to the scan box so the next barcode lands there. Closing the window always
 * goes through the shift handover, which is the only code that sets the flag allowing the close.
 * UI preferences are loaded once, replaced when the management center changes them, and saved back
 * when voice or category selection changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scales;

namespace DraviDex.Desktop
{
    public partial class CashierWindow : Window
    {
        /// <summary>
        /// Shared cart and checkout state. It is the window's DataContext, is handed to every
        /// dialog, and is the source of the total sent to the serial amount display.
        /// </summary>
        private readonly CashierViewModel _viewModel;
        private readonly PrinterPreferencesStore _printerStore;
        private readonly LocalSalesRepository _salesRepository;
        /// <summary>
        /// Normalized to empty in the constructor; local sales history, shift handover and the
        /// outbox refuse to open while this is blank or whitespace.
        /// </summary>
        private readonly string _merchantId;
        /// <summary>
        /// Search delegate handed to the wholesale customer picker; when null, OnSelectCustomer
        /// shows a warning and picks no customer.
        /// </summary>
        private readonly Func<string, Task<IReadOnlyList<WholesaleCustomer>>> _customerSearch;
        private readonly Func<string, string, Task<SalesReturnResult>> _returnOrder;
        private readonly ScalePreferencesStore _scaleStore;
        private readonly ServerSalesHistoryService _serverSalesHistory;
        /// <summary>
        /// Looks up a local sale's detail by client order id and returns it as JSON; the reprint
        /// path maps it with ServerReceiptMapper and falls back to the local record when this
        /// fails.
        /// </summary>
        private readonly Func<string, Task<Newtonsoft.Json.Linq.JObject>> _findLocalSaleOrder;
        /// <summary>
        /// Return call for server orders, taking an order id, per-item quantities keyed by string,
        /// and one more string; it is only passed through to the server history view model.
        /// </summary>
        private readonly Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> _returnServerOrder;
        private readonly Func<Task<ServerShiftSummary>> _loadShift;
        private readonly Func<string, Task<ServerShiftCloseResult>> _closeShift;
        private readonly Func<Task<IReadOnlyList<ServerShiftHistoryItem>>> _loadShiftHistory;
        /// <summary>
        /// When set, the handover exit calls this instead of closing the window directly.
        /// </summary>
        private readonly Action _logout;
        private readonly string _employeeName;
        private readonly CreditRepaymentService _creditRepayment;
        private readonly ISalesOutboxStore _outboxStore;
        /// <summary>
        /// Outbox drain delegate returning a count; it is only handed to the outbox view model.
        /// </summary>
        private readonly Func<Task<int>> _drainOutbox;
        private readonly bool _canResolveOutboxConflicts;
        private readonly IShiftAuditStore _shiftAuditStore;
        private readonly ReturnReceiptRepository _returnReceiptRepository;
        private readonly CustomerDisplayPreferencesStore _customerDisplayPreferences;
        /// <summary>
        /// Owns the customer-facing window. It is created in the constructor with a factory, and
        /// its StateChanged event keeps the device page labels and the management center in step.
        /// </summary>
        private readonly CustomerDisplaySession _customerDisplaySession;
        private readonly QuickSaleReportService _quickSaleReports;
        private readonly MemberLookupService _memberLookup;
        private readonly PointsMallService _pointsMallService;
        private readonly PromoSlideLibrary _promoSlideLibrary;
        private readonly PosUiPreferencesStore _uiPreferencesStore;
        /// <summary>
        /// Current UI preferences. ApplyUiPreferences replaces the object, while the voice toggle
        /// and category persistence change it in place and save it when a store exists.
        /// </summary>
        private PosUiPreferences _uiPreferences;
        /// <summary>收银页头部动作按钮：按 PosUiPreferences 配置动态生成。</summary>
        public ObservableCollection<PosActionButtonViewModel> ActionButtons { get; } = new ObservableCollection<PosActionButtonViewModel>();
        /// <summary>
        /// Stays false until the handover's exit action runs; while false, OnWindowClosing cancels
        /// every close and opens the handover instead.
        /// </summary>
        private bool _allowWindowClose;
        /// <summary>
        /// Null until the first banner update, so the first known test-mode state is only recorded
        /// and never triggers a cart reload.
        /// </summary>
        private bool? _lastTestModeActive;
        /// <summary>
        /// Serial amount display; it reads its settings through a delegate, so ApplySettings picks
        /// up the latest saved customer display preferences.
        /// </summary>
        private readonly DraviDex.Hardware.Displays.SerialAmountDisplayService _amountDisplayService;
        private readonly TestModeService _testModeService;
        /// <summary>
        /// Never null after construction, because a default instance is created when none is
        /// passed; later calls therefore need no null checks.
        /// </summary>
        private readonly PaymentAnnouncementService _paymentAnnouncements;

        /// <summary>
        /// Only viewModel is required. Preferences are loaded and normalized before voice state,
        /// category restore, the management center and the action rail read them. Every event
        /// subscribed here is removed again in the Closed handler.
        /// </summary>
        public CashierWindow(
            CashierViewModel viewModel,
            PrinterPreferencesStore printerStore = null,
            LocalSalesRepository salesRepository = null,
            string merchantId = "",
            Func<string, Task<IReadOnlyList<WholesaleCustomer>>> customerSearch = null,
            Func<string, string, Task<SalesReturnResult>> returnOrder = null,
            ScalePreferencesStore scaleStore = null,
            ServerSalesHistoryService serverSalesHistory = null,
            Func<string, Task<Newtonsoft.Json.Linq.JObject>> findLocalSaleOrder = null,
            Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> returnServerOrder = null,
            Func<Task<ServerShiftSummary>> loadShift = null,
            Func<string, Task<ServerShiftCloseResult>> closeShift = null,
            Action logout = null,
            string employeeName = "",
            CreditRepaymentService creditRepayment = null,
            ISalesOutboxStore outboxStore = null,
            Func<Task<int>> drainOutbox = null,
            bool canResolveOutboxConflicts = false,
            IShiftAuditStore shiftAuditStore = null,
            ReturnReceiptRepository returnReceiptRepository = null,
            CustomerDisplayPreferencesStore customerDisplayPreferences = null,
            QuickSaleReportService quickSaleReports = null,
            MemberLookupService memberLookup = null,
            PromoSlideLibrary promoSlideLibrary = null,
            PromoUploadService promoUploads = null,
            UpdateViewModel updateViewModel = null,
            PosUiPreferencesStore uiPreferencesStore = null,
            PointsMallService pointsMallService = null,
            Func<Task<IReadOnlyList<ServerShiftHistoryItem>>> loadShiftHistory = null,
            TestModeService testModeService = null,
            PaymentAnnouncementService paymentAnnouncements = null)
        {
            // Must run first: TopBar, ManagementCenter and the other named elements used below
            // exist only after the XAML is loaded.
            InitializeComponent();
            _viewModel = viewModel;
            _printerStore = printerStore;
            _salesRepository = salesRepository;
            _merchantId = merchantId ?? string.Empty;
            _customerSearch = customerSearch;
            _returnOrder = returnOrder;
            _scaleStore = scaleStore;
            _serverSalesHistory = serverSalesHistory;
            _findLocalSaleOrder = findLocalSaleOrder;
            _returnServerOrder = returnServerOrder;
            _loadShift = loadShift;
            _closeShift = closeShift;
            _loadShiftHistory = loadShiftHistory;
            _testModeService = testModeService;
            // A default instance built with null stands in when none is supplied, so Enabled,
            // Announce and Dispose can be called without guards.
            _paymentAnnouncements = paymentAnnouncements ?? new PaymentAnnouncementService(null);
            _logout = logout;
            _employeeName = employeeName ?? string.Empty;
            _creditRepayment = creditRepayment;
            _outboxStore = outboxStore;
            _drainOutbox = drainOutbox;
            _canResolveOutboxConflicts = canResolveOutboxConflicts;
            _shiftAuditStore = shiftAuditStore;
            _returnReceiptRepository = returnReceiptRepository;
            _customerDisplayPreferences = customerDisplayPreferences;
            _quickSaleReports = quickSaleReports;
            _memberLookup = memberLookup;
            _pointsMallService = pointsMallService;
            // Without a supplied library, promo slides live in a fixed folder under the user's
            // local application data.
            _promoSlideLibrary = promoSlideLibrary ?? new PromoSlideLibrary(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DRAVIDEX-Lite"));
            _uiPreferencesStore = uiPreferencesStore;
            // Without a store, defaults from a new PosUiPreferences are used and nothing is ever
            // saved.
            _uiPreferences = uiPreferencesStore == null ? new PosUiPreferences() : uiPreferencesStore.Load();
            // Called on every preferences object this window adopts, here and in
            // ApplyUiPreferences, before any of its values are read.
            PosActionButtonCatalog.EnsurePreferences(_uiPreferences);
            _paymentAnnouncements.Enabled = _uiPreferences.VoiceAnnouncementsEnabled;
            TopBar.SetVoiceEnabled(_uiPreferences.VoiceAnnouncementsEnabled);
            TopBar.VoiceToggleRequested += OnVoiceToggleRequested;
            _viewModel.PaymentCompleted += OnPaymentCompleted;
            // Restores the last categories before OnCashierPropertyChangedForAmountDisplay is
            // subscribed further down, so the restore itself does not trigger
            // PersistCategorySelection and write the same values straight back.
            _viewModel.RestoreCategorySelection(_uiPreferences.LastSelectedTopCategoryId, _uiPreferences.LastSelectedSecondaryCategoryId);
            // The settings delegate is evaluated each time the service asks for settings; with no
            // display preferences store it falls back to default AmountDisplaySettings.
            _amountDisplayService = new DraviDex.Hardware.Displays.SerialAmountDisplayService(() =>
                _customerDisplayPreferences == null
                    ? new DraviDex.Hardware.Displays.AmountDisplaySettings()
                    : _customerDisplayPreferences.Load().ToAmountDisplaySettings());
            // The factory gives each new customer window the same view model, so it shows the same
            // cart and totals as this screen.
            _customerDisplaySession = new CustomerDisplaySession(
                () => new CustomerDisplayWindow(_viewModel, _customerDisplayPreferences, _promoSlideLibrary));
            _customerDisplaySession.StateChanged += delegate { RefreshCustomerDisplayUi(); };
            // Undoes every subscription made in the constructor and disposes the services this
            // window created. Without this, the longer-lived view model and test-mode service
            // would keep references to a closed window through their events.
            Closed += delegate
            {
                foreach (var actionButton in ActionButtons)
                {
                    actionButton.Detach();
                }

                _viewModel.PropertyChanged -= OnCashierPropertyChangedForAmountDisplay;
                if (_testModeService != null)
                {
                    _testModeService.StatusChanged -= OnTestModeStatusChanged;
                }
                _amountDisplayService.Dispose();
                _customerDisplaySession.Dispose();
                TopBar.VoiceToggleRequested -= OnVoiceToggleRequested;
                _viewModel.PaymentCompleted -= OnPaymentCompleted;
                _paymentAnnouncements.Dispose();
                ManagementCenter.Dispose();
            };
            // Preference changes made in the management center apply at once, without reopening
            // the window.
            ManagementCenter.UiPreferencesChanged += preferences => ApplyUiPreferences(preferences);
            // Choosing a member in the management center attaches it to the current cart and
            // switches back to the selling page.
            ManagementCenter.MemberSelected += member =>
            {
                _viewModel.SetMember(member);
                OnBackToPos(this, new RoutedEventArgs());
            };
            // The last delegates let the management center query, open and close the customer
            // display through the same session as the device page, so both views agree on its
            // state.
            ManagementCenter.Configure(_viewModel, _merchantId, _employeeName, _memberLookup,
                _salesRepository, _returnOrder, _serverSalesHistory, _findLocalSaleOrder,
                _quickSaleReports, _printerStore, _scaleStore, _customerDisplayPreferences,
                _promoSlideLibrary, promoUploads, updateViewModel, uiPreferencesStore,
                () => _customerDisplaySession.IsOpen, () => OpenCustomerDisplay(userInitiated: true), CloseCustomerDisplay, testModeService);
            ManagementCenter.ConfigureShiftHistory(_shiftAuditStore, _loadShiftHistory);
            // The DataContext is set after all wiring, and the saved preferences are applied here
            // (card and button sizes, secondary categories, the action rail) before the window
            // first renders.
            DataContext = viewModel;
            ApplyUiPreferences(_uiPreferences);
            TopBar.BarcodeRequested += delegate { ScanBox.Focus(); };
            TopBar.HoldRequested += delegate { _viewModel.HoldCurrentOrder(); };
            TopBar.ResumeRequested += delegate { ShowHeldOrders(); };
            TopBar.HistoryRequested += delegate
            {
                ShowManagementSection("reports");
                ManagementCenter.ShowReport("local");
            };
            TopBar.LanguageRequested += delegate { ToggleLanguage(); };
            TopBar.MinimizeRequested += delegate { WindowState = WindowState.Minimized; };
            TopBar.MaximizeRequested += delegate { ToggleMaximize(); };
            // The top bar's close button leads to the shift handover, just as an ordinary window
            // close does through OnWindowClosing.
            TopBar.CloseRequested += delegate { OpenShiftHandover(); };
            NavigationRail.PageSelected += OnNavigationPageSelected;
            // Subscribed after the category restore; from here on, total changes update the amount
            // display and category changes are persisted.
            _viewModel.PropertyChanged += OnCashierPropertyChangedForAmountDisplay;
            if (_testModeService != null)
            {
                _testModeService.StatusChanged += OnTestModeStatusChanged;
            }
            // Initial language label and rail sizing; the amount display gets its first total
            // here, and OnLoaded applies the serial settings and sends the total again.
            UpdateLanguageLabel();
            ApplyActionRailLanguageLayout();
            UpdateAmountDisplay();
        }

        /// <summary>
        /// 窗口载入：默认类目选中第一项，并后台同步商品基础资料。
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // If no category was restored, the first top and secondary categories are selected so
            // the product list is not empty.
            if (CategoryList.SelectedIndex < 0 && CategoryList.Items.Count > 0)
            {
                CategoryList.SelectedIndex = 0;
            }

            if (SecondaryCategoryList.SelectedIndex < 0 && SecondaryCategoryList.Items.Count > 0)
            {
                SecondaryCategoryList.SelectedIndex = 0;
            }

            ScanBox.Focus();
            // The merchant profile refresh is started without being awaited, while the test-mode
            // refresh below is awaited so the banner and the recorded mode are set before the
            // product sync begins.
            _viewModel.RefreshMerchantProfileAsync();
            if (_testModeService != null)
            {
                await RefreshTestModeAsync();
            }
            _viewModel.SyncProductsAsync();
            RefreshCustomerDisplayUi();
            _amountDisplayService.ApplySettings();
            UpdateAmountDisplay();
            // Automatic opening also requires more than one screen, unlike a manual open, which
            // still opens on the main screen after an information message.
            if (_customerDisplayPreferences != null
                && _customerDisplayPreferences.Load().AutoOpen
                && System.Windows.Forms.Screen.AllScreens.Length > 1)
            {
                OpenCustomerDisplay(userInitiated: false);
            }
        }

/// <summary>
/// Non-submit keys fall through so characters fill the scan box. On a submit key the event is
/// marked handled, the view model processes the scanned text, and focus returns to the box after
/// the await so the next scan lands there.
/// </summary>
private async void OnScanKeyDown(object sender, KeyEventArgs e)
        {
            if (!KeyboardScanInput.IsSubmitKey(e.Key))
            {
                return;
            }

            e.Handled = true;
            await _viewModel.SubmitScanAsync();
            ScanBox.Focus();
        }

        /// <summary>
        /// 商品卡片点击：普通商品加入购物车，称重商品弹出称重窗口，之后回到扫码框。
        /// </summary>
        private void OnProductCardClick(object sender, RoutedEventArgs e)
        {
            // Only buttons whose DataContext is a CachedGoods are handled; any other sender is
            // ignored.
            if (sender is FrameworkElement element
                && element.DataContext is CachedGoods goods)
            {
                if (goods.IsWeighing)
                {
                    // Scale settings may be missing; the weighing window is told whether a
                    // configured scale exists through its last argument.
                    var scaleSettings = _scaleStore == null ? null : _scaleStore.Load();
                    // The weighing window gets the view model's effective unit price, three scale
                    // callbacks that each open their own connection, and AddWeighedGoods as the
                    // callback that adds the result to the cart.
                    new WeighingWindow(
                            goods,
                            _viewModel.EffectiveUnitPrice(goods),
                            ReadScaleWeightAsync,
                            _viewModel.AddWeighedGoods,
                            TareScaleAsync,
                            ZeroScaleAsync,
                            scaleSettings != null && scaleSettings.IsConfigured)
                        { Owner = this }
                        .ShowDialog();
                    ScanBox.Focus();
                    return;
                }

                // Non-weighed goods are added directly, with no dialog.
                _viewModel.AddCachedGoods(goods);
                ScanBox.Focus();
            }
        }

        /// <summary>
        /// Combo cards work like product cards: only a CachedCombo DataContext is accepted, and the
        /// combo goes straight into the cart.
        /// </summary>
        private void OnComboCardClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element
                && element.DataContext is CachedCombo combo)
            {
                _viewModel.AddCombo(combo);
                ScanBox.Focus();
            }
        }

        private void OnQuickSale(object sender, RoutedEventArgs e)
        {
            new QuickSaleWindow(_viewModel)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        private void OnQuickSaleReport(object sender, RoutedEventArgs e)
        {
            ShowManagementSection("reports");
            ManagementCenter.ShowReport("quick");
        }
/// <summary>
/// Window-level shortcuts, seen before the focused control gets the key. Each runs only when the
/// view model allows it and marks the key handled so it never reaches the scan box: F9 holds the
/// order, F10 opens held orders, F2 focuses the scanner, F8 opens checkout, and F4 clears a
/// non-empty cart.
/// </summary>
private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F9 && _viewModel.CanHoldOrder)
            {
                e.Handled = true;
                _viewModel.HoldCurrentOrder();
                ScanBox.Focus();
            }
            else if (e.Key == Key.F10 && _viewModel.CanOpenHeldOrders)
            {
                e.Handled = true;
                ShowHeldOrders();
            }
            else if (e.Key == Key.F2)
            {
                e.Handled = true;
                ScanBox.Focus();
            }
            else if (e.Key == Key.F8 && _viewModel.CanCheckout)
            {
                e.Handled = true;
                OpenCheckout();
            }
            else if (e.Key == Key.F4 && _viewModel.Lines.Count > 0)
            {
                e.Handled = true;
                _viewModel.ClearCommand.Execute(null);
                ScanBox.Focus();
            }
        }

        private void OnHoldOrder(object sender, RoutedEventArgs e)
        {
            _viewModel.HoldCurrentOrder();
            ScanBox.Focus();
        }

        private void OnShowHeldOrders(object sender, RoutedEventArgs e)
        {
            ShowHeldOrders();
        }

        private void ShowHeldOrders()
        {
            new HeldOrdersWindow(_viewModel)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        /// <summary>
        /// Each scale operation opens a fresh connection. Reading waits for a stable value and
        /// returns it in kilograms.
        /// </summary>
        private Task<decimal> ReadScaleWeightAsync() => WithScaleClientAsync(async client =>
        {
            await client.ConnectAsync();
            var stable = await client.ReadStableAsync();
            return stable.WeightKg;
        });

        /// <summary>
        /// Tare and zero reuse the same connect-then-act pattern; the true result only satisfies
        /// the generic helper and is discarded.
        /// </summary>
        private async Task TareScaleAsync()
        {
            await WithScaleClientAsync(async client =>
            {
                await client.ConnectAsync();
                await client.TareAsync();
                return true;
            });
        }

        private async Task ZeroScaleAsync()
        {
            await WithScaleClientAsync(async client =>
            {
                await client.ConnectAsync();
                await client.ZeroAsync();
                return true;
            });
        }

        /// <summary>
        /// Scale settings are read again from the store on every call, so saved changes take effect
        /// on the next operation. Without a store it throws InvalidOperationException, which
        /// reaches whoever invoked the weighing callback.
        /// </summary>
        private async Task<T> WithScaleClientAsync<T>(Func<ScaleClient, Task<T>> action)
        {
            if (_scaleStore == null)
            {
                throw new InvalidOperationException("电子秤配置服务不可用。");
            }

            var preferences = _scaleStore.Load();
            var options = new ScaleConnectionOptions
            {
                Transport = preferences.Transport,
                PortName = preferences.PortName,
                BaudRate = preferences.BaudRate,
                DataBits = preferences.DataBits,
                Parity = preferences.Parity,
                StopBits = preferences.StopBits,
                Host = preferences.Host,
                TcpPort = preferences.TcpPort,
                Protocol = preferences.Protocol,
                ReadTimeoutMilliseconds = preferences.ReadTimeoutMilliseconds
            };
            using (var transport = ScaleTransportFactory.Create(options))
            using (var client = new ScaleClient(transport, options.Protocol))
            {
                // The await inside both using blocks keeps the transport and client open until the
                // operation finishes; they are disposed afterwards even if the operation throws.
                return await action(client);
            }
        }

        /// <summary>
        /// The minus and plus buttons share ChangeQuantity and pass a delta of minus one or plus
        /// one.
        /// </summary>
        private void OnDecreaseQuantity(object sender, RoutedEventArgs e)
        {
            ChangeQuantity(sender, -1m);
        }

        private void OnIncreaseQuantity(object sender, RoutedEventArgs e)
        {
            ChangeQuantity(sender, 1m);
        }

        private void OnRemoveLine(object sender, RoutedEventArgs e)
        {
            if (sender is Button element
                && element.DataContext is CashierLineViewModel line)
            {
                // Removal is expressed as a quantity of zero, the same call DeleteSelectedLine
                // makes and the minus button reaches at zero.
                _viewModel.ChangeQuantity(line, 0m);
            }
        }

        /// <summary>
        /// In box-sale mode, with wholesale allowed, the cart's customer button opens the wholesale
        /// picker; in every other case it opens the member picker.
        /// </summary>
        private void OnSelectCartCustomer(object sender, RoutedEventArgs e)
        {
            if (_viewModel.IsBoxSaleMode && _viewModel.CanUseWholesale)
            {
                OnSelectCustomer(sender, e);
            }
            else
            {
                OnSelectMember(sender, e);
            }
        }

        private void OnAdjustOrderAmounts(object sender, RoutedEventArgs e)
        {
            // Without discount permission the button does nothing and shows no message.
            if (!_viewModel.CanUseDiscount)
            {
                return;
            }

            new OrderAdjustmentWindow(_viewModel)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        private void OnOpenCheckout(object sender, RoutedEventArgs e)
        {
            OpenCheckout();
        }

        /// <summary>
        /// Checkout runs in two stages. The modal checkout window collects the method and cash
        /// figures, and a cancel only restores focus. On confirmation a router is given the cash,
        /// WeChat, combined and credit repayment handlers and runs the one for the selected method.
        /// </summary>
        private async void OpenCheckout()
        {
            if (!_viewModel.CanCheckout)
            {
                return;
            }

            var window = new CheckoutWindow(_viewModel)
            {
                Owner = this
            };
            if (!window.ShowDialog().GetValueOrDefault())
            {
                ScanBox.Focus();
                return;
            }

            // The cash handler is a lambda that captures the closed checkout window, so the
            // received and change amounts are read from it only when the router calls it.
            var router = new CheckoutPaymentRouter(
                () => ExecuteCashCheckoutAsync(window.CashReceived, window.CashChange),
                OpenWeChatPaymentAsync,
                OpenCombinedPaymentAsync,
                OpenCreditRepaymentAsync);
            // Because this method is async void, no caller can observe its exceptions, so any
            // failure from the chosen handler is caught here and shown as a warning.
            try
            {
                await router.ExecuteAsync(window.SelectedMethod);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    this,
                    "无法开始结账：" + ex.Message,
                    "收银结账",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            ScanBox.Focus();
        }

        /// <summary>
        /// Only buttons inside a cart line template carry a CashierLineViewModel; other senders are
        /// ignored.
        /// </summary>
        private void ChangeQuantity(object sender, decimal delta)
        {
            if (!(sender is Button element)
                || !(element.DataContext is CashierLineViewModel line))
            {
                return;
            }

            // The new quantity is clamped at zero. Quantity 1 minus 1 gives 0, which removes the
            // line; a weighed 0.3 minus 1 gives -0.7 and is also sent as 0.
            var next = line.Quantity + delta;
            _viewModel.ChangeQuantity(line, next < 0m ? 0m : next);
        }

        /// <summary>
        /// The cash figures come from the checkout window, and the view model completes the sale
        /// with them.
        /// </summary>
        private async Task ExecuteCashCheckoutAsync(decimal cashReceived, decimal cashChange)
        {
            await _viewModel.CheckoutCashAsync(cashReceived, cashChange);
            ScanBox.Focus();
        }

        /// <summary>
        /// Printer and scale settings dialogs each get a view model built on their store and refuse
        /// to open without one.
        /// </summary>
        private void OnPrinterSettings(object sender, RoutedEventArgs e)
        {
            if (_printerStore == null)
            {
                LocalizedMessageBox.Show(this, "打印机配置服务不可用。", "打印机设置", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new PrinterSettingsWindow(new PrinterSettingsViewModel(_printerStore))
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        private void OnScaleSettings(object sender, RoutedEventArgs e)
        {
            if (_scaleStore == null)
            {
                LocalizedMessageBox.Show(this, "电子秤配置服务不可用。", "电子秤设置", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new ScaleSettingsWindow(new ScaleSettingsViewModel(_scaleStore))
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        /// <summary>
        /// One toggle button serves both directions, choosing open or close from the session's
        /// current state.
        /// </summary>
        private void OnCustomerDisplay(object sender, RoutedEventArgs e)
        {
            if (_customerDisplaySession.IsOpen)
            {
                CloseCustomerDisplay();
                return;
            }

            OpenCustomerDisplay(userInitiated: true);
        }

        /// <summary>
        /// If the display is already open, Open is called again and no message is shown. Otherwise
        /// a user-started open on a single-screen system first shows an information message, then
        /// opens anyway, centered on the main screen.
        /// </summary>
        private void OpenCustomerDisplay(bool userInitiated)
        {
            if (_customerDisplaySession.IsOpen)
            {
                _customerDisplaySession.Open();
                ScanBox.Focus();
                return;
            }
            if (userInitiated && System.Windows.Forms.Screen.AllScreens.Length < 2)
            {
                LocalizedMessageBox.Show(this, "当前只检测到一个显示器。顾客屏将在主屏居中显示；连接第二显示器后可在“顾客屏设置”指定它。", "顾客屏", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            _customerDisplaySession.Open();
            RefreshCustomerDisplayUi();
            ScanBox.Focus();
        }

        /// <summary>关闭顾客屏：窗口仍存在时销毁它，不能只把按钮标签切回去。</summary>
        private void CloseCustomerDisplay()
        {
            _customerDisplaySession.Close();
            RefreshCustomerDisplayUi();
            ScanBox.Focus();
        }

        /// <summary>按「按钮代表的下一步动作」显示文案。</summary>
        private void RefreshCustomerDisplayUi()
        {
            // If either label element is null, nothing is updated, not even the management center.
            if (CustomerDisplayActionText == null || CustomerDisplayStatusText == null) return;
            var isOpen = _customerDisplaySession.IsOpen;
            CustomerDisplayActionText.Text = UiLocalizationService.TranslateCurrent(
                isOpen ? "关闭顾客屏" : "打开顾客屏");
            CustomerDisplayStatusText.Text = UiLocalizationService.TranslateCurrent(
                isOpen ? "顾客屏已打开" : "顾客屏已关闭");
            // The management center also shows the display state, so it is refreshed with every
            // label change.
            ManagementCenter.RefreshDisplayState();
        }

        /// <summary>
        /// Switches between Uyghur and Chinese only: Uyghur becomes Chinese, and any other current
        /// language becomes Uyghur. Nothing happens unless the application object is App. The
        /// labels and layout that depend on the language are refreshed afterwards.
        /// </summary>
        private void ToggleLanguage()
        {
            if (!(Application.Current is App app))
            {
                return;
            }
            app.Localization.SetLanguage(
                app.Localization.Current == UiLanguage.Uyghur
                    ? UiLanguage.Chinese
                    : UiLanguage.Uyghur);
            UpdateLanguageLabel();
            ApplyActionRailLanguageLayout();
            RefreshCustomerDisplayUi();
            ManagementCenter.RefreshDisplayState();
        }

        private void UpdateLanguageLabel()
        {
            var app = Application.Current as App;
            // The label names the language the next toggle switches to, not the current one.
            TopBar.SetLanguageLabel(app != null && app.Localization.Current == UiLanguage.Uyghur ? "中文" : "维吾尔语");
        }

        /// <summary>
        /// A null argument is ignored. The new preferences are normalized, voice state is pushed to
        /// the announcer and top bar, and sizes are written into window resources, which the rail
        /// buttons read as DynamicResource and so resize at once. The rail is then rebuilt from the
        /// new button configuration.
        /// </summary>
        private void ApplyUiPreferences(PosUiPreferences preferences)
        {
            if (preferences == null)
            {
                return;
            }
            _uiPreferences = preferences;
            PosActionButtonCatalog.EnsurePreferences(_uiPreferences);
            _paymentAnnouncements.Enabled = preferences.VoiceAnnouncementsEnabled;
            TopBar.SetVoiceEnabled(preferences.VoiceAnnouncementsEnabled);
            // Card and action sizes are stored as raw numbers, while the image height is stored as
            // a GridLength.
            Resources["Pos.ProductCard.Width"]       = preferences.ProductCardWidth;
            Resources["Pos.ProductCard.Height"]      = preferences.ProductCardHeight;
            Resources["Pos.ProductCard.ImageHeight"] = new GridLength(preferences.ProductImageHeight);
            Resources["Pos.ActionButton.Width"]      = preferences.ActionButtonWidth;
            Resources["Pos.ActionButton.Height"]     = preferences.ActionButtonHeight;
            // Must follow the raw action-button writes above, because it overwrites the same two
            // resources with language-adjusted values.
            ApplyActionRailLanguageLayout();
            SecondaryCategoryList.Visibility = preferences.ShowSecondaryCategories
                ? Visibility.Visible
                : Visibility.Collapsed;
            RebuildActionButtons();
        }
        /// <summary>语言切换后也强制保留可点按的动作按钮尺寸。</summary>
        private void ApplyActionRailLanguageLayout()
        {
            if (_uiPreferences == null || ActionRailColumn == null) return;
            var app = Application.Current as App;
            var isUyghur = app != null && app.Localization.Current == UiLanguage.Uyghur;
            // In Uyghur the buttons are at least 116 by 76. Example: preferences of 90 by 60 give
            // 116 by 76 in Uyghur and a rail column of 124; in Chinese they stay 90 by 60 with a
            // column of 98; a width of 30 in Chinese gives a column of max(48, 38) = 48.
            var actionWidth = isUyghur
                ? Math.Max(116d, _uiPreferences.ActionButtonWidth)
                : _uiPreferences.ActionButtonWidth;
            var actionHeight = isUyghur
                ? Math.Max(76d, _uiPreferences.ActionButtonHeight)
                : _uiPreferences.ActionButtonHeight;
            Resources["Pos.ActionButton.Width"] = actionWidth;
            Resources["Pos.ActionButton.Height"] = actionHeight;
            ActionRailColumn.Width = new GridLength(Math.Max(48d, actionWidth + 8d));
        }

        /// <summary>
        /// Flips the in-memory flag, pushes it to the announcer and top bar, and saves it only when
        /// a store exists; without a store the change lasts until the window closes.
        /// </summary>
        private void OnVoiceToggleRequested(object sender, EventArgs e)
        {
            _uiPreferences.VoiceAnnouncementsEnabled = !_uiPreferences.VoiceAnnouncementsEnabled;
            _paymentAnnouncements.Enabled = _uiPreferences.VoiceAnnouncementsEnabled;
            TopBar.SetVoiceEnabled(_uiPreferences.VoiceAnnouncementsEnabled);
            if (_uiPreferencesStore != null)
            {
                _uiPreferencesStore.Save(_uiPreferences);
            }
        }

        /// <summary>
        /// Each completed payment is passed to the announcer, which was enabled or disabled from
        /// the preferences.
        /// </summary>
        private void OnPaymentCompleted(object sender, PaymentCompletedEventArgs e)
        {
            _paymentAnnouncements.Announce(e);
        }

        /// <summary>
        /// Detach is called on every old button before the list is cleared, as in the Closed
        /// handler. The new set comes from the catalog for the current preferences and view model,
        /// and the ObservableCollection updates the rail's ItemsControl.
        /// </summary>
        private void RebuildActionButtons()
        {
            foreach (var old in ActionButtons)
            {
                old.Detach();
            }
            ActionButtons.Clear();
            foreach (var button in PosActionButtonCatalog.Build(_uiPreferences, _viewModel))
            {
                ActionButtons.Add(button);
            }
        }

        /// <summary>
        /// Dispatches by the button's Tag string; two tags lead to the points mall, and an unknown
        /// or missing tag does nothing.
        /// </summary>
        private void OnConfiguredActionButtonClick(object sender, RoutedEventArgs e)
        {
            switch ((sender as Button)?.Tag as string)
            {
                case "member": OnSelectMember(sender, e); break;
                case "points_mall":
                case "points_redeem": OnPointsMall(sender, e); break;
                case "grant_points": OnGrantPoints(sender, e); break;
                case "discount": OnAdjustOrderAmounts(sender, e); break;
                case "wholesale": OnSelectCustomer(sender, e); break;
                case "quick_sale": OnQuickSale(sender, e); break;
                case "quick_sale_report": OnQuickSaleReport(sender, e); break;
                case "hold": OnHoldOrder(sender, e); break;
                case "resume": OnShowHeldOrders(sender, e); break;
                case "refresh_goods": OnRefreshGoods(sender, e); break;
                // Clear is run through the view model's command, the same path F4 uses.
                case "clear": _viewModel.ClearCommand.Execute(null); ScanBox.Focus(); break;
                case "delete_line": DeleteSelectedLine(); break;
            }
        }

        /// <summary>
        /// A manual goods refresh awaits the product sync before returning focus to the scan box.
        /// </summary>
        private async void OnRefreshGoods(object sender, RoutedEventArgs e)
        {
            await _viewModel.SyncProductsAsync();
            ScanBox.Focus();
        }

        private async void OnPointsMall(object sender, RoutedEventArgs e)
        {
            await OpenPointsWindowAsync(false);
        }

        private async void OnGrantPoints(object sender, RoutedEventArgs e)
        {
            await OpenPointsWindowAsync(true);
        }

        /// <summary>
        /// Requires the points service. The cart's current member is used if there is one;
        /// otherwise the member picker opens, and a picked member is also set on the cart. The flag
        /// chooses whether the grant tab is shown first, and PickMember is passed so the points
        /// window can open the picker itself.
        /// </summary>
        private async Task OpenPointsWindowAsync(bool selectGrantTab)
        {
            if (_pointsMallService == null)
            {
                LocalizedMessageBox.Show(this, "积分商城服务不可用。", "积分商城", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var member = CurrentMember();
            if (member == null)
            {
                member = PickMember();
                if (member == null)
                {
                    return;
                }
                _viewModel.SetMember(member);
            }

            var viewModel = new PointsMallViewModel(
                _pointsMallService,
                member.Id,
                member.Name,
                member.Phone,
                _viewModel.EmployeeId,
                _viewModel.EmployeeDisplayName);
            new PointsMallWindow(viewModel, selectGrantTab, PickMember)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        /// <summary>
        /// A member counts as current only when the price tier index is 1 and a customer id is set.
        /// The remaining fields get fixed literal values, so only the id, name and phone carry
        /// meaning, and those are the only ones the points window receives.
        /// </summary>
        private MemberCustomer CurrentMember()
        {
            if (_viewModel.PriceTierIndex != 1 || string.IsNullOrWhiteSpace(_viewModel.SelectedCustomerId))
            {
                return null;
            }
            return new MemberCustomer(
                _viewModel.SelectedCustomerId,
                _viewModel.SelectedCustomerName,
                _viewModel.SelectedCustomerPhone,
                "member",
                string.Empty,
                0,
                0m,
                1m,
                1m,
                null);
        }

        /// <summary>
        /// The optional owner lets a calling dialog parent the picker over itself. Unlike
        /// OnSelectMember, this returns null with no message when lookup is unavailable, and also
        /// returns null on cancel.
        /// </summary>
        private MemberCustomer PickMember(Window owner = null)
        {
            if (_memberLookup == null)
            {
                return null;
            }
            var dialog = new MemberPickerWindow(
                new MemberPickerViewModel(
                    (keyword, cancellationToken) => _memberLookup.SearchAsync(keyword, cancellationToken)),
                (name, phone) => _memberLookup.CreateAsync(name, phone)) { Owner = owner ?? this };
            return dialog.ShowDialog() == true ? dialog.SelectedMember : null;
        }

        /// <summary>
        /// Uses the selected cart line, or the only line when the cart holds exactly one; otherwise
        /// it asks the cashier to select a line first.
        /// </summary>
        private void DeleteSelectedLine()
        {
            var line = CartList.SelectedItem as CashierLineViewModel
                ?? (_viewModel.Lines.Count == 1 ? _viewModel.Lines[0] : null);
            if (line == null)
            {
                LocalizedMessageBox.Show(this, "请先在购物车中选择要删除的商品行。", "删行", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _viewModel.ChangeQuantity(line, 0m);
            ScanBox.Focus();
        }

        /// <summary>
        /// After the settings are confirmed, the serial display is reconfigured and sent the
        /// current total. An open customer window is closed and reopened so it picks up the new
        /// settings, and a closed one opens if AutoOpen is set. Reopening needs more than one
        /// screen, so on a single screen a display that was open stays closed after saving.
        /// </summary>
        private void OnCustomerDisplaySettings(object sender, RoutedEventArgs e)
        {
            if (_customerDisplayPreferences == null)
            {
                LocalizedMessageBox.Show(this, "顾客屏设置服务不可用。", "顾客屏设置", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new CustomerDisplaySettingsWindow(
                _customerDisplayPreferences,
                () => _customerDisplaySession.IsOpen,
                () => OpenCustomerDisplay(userInitiated: true),
                CloseCustomerDisplay)
            {
                Owner = this
            };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                if (_customerDisplayPreferences != null)
                {
                    _amountDisplayService.ApplySettings();
                    UpdateAmountDisplay();
                    var shouldReopen = _customerDisplaySession.IsOpen;
                    if (shouldReopen)
                    {
                        CloseCustomerDisplay();
                    }
                    if (shouldReopen || _customerDisplayPreferences.Load().AutoOpen)
                    {
                        if (System.Windows.Forms.Screen.AllScreens.Length > 1)
                        {
                            OpenCustomerDisplay(userInitiated: false);
                        }
                    }
                }
            }
            ScanBox.Focus();
        }

        private void OnSalesHistory(object sender, RoutedEventArgs e)
        {
            OpenSalesHistory();
        }

        /// <summary>
        /// Needs the local repository and a merchant id. The history window gets the return
        /// permission, the order lookup and the reprint callback.
        /// </summary>
        private void OpenSalesHistory()
        {
            if (_salesRepository == null || string.IsNullOrWhiteSpace(_merchantId))
            {
                LocalizedMessageBox.Show(this, "本机销售记录服务不可用。", "销售记录", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new SalesHistoryWindow(
                    new SalesHistoryViewModel(_salesRepository, _merchantId, _returnOrder),
                    _viewModel.CanProcessReturns,
                    _findLocalSaleOrder,
                    PrintLocalSaleRecordAsync)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        /// <summary>
        /// Returns a failure result instead of throwing when the printer store or the receipt
        /// printer name is missing. The server-style detail for the record's client order id is
        /// preferred; a lookup that fails, throws or finds nothing falls back to mapping the local
        /// record. Phone and address are overwritten from the view model on both paths.
        /// </summary>
        private async Task<RawPrinterResult> PrintLocalSaleRecordAsync(LocalSaleRecord record)
        {
            if (_printerStore == null)
            {
                return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
            }

            var preferences = _printerStore.Load();
            if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
            {
                return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
            }

            ReceiptPrintData receipt = null;
            if (_findLocalSaleOrder != null && !string.IsNullOrWhiteSpace(record.ClientOrderId))
            {
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, where the view model's shop
                    // fields are read afterwards.
                    var detail = await _findLocalSaleOrder(record.ClientOrderId).ConfigureAwait(true);
                    if (detail != null)
                    {
                        receipt = ServerReceiptMapper.Map(detail, _viewModel.ShopName);
                    }
                }
                catch
                {
                    receipt = null;
                }
            }
            if (receipt == null)
            {
                receipt = LocalSaleReceiptMapper.Map(record, _viewModel.ShopName, _viewModel.CompanyPhone, _viewModel.CompanyAddress);
            }
            receipt.CompanyPhone = _viewModel.CompanyPhone;
            receipt.CompanyAddress = _viewModel.CompanyAddress;
            return new EscPosPrintService().Print(preferences, receipt);
        }

        /// <summary>
        /// The "pos" page hides the secondary workspace overlay. Every other page shows it with its
        /// own button strip (the page grid tagged with its name), passes the page to the management
        /// center and sets a translated header; an unrecognized page leaves the previous header
        /// text in place.
        /// </summary>
        private void OnNavigationPageSelected(string page)
        {
            if (string.Equals(page, "pos", StringComparison.Ordinal))
            {
                SecondaryWorkspace.Visibility = Visibility.Collapsed;
                ScanBox.Focus();
                return;
            }

            SecondaryWorkspace.Visibility = Visibility.Visible;
            foreach (var pageGrid in new[] { StorePage, MemberPage, ReportsPage, DevicePage, SystemPage })
                pageGrid.Visibility = Equals(pageGrid.Tag, page) ? Visibility.Visible : Visibility.Collapsed;
            ManagementCenter.ShowSection(page);
            switch (page)
            {
                case "store":
                    SetSecondaryHeader("商店管理", "维护门店资料与基础配置");
                    break;
                case "member":
                    SetSecondaryHeader("会员管理", "查找和维护会员资料");
                    break;
                case "reports":
                    SetSecondaryHeader("销售报表", "查看销售记录、服务端历史与无码销售报表");
                    break;
                case "device":
                    SetSecondaryHeader("设备相关", "管理打印机、钱箱、电子秤和顾客显示器");
                    break;
                case "system":
                    SetSecondaryHeader("系统管理", "软件更新、销售界面与常规设置");
                    break;
            }
        }

        /// <summary>
        /// "interface" is not a rail page: it selects the system page and then asks the management
        /// center to show its interface settings.
        /// </summary>
        internal void ShowSecondaryPageForPreview(string page)
        {
            if (string.Equals(page, "interface", StringComparison.Ordinal))
            {
                NavigationRail.SelectPage("system");
                OnNavigationPageSelected("system");
                ManagementCenter.ShowInterfaceForPreview();
            }
            else
            {
                NavigationRail.SelectPage(page);
                OnNavigationPageSelected(page);
            }
        }

        /// <summary>
        /// Both management entry points share the preview path, so they select the rail entry as
        /// well as the content.
        /// </summary>
        internal void ShowManagementSection(string page)
        {
            ShowSecondaryPageForPreview(page);
        }

        internal void ShowShiftHistoryForPreview()
        {
            ShowManagementSection("store");
            ManagementCenter.ShowShiftHistoryForPreview();
        }

        internal void SetCategoryForPreview(string topCategoryId)
        {
            _viewModel.SelectedTopCategoryId = topCategoryId;
        }

        private void SetSecondaryHeader(string title, string subtitle)
        {
            SecondaryTitle.Text = UiLocalizationService.TranslateCurrent(title);
            SecondarySubtitle.Text = UiLocalizationService.TranslateCurrent(subtitle);
        }

        private void OnBackToPos(object sender, RoutedEventArgs e)
        {
            NavigationRail.SelectPage("pos");
            SecondaryWorkspace.Visibility = Visibility.Collapsed;
            ScanBox.Focus();
        }

        /// <summary>
        /// Clicks that start inside any button, or anything nested in one, are ignored so title bar
        /// buttons still work. A double click toggles maximize, and a single click starts a window
        /// drag.
        /// </summary>
        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject origin
                && FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(origin) != null)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else
            {
                DragMove();
            }
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        /// <summary>
        /// Walks up the visual tree starting from the source itself and returns the first element
        /// of type T, or null when the root is reached without a match.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            var current = source;
            while (current != null)
            {
                if (current is T typed)
                {
                    return typed;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return default(T);
        }

        private void OnServerSalesHistory(object sender, RoutedEventArgs e)
        {
            if (_serverSalesHistory == null)
            {
                LocalizedMessageBox.Show(this, "服务端销售历史不可用。", "服务端历史", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The server history view model gets list and detail delegates plus a print callback.
            // The callback returns a failure result when no printer is configured, and always
            // builds the receipt with ServerReceiptMapper, filling phone and address from the view
            // model.
            var viewModel = new ServerSalesHistoryViewModel(
                (start, end) => _serverSalesHistory.ListAsync(start, end),
                id => _serverSalesHistory.GetAsync(id),
                detail =>
                {
                    if (_printerStore == null)
                    {
                        return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
                    }

                    var preferences = _printerStore.Load();
                    if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName))
                    {
                        return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
                    }

                    var receipt = ServerReceiptMapper.Map(detail, _viewModel.ShopName);
                    receipt.CompanyPhone = _viewModel.CompanyPhone;
                    receipt.CompanyAddress = _viewModel.CompanyAddress;
                    return new EscPosPrintService().Print(preferences, receipt);
                },
                _returnServerOrder,
                _merchantId);
            // After a return, a timeline entry is pushed with its message and refund total: a
            // refund status of failed, closed or abnormal gives the exception text, and any other
            // status gives the accepted text.
            new ServerSalesHistoryWindow(viewModel, _viewModel.ShopName, _printerStore, null, result =>
            {
                _viewModel.PushCustomerTimeline(result.RefundStatus == "failed" || result.RefundStatus == "closed" || result.RefundStatus == "abnormal" ? "退货退款异常" : "退货已受理", result.Message, result.RefundTotal);
            }, _returnReceiptRepository, _viewModel.CanProcessReturns, _viewModel.CompanyPhone, _viewModel.CompanyAddress)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        /// <summary>
        /// 底部「交接班」：弹出交班汇总窗口，实际退出由窗口回调完成。
        /// </summary>
        private void OnShiftSummary(object sender, RoutedEventArgs e)
        {
            OpenShiftHandover();
        }

        /// <summary>
        /// A change to either NetTotal or GrossTotal sends NetTotal to the display, so a discount
        /// that changes only one of them still updates what the customer sees.
        /// </summary>
        private void OnCashierPropertyChangedForAmountDisplay(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CashierViewModel.NetTotal)
                || e.PropertyName == nameof(CashierViewModel.GrossTotal))
            {
                UpdateAmountDisplay();
            }

            if (e.PropertyName == nameof(CashierViewModel.SelectedTopCategoryId)
                || e.PropertyName == nameof(CashierViewModel.SelectedSecondaryCategoryId))
            {
                PersistCategorySelection();
            }
        }

        /// <summary>
        /// 当用户切换一级/二级类目时，把选中的 ID 持久化到 PosUiPreferences 里。
        /// 下次窗口构造时读取并还原选中状态。
        /// </summary>
        private void PersistCategorySelection()
        {
            if (_uiPreferences == null)
            {
                return;
            }
            // Null category ids are stored as empty strings.
            _uiPreferences.LastSelectedTopCategoryId = _viewModel.SelectedTopCategoryId ?? string.Empty;
            _uiPreferences.LastSelectedSecondaryCategoryId = _viewModel.SelectedSecondaryCategoryId ?? string.Empty;
            if (_uiPreferencesStore == null)
            {
                return;
            }
            try
            {
                _uiPreferencesStore.Save(_uiPreferences);
            }
            catch
            {
                // 偏好落盘失败不阻断收银操作
            }
        }

        private void UpdateAmountDisplay()
        {
            _amountDisplayService.UpdateAmount(_viewModel.NetTotal);
        }

        /// <summary>
        /// Awaits the service refresh, then updates the banner, which may start a reload if the
        /// mode changed.
        /// </summary>
        private async Task RefreshTestModeAsync()
        {
            if (_testModeService == null)
            {
                return;
            }
            await _testModeService.RefreshAsync();
            UpdateTestModeBanner();
        }

        /// <summary>
        /// StatusChanged can be raised off the UI thread, so the banner update is queued on the
        /// dispatcher instead of touching UI elements directly.
        /// </summary>
        private void OnTestModeStatusChanged(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)UpdateTestModeBanner);
                return;
            }
            UpdateTestModeBanner();
        }

        private void UpdateTestModeBanner()
        {
            if (TestModeBanner == null)
            {
                return;
            }
            // The banner follows the service status, counted as inactive when there is no service.
            var active = _testModeService != null && _testModeService.Status.Active;
            TestModeBanner.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            // A reload runs only on a transition between two known states. Example: null to true
            // only records the state; true to false clears the cart and resyncs goods. The reload
            // task is not awaited.
            if (_lastTestModeActive.HasValue && _lastTestModeActive.Value != active)
            {
                // 测试模式切换时清空购物车并重新同步商品。
                _ = ReloadForTestModeAsync();
            }
            _lastTestModeActive = active;
        }

        /// <summary>
        /// The cart is cleared before the sync so lines from the previous mode do not remain
        /// alongside goods loaded for the new one.
        /// </summary>
        private async Task ReloadForTestModeAsync()
        {
            _viewModel.ClearCommand.Execute(null);
            await _viewModel.SyncProductsAsync();
        }

        /// <summary>
        /// Needs the local repository and a merchant id. The exit action sets the close flag before
        /// logout or Close, so the resulting close passes OnWindowClosing. The print callback
        /// stamps the shop name, phone and address onto the shift receipt and fails without a
        /// printer store.
        /// </summary>
        private void OpenShiftHandover()
        {
            if (_salesRepository == null || string.IsNullOrWhiteSpace(_merchantId))
            {
                LocalizedMessageBox.Show(this, "交班汇总服务不可用。", "交班汇总", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Action doExit = () =>
            {
                _allowWindowClose = true;
                if (_logout != null) _logout(); else Close();
            };
            new ShiftSummaryWindow(
                    new ShiftSummaryViewModel(_salesRepository, _merchantId, _viewModel.ShiftStartedAt, _loadShift, _closeShift, doExit, _employeeName, _shiftAuditStore, receipt =>
                    {
                        if (_printerStore == null) return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
                        receipt.CompanyName = _viewModel.ShopName;
                        receipt.CompanyPhone = _viewModel.CompanyPhone;
                        receipt.CompanyAddress = _viewModel.CompanyAddress;
                        return new EscPosShiftPrintService().Print(_printerStore.Load(), receipt);
                    }),
                    _shiftAuditStore,
                    _merchantId,
                    _loadShiftHistory)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Only a close that the handover's exit action allowed goes through; every other close
            // is cancelled.
            if (_allowWindowClose)
            {
                return;
            }

            // Alt+F4 等触发关闭时，改为弹交班确认。
            // The handover opens after this handler returns, because its exit action closes this
            // window, which WPF refuses while the window is closing.
            e.Cancel = true;
            Dispatcher.BeginInvoke((Action)OpenShiftHandover);
        }

        private void OnSalesOutbox(object sender, RoutedEventArgs e)
        {
            if (_outboxStore == null || string.IsNullOrWhiteSpace(_merchantId))
            {
                LocalizedMessageBox.Show(this, "待同步订单服务不可用。", "待同步订单", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The outbox view model gets the drain delegate and whether this user may resolve
            // conflicts.
            new SalesOutboxWindow(new SalesOutboxViewModel(_merchantId, _outboxStore, _drainOutbox, _canResolveOutboxConflicts))
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
        }

        private void OnSelectCustomer(object sender, RoutedEventArgs e)
        {
            if (_customerSearch == null)
            {
                LocalizedMessageBox.Show(this, "客户查询服务不可用。", "选择客户", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new CustomerPickerWindow(new CustomerPickerViewModel(_customerSearch))
            {
                Owner = this
            };
            // The cart customer changes only when the picker closes with OK and a customer
            // selected; a cancel leaves the current one in place.
            if (dialog.ShowDialog().GetValueOrDefault() && dialog.SelectedCustomer != null)
            {
                _viewModel.SetWholesaleCustomer(dialog.SelectedCustomer);
            }
            ScanBox.Focus();
        }

        private void OnSelectMember(object sender, RoutedEventArgs e)
        {
            if (_memberLookup == null)
            {
                LocalizedMessageBox.Show(this, "会员查询服务不可用。", "选择会员", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The picker can both search and create members; the cart member changes only on OK
            // with a selection.
            var dialog = new MemberPickerWindow(
                new MemberPickerViewModel(
                    (keyword, cancellationToken) => _memberLookup.SearchAsync(keyword, cancellationToken)),
                (name, phone) => _memberLookup.CreateAsync(name, phone))
            {
                Owner = this
            };
            if (dialog.ShowDialog().GetValueOrDefault() && dialog.SelectedMember != null)
            {
                _viewModel.SetMember(dialog.SelectedMember);
            }
            ScanBox.Focus();
        }

        private void OnWeChatPayment(object sender, RoutedEventArgs e)
        {
            OpenWeChatPaymentAsync();
        }

        /// <summary>
        /// Rejects a zero or negative total. The dialog is modal, so the completed task is returned
        /// only after it closes, and the router awaits nothing more.
        /// </summary>
        private Task OpenWeChatPaymentAsync()
        {
            if (_viewModel.NetTotal <= 0m)
            {
                LocalizedMessageBox.Show(this, "购物车为空，无法发起微信收款。", "微信收款", MessageBoxButton.OK, MessageBoxImage.Warning);
                return Task.CompletedTask;
            }

            new WeChatPaymentWindow(_viewModel)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
            return Task.CompletedTask;
        }

        private void OnCombinedPayment(object sender, RoutedEventArgs e)
        {
            OpenCombinedPaymentAsync();
        }

        private Task OpenCombinedPaymentAsync()
        {
            // Needs a wholesale customer the view model allows credit for, and a positive total.
            if (!_viewModel.CanOfferCredit || _viewModel.NetTotal <= 0m)
            {
                LocalizedMessageBox.Show(this, "请先选择有可用额度的批发客户，并确保购物车不为空。", "组合收款", MessageBoxButton.OK, MessageBoxImage.Warning);
                return Task.CompletedTask;
            }

            new CombinedPaymentWindow(_viewModel)
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
            return Task.CompletedTask;
        }

        private void OnCreditRepayment(object sender, RoutedEventArgs e)
        {
            OpenCreditRepaymentAsync();
        }

        private Task OpenCreditRepaymentAsync()
        {
            // Needs the repayment service, repayment permission and a selected customer id;
            // otherwise one message covers all three cases.
            if (_creditRepayment == null
                || !_viewModel.CanRepayCredit
                || string.IsNullOrWhiteSpace(_viewModel.SelectedCustomerId))
            {
                LocalizedMessageBox.Show(this, "请先选择有欠款额度的批发客户。", "赊账还款", MessageBoxButton.OK, MessageBoxImage.Warning);
                return Task.CompletedTask;
            }

            // The repayment window gets the cashier's name and a delegate that passes its six
            // arguments unchanged to the repayment service.
            new CreditRepaymentWindow(_viewModel, _employeeName,
                    (customerId, amount, method, collectedBy, remark, orderId) => _creditRepayment.RepayAsync(customerId, amount, method, collectedBy, remark, orderId))
            {
                Owner = this
            }.ShowDialog();
            ScanBox.Focus();
            return Task.CompletedTask;
        }
    }
}
