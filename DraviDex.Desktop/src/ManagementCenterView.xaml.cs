/*
 * Code-behind for the management panel. Configure wires the cashier view model, services and
 * preference stores into child view models, and the XAML binds to them because the control is its
 * own DataContext. ShowSection then reveals one group of tabs and starts that group's load.
 * Handlers forward to those view models, to modal dialogs or to the receipt printer, and computed
 * properties are re-announced through PropertyChanged. UI and action-button preferences live in
 * one PosUiPreferences object that is saved on every edit and pushed out through
 * UiPreferencesChanged; Configure runs first, ConfigureShiftHistory after it, and Dispose undoes
 * the subscriptions.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Core;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scales;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
namespace DraviDex.Desktop {
public partial class ManagementCenterView : UserControl, IDisposable, INotifyPropertyChanged {
  /// <summary>
  /// Set by Configure; the null! initializers mean every member that reads these assumes Configure
  /// has already run.
  /// </summary>
  CashierViewModel _cashier=null!;
  string _merchantId=null!;
  string _employeeName=null!;
  PosUiPreferencesStore _uiPreferencesStore=null!;
  /// <summary>
  /// Optional services; each handler that uses one checks it for null and returns early or shows a
  /// message instead.
  /// </summary>
  CustomerDisplayPreferencesStore? _displayPreferences;
  TestModeService? _testModeService;
  MemberLookupService? _memberLookup;
  PromoUploadService? _promoUploads;
  /// <summary>
  /// Display delegates; Configure replaces null arguments with a constant false or a no-op, so they
  /// are called without checks.
  /// </summary>
  Func<bool> _isDisplayOpen=null!;
  Action _openDisplay=null!;
  Action _closeDisplay=null!;
  UiLocalizationService? _localization;
  /// <summary>
  /// Looks up a full order by client order id; when null, local sale details show only the stored
  /// record and receipts are mapped from it.
  /// </summary>
  Func<string, Task<JObject>>? _findLocalSaleOrder;
  /// <summary>
  /// True while RebuildActionButtons repopulates the list, so visibility clicks arriving in that
  /// window are ignored rather than saved.
  /// </summary>
  bool _rebuildingActionButtons;
  /// <summary>
  /// Stays false until Configure has loaded preferences and raised their notifications, so layout
  /// control events caused by the initial binding do not rewrite the saved file.
  /// </summary>
  bool _uiLayoutReady;
  public ObservableCollection<PosActionButtonViewModel> ActionButtons { get; } = new ObservableCollection<PosActionButtonViewModel>();
  /// <summary>
  /// Card size choices 1 through 10 for the combo box.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<int> ProductCardLevels { get; } = Enumerable.Range(1, 10).ToArray();
  /// <summary>
  /// Carousel interval choices in seconds.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<int> PromoIntervals { get; } = new[] { 3, 5, 10, 15 };
  /// <summary>
  /// Filled by LoadDisplayPreferences from the screens present when Configure runs.
  /// </summary>
  public ObservableCollection<DisplayMonitorOption> DisplayMonitors { get; } = new ObservableCollection<DisplayMonitorOption>();
  public ManagementCenterView() {
    InitializeComponent();
    // The control is its own binding source, so XAML paths such as Member.Results or
    // UiPreferences.ProductCardLevel resolve against this class.
    DataContext = this;
  }

  /// <summary>
  /// Only cashier is required: a null cashier throws, null ids become empty strings, and null
  /// services leave their section with a placeholder or a null view model that the handlers test
  /// before use.
  /// </summary>
  public void Configure(
    CashierViewModel cashier,
    string merchantId,
    string employeeName,
    MemberLookupService memberLookup,
    LocalSalesRepository salesRepository,
    Func<string, string, Task<SalesReturnResult>> returnOrder,
    ServerSalesHistoryService serverSales,
    Func<string, Task<JObject>> findLocalSaleOrder,
    QuickSaleReportService quickSaleReports,
    DraviDex.Hardware.Printing.PrinterPreferencesStore printerStore,
    DraviDex.Hardware.Scales.ScalePreferencesStore scaleStore,
    CustomerDisplayPreferencesStore displayPreferences,
    PromoSlideLibrary promoLibrary,
    PromoUploadService promoUploads,
    UpdateViewModel update,
    PosUiPreferencesStore uiPreferencesStore,
    Func<bool> isDisplayOpen,
    Action openDisplay,
    Action closeDisplay,
    TestModeService testModeService=null) {
    _cashier=cashier ?? throw new ArgumentNullException(nameof(cashier));
    _merchantId=merchantId ?? string.Empty;
    _employeeName=employeeName ?? string.Empty;
    _findLocalSaleOrder = findLocalSaleOrder;
    _displayPreferences = displayPreferences;
    _promoUploads = promoUploads;
    // Fallbacks let the display handlers call these delegates unconditionally.
    _isDisplayOpen=isDisplayOpen ?? (()=>false);
    _openDisplay=openDisplay ?? (()=>{});
    _closeDisplay=closeDisplay ?? (()=>{});
    _testModeService=testModeService;
    _memberLookup=memberLookup;
    // Without a supplied store, preferences go to an XML file in a subfolder of the user's local
    // application data.
    _uiPreferencesStore = uiPreferencesStore
      ?? new PosUiPreferencesStore(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DRAVIDEX-Lite",
        "ui-preferences.xml"));
    // When the current application is not App, _localization stays null, CurrentLanguageName falls
    // back to the Chinese label and the language buttons do nothing.
    _localization = (Application.Current as App)?.Localization;
    if (_localization != null) _localization.LanguageChanged += OnLanguageChanged;
    // Preferences are loaded and normalized by EnsurePreferences before the buttons are built from
    // them; listeners attached before Configure receive the loaded preferences at once.
    UiPreferences = _uiPreferencesStore.Load();
    PosActionButtonCatalog.EnsurePreferences(UiPreferences);
    RebuildActionButtons();
    UiPreferencesChanged?.Invoke(UiPreferences);
    // Without a lookup service the picker searches through a delegate that always completes with
    // an empty list, so the members tab shows no results instead of failing.
    Member=new MemberPickerViewModel(memberLookup==null
      ? new Func<string,System.Threading.CancellationToken,Task<System.Collections.Generic.IReadOnlyList<MemberCustomer>>>((_,__)=>Task.FromResult((System.Collections.Generic.IReadOnlyList<MemberCustomer>)new MemberCustomer[0]))
      : memberLookup.SearchAsync);
    // Null when no repository is given; the sales handlers and ShowSection test for that.
    LocalSales=salesRepository==null ? null : new SalesHistoryViewModel(salesRepository,merchantId,returnOrder);
    // Server sales get list and detail loaders bound to CancellationToken.None, with
    // PrintServerOrder as the print callback.
    ServerSales = serverSales==null
      ? null
      : new ServerSalesHistoryViewModel(
        (start,end)=>serverSales.ListAsync(start,end,System.Threading.CancellationToken.None),
        id=>serverSales.GetAsync(id,System.Threading.CancellationToken.None),
        PrintServerOrder,
        null,
        merchantId);
    QuickSales = quickSaleReports==null
      ? null
      : new QuickSaleReportViewModel((start,end,employee,goods)=>quickSaleReports.QueryAsync(start,end,employee,goods,System.Threading.CancellationToken.None));
    // Printer and scale settings fall back to their own XML files in the same local data folder
    // when no store is passed.
    var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DRAVIDEX-Lite");
    Printer=new PrinterSettingsViewModel(printerStore ?? new PrinterPreferencesStore(Path.Combine(root,"embedded-printer-settings.xml")));
    Scale=new ScaleSettingsViewModel(scaleStore ?? new ScalePreferencesStore(Path.Combine(root,"embedded-scale-settings.xml")));
    // Always reset here, so ConfigureShiftHistory must run after Configure to give the shift tab a
    // source.
    ShiftHistory=null;
    Update = update;
    Promos=new PromoCenterViewModel(promoLibrary,promoUploads);
    // Store fields are copied now and kept current by OnCashierPropertyChanged.
    StoreShopName=cashier.ShopName;
    StorePhone=cashier.CompanyPhone;
    StoreAddress=cashier.CompanyAddress;
    cashier.PropertyChanged += OnCashierPropertyChanged;
    // Populates the monitor list and restores the saved monitor and auto-open flag.
    LoadDisplayPreferences();
    // The child view models were assigned through private setters that do not notify, so each is
    // announced here for bindings evaluated before Configure.
    NotifyPropertyChanged(nameof(Member));
    NotifyPropertyChanged(nameof(LocalSales));
    NotifyPropertyChanged(nameof(ServerSales));
    NotifyPropertyChanged(nameof(QuickSales));
    NotifyPropertyChanged(nameof(Printer));
    NotifyPropertyChanged(nameof(Scale));
    NotifyPropertyChanged(nameof(Update));
    NotifyPropertyChanged(nameof(Promos));
    NotifyPropertyChanged(nameof(UiPreferences));
    NotifyPropertyChanged(nameof(TestModeActive));
    NotifyPropertyChanged(nameof(CanManageTestMode));
    NotifyPropertyChanged(nameof(TestModeStatusText));
    NotifyPropertyChanged(nameof(TestModeSampleText));
    // From here on, layout control events count as user edits.
    _uiLayoutReady = true;
    // The test-mode checkbox has no binding, so its state is set directly here and again after the
    // asynchronous refresh.
    if (TestModeCheckBox != null) {
      TestModeCheckBox.IsChecked = _testModeService != null && _testModeService.Status.Active;
      TestModeCheckBox.IsEnabled = _testModeService != null && _testModeService.CanManage;
    }
    // Not awaited; UpdateTestModeUi runs when the refresh finishes.
    _ = RefreshTestModeAsync();
  }
  /// <summary>
  /// Raised after every saved layout or action-button change and once in Configure, always with the
  /// same preferences instance.
  /// </summary>
  public event Action<PosUiPreferences>? UiPreferencesChanged;
  /// <summary>
  /// Raised by the use-member button or a double click, carrying the selected list entry.
  /// </summary>
  public event Action<MemberCustomer>? MemberSelected;
  public event PropertyChangedEventHandler? PropertyChanged;
  public MemberPickerViewModel Member { get; private set; }=null!;
  public SalesHistoryViewModel? LocalSales { get; private set; }
  public ServerSalesHistoryViewModel? ServerSales { get; private set; }
  public QuickSaleReportViewModel? QuickSales { get; private set; }
  public PrinterSettingsViewModel Printer { get; private set; }=null!;
  public ScaleSettingsViewModel Scale { get; private set; }=null!;
  public ShiftHistoryViewModel? ShiftHistory { get; private set; }
  public UpdateViewModel? Update { get; private set; }
  public PromoCenterViewModel Promos { get; private set; }=null!;
  public PosUiPreferences UiPreferences { get; private set; }=null!;
  /// <summary>
  /// Test-mode properties read the service's Status on each access; bindings see changes only when
  /// Configure or UpdateTestModeUi raise notifications.
  /// </summary>
  public bool TestModeActive { get { return _testModeService != null && _testModeService.Status.Active; } }
  public bool CanManageTestMode { get { return _testModeService != null && _testModeService.CanManage; } }
  /// <summary>
  /// Three cases: no service, inactive, or active, with the EnabledBy name appended only when it is
  /// not blank.
  /// </summary>
  public string TestModeStatusText {
    get {
      if (_testModeService == null) return "模拟测试服务不可用。";
      var status = _testModeService.Status;
      if (!status.Active) return "当前未开启模拟测试。";
      return string.IsNullOrWhiteSpace(status.EnabledBy)
        ? "模拟测试已开启"
        : string.Format("模拟测试已开启 · 开启人：{0}", status.EnabledBy);
    }
  }
  /// <summary>
  /// While active, shows the goods, warehouse and active terminal counts from Status; otherwise a
  /// fixed explanatory line.
  /// </summary>
  public string TestModeSampleText {
    get {
      var status = _testModeService == null ? null : _testModeService.Status;
      return status != null && status.Active
        ? string.Format("测试商品 {0} 个 · 测试仓库 {1} 个 · 在线测试终端 {2}", status.Goods, status.Warehouses, status.ActiveTerminals)
        : "商品、库存和销售使用独立测试数据";
    }
  }
  public string MerchantId { get { return _merchantId; } }
  public string EmployeeName { get { return _employeeName; } }
  /// <summary>
  /// ToString(3) keeps the first three components of the entry assembly's version, prefixed with v.
  /// </summary>
  public string VersionText { get { var v = Assembly.GetEntryAssembly().GetName().Version; return "v" + v.ToString(3); } }
  /// <summary>
  /// Takes the first dash-separated group of four, two and two digits from the entry assembly's
  /// informational version; a missing attribute or no match yields an empty string.
  /// </summary>
  public string ReleaseDateText {
    get {
      var informational = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
        .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
      var match = Regex.Match(informational == null ? string.Empty : informational.InformationalVersion, @"\d{4}-\d{2}-\d{2}");
      return match.Success ? match.Value : string.Empty;
    }
  }
  string _storeShopName=string.Empty;
  string _storePhone=string.Empty;
  string _storeAddress=string.Empty;
  /// <summary>
  /// Store fields notify only when the value actually changes, through SetUiProperty.
  /// </summary>
  public string StoreShopName { get{return _storeShopName;} private set{SetUiProperty(ref _storeShopName,value);} }
  public string StorePhone { get{return _storePhone;} private set{SetUiProperty(ref _storePhone,value);} }
  public string StoreAddress { get{return _storeAddress;} private set{SetUiProperty(ref _storeAddress,value);} }
  object? _selectedDisplayMonitor;
  /// <summary>
  /// Typed as object for the ComboBox binding; OnSaveDisplaySettings casts it back and saves an
  /// empty device name when the cast fails.
  /// </summary>
  public object? SelectedDisplayMonitor { get{return _selectedDisplayMonitor;} set{SetUiProperty(ref _selectedDisplayMonitor,value);} }
  bool _autoOpenDisplay;
  public bool AutoOpenDisplay { get{return _autoOpenDisplay;} set{SetUiProperty(ref _autoOpenDisplay,value);} }
  /// <summary>
  /// Evaluated from the injected delegate on every read; bindings learn of changes only through
  /// RefreshDisplayState.
  /// </summary>
  public bool CustomerDisplayIsOpen { get{return _isDisplayOpen();} }
  /// <summary>
  /// Permission flags come straight from the cashier and gate the tabs and buttons bound to them.
  /// </summary>
  public bool CanUseMember { get { return _cashier.CanUseMember; } }
  public bool CanManagePrinter { get { return _cashier.CanManagePrinter; } }
  public bool CanManageScale { get { return _cashier.CanManageScale; } }
  public bool CanViewQuickSaleReport { get { return _cashier.CanViewQuickSaleReport; } }
  public string CurrentLanguageName { get { return _localization!=null && _localization.Current==UiLanguage.Uyghur ? "维吾尔语" : "中文"; } }
  public string CustomerDisplayStatus { get { return CustomerDisplayIsOpen ? "顾客屏已打开" : "顾客屏已关闭"; } }

  /// <summary>
  /// Badge text and the pay button state come from the cashier's Subscription object.
  /// </summary>
  public string TerminalSubscriptionBadge { get { return _cashier.Subscription.DisplayBadge; } }
  /// <summary>
  /// Buyout takes precedence over any paid-until date; a date is formatted yyyy-MM-dd, and no date
  /// means the free-tier label.
  /// </summary>
  public string TerminalExpiryText {
    get {
      var s=_cashier.Subscription;
      if (s.IsBuyout) return "买断制 · 永久授权";
      return s.PaidUntil.HasValue ? "到期日期：" + s.PaidUntil.Value.ToString("yyyy-MM-dd") : "免费版 · 可升级";
    }
  }
  public bool CanOpenSubscriptionPayment { get { return _cashier.Subscription.CanOpenPayment; } }

  /// <summary>
  /// Hides all thirteen tabs, then shows and selects the group for the key and starts its load:
  /// shift history from the server, a member search only when no results are listed yet, a local
  /// sales refresh, or printer settings. An unknown key leaves every tab hidden.
  /// </summary>
  public void ShowSection(string section) {
    foreach (var item in new[]{StoreInfoTab,ShiftHistoryTab,MembersTab,LocalSalesTab,ServerSalesTab,QuickSalesTab,PrinterTab,ScaleTab,CustomerDisplayTab,PromoTab,UpdateTab,InterfaceTab,GeneralTab})
      item.Visibility=Visibility.Collapsed;
    switch (section) {
      case "store":
        Show(StoreInfoTab,ShiftHistoryTab);
        StoreInfoTab.IsSelected=true;
        if (ShiftHistory != null) _ = ShiftHistory.LoadServerAsync();
        break;
      case "member":
        Show(MembersTab);
        MembersTab.IsSelected=true;
        if (Member.Results.Count==0) Member.SearchAsync();
        break;
      case "reports":
        Show(LocalSalesTab, ServerSalesTab, QuickSalesTab);
        LocalSalesTab.IsSelected=true;
        LocalSales?.Refresh();
        break;
      case "device":
        Show(PrinterTab,ScaleTab,CustomerDisplayTab,PromoTab);
        PrinterTab.IsSelected=true;
        Printer.Load();
        break;
      case "system":
        Show(UpdateTab,InterfaceTab,GeneralTab);
        UpdateTab.IsSelected=true;
        break;
    }
  }
  /// <summary>
  /// Selecting InterfaceTab after ShowSection overrides the UpdateTab selection it makes.
  /// </summary>
  public void ShowInterfaceForPreview() { ShowSection("system"); InterfaceTab.IsSelected = true; }
  internal void ShowShiftHistoryForPreview() {
    ShiftHistoryTab.IsSelected=true;
    if (ShiftHistory != null) _ = ShiftHistory.LoadServerAsync();
  }
  /// <summary>
  /// Any value other than server or quick, compared ordinally and case-sensitively, lands on local
  /// sales.
  /// </summary>
  public void ShowReport(string report) {
    ShowSection("reports");
    if (string.Equals(report,"server",StringComparison.Ordinal)) { ServerSalesTab.IsSelected=true; return; }
    if (string.Equals(report,"quick",StringComparison.Ordinal)) { QuickSalesTab.IsSelected=true; return; }
    LocalSalesTab.IsSelected=true;
  }
  /// <summary>
  /// A null store leaves the current shift history view model as it is; otherwise it is replaced
  /// and announced.
  /// </summary>
  public void ConfigureShiftHistory(IShiftAuditStore? store, Func<Task<System.Collections.Generic.IReadOnlyList<ServerShiftHistoryItem>>?>? loadServer=null) {
    if (store == null) return;
    ShiftHistory=new ShiftHistoryViewModel(store,_merchantId,loadServer);
    NotifyPropertyChanged(nameof(ShiftHistory));
  }
  /// <summary>
  /// Call after opening or closing the customer display by any route, since both properties are
  /// computed from the delegate.
  /// </summary>
  public void RefreshDisplayState() { NotifyPropertyChanged(nameof(CustomerDisplayIsOpen)); NotifyPropertyChanged(nameof(CustomerDisplayStatus)); }
  /// <summary>
  /// Undoes the subscriptions made in Configure and RebuildActionButtons, stops the scale preview
  /// and disposes the promo view model and upload service; the upload field is cleared so that
  /// service is disposed at most once.
  /// </summary>
  public void Dispose() {
    _cashier.PropertyChanged -= OnCashierPropertyChanged;
    foreach (var item in ActionButtons)
      item.Detach();
    if (_localization!=null) _localization.LanguageChanged -= OnLanguageChanged;
    Promos.Dispose();
    Scale.StopPreview();
    if (_promoUploads != null) { _promoUploads.Dispose(); _promoUploads = null; }
  }
  static void Show(params TabItem[] tabs) { foreach (var tab in tabs) tab.Visibility=Visibility.Visible; }
  /// <summary>
  /// Matches the cashier's property names as strings; other changes are ignored.
  /// </summary>
  void OnCashierPropertyChanged(object sender,PropertyChangedEventArgs e) {
    if (e.PropertyName=="ShopName") StoreShopName=_cashier.ShopName;
    else if (e.PropertyName=="CompanyPhone") StorePhone=_cashier.CompanyPhone;
    else if (e.PropertyName=="CompanyAddress") StoreAddress=_cashier.CompanyAddress;
  }
  /// <summary>
  /// Updates the language label and reloads the local sales list.
  /// </summary>
  void OnLanguageChanged(object? sender,EventArgs e) { NotifyPropertyChanged(nameof(CurrentLanguageName)); if (LocalSales!=null) LocalSales.Refresh(); }

  /// <summary>
  /// Rereads all three fields after the refresh; values already copied by change notifications are
  /// skipped by SetUiProperty as equal.
  /// </summary>
  async void OnRefreshStore(object? sender,RoutedEventArgs e) {
    await _cashier.RefreshMerchantProfileAsync();
    StoreShopName=_cashier.ShopName; StorePhone=_cashier.CompanyPhone; StoreAddress=_cashier.CompanyAddress;
  }
  /// <summary>
  /// Modal dialog owned by this control's window.
  /// </summary>
  void OnOpenSubscription(object? sender, RoutedEventArgs e) {
    new SubscriptionWindow(_cashier.Subscription){Owner=Window.GetWindow(this)}.ShowDialog();
  }
  /// <summary>
  /// Returns immediately without a service; otherwise refreshes the status and then the test-mode
  /// display.
  /// </summary>
  public async Task RefreshTestModeAsync() {
    if (_testModeService == null) return;
    await _testModeService.RefreshAsync(System.Threading.CancellationToken.None);
    UpdateTestModeUi();
  }

  /// <summary>
  /// Click runs after the checkbox has toggled, so IsChecked is the requested state. The box is
  /// disabled during the request so a second click cannot start a parallel one. On failure the box
  /// is reverted and an error overrides the status text.
  /// </summary>
  async void OnTestModeChanged(object? sender, RoutedEventArgs e) {
    if (_testModeService == null || !_testModeService.CanManage) return;
    var desired = TestModeCheckBox.IsChecked == true;
    TestModeCheckBox.IsEnabled = false;
    var ok = await _testModeService.SetEnabledAsync(desired, System.Threading.CancellationToken.None);
    TestModeCheckBox.IsEnabled = true;
    if (!ok) {
      TestModeCheckBox.IsChecked = !desired;
      // Uses the service's LastError when present, otherwise a generic network or permission hint.
      _testModeStatusOverride = "模拟测试操作失败：" + (string.IsNullOrWhiteSpace(_testModeService.LastError) ? "请检查网络或老板权限。" : _testModeService.LastError);
      // Passing false keeps the override message; the checkbox is still reset from Status.
      UpdateTestModeUi(false);
      return;
    }
    // The cart is cleared and products re-synced only after a successful switch, before the view
    // refreshes.
    _cashier.ClearCommand.Execute(null);
    await _cashier.SyncProductsAsync();
    UpdateTestModeUi();
  }

  /// <summary>
  /// Error message shown instead of TestModeStatusText until an UpdateTestModeUi call clears it.
  /// </summary>
  string? _testModeStatusOverride;
  public string TestModeStatusValue {
    get {
      return string.IsNullOrWhiteSpace(_testModeStatusOverride) ? TestModeStatusText : _testModeStatusOverride;
    }
  }
  /// <summary>
  /// Syncs the checkbox from Status and raises the three test-mode notifications the general tab
  /// binds to.
  /// </summary>
  void UpdateTestModeUi(bool clearMessage=true) {
    if (TestModeCheckBox != null) TestModeCheckBox.IsChecked = _testModeService != null && _testModeService.Status.Active;
    if (clearMessage) _testModeStatusOverride = null;
    NotifyPropertyChanged(nameof(TestModeActive));
    NotifyPropertyChanged(nameof(TestModeStatusValue));
    NotifyPropertyChanged(nameof(TestModeSampleText));
  }
  /// <summary>
  /// Reads the list selection directly; with nothing selected it only sets a prompt in the status
  /// text.
  /// </summary>
  void OnUseMember(object? sender,RoutedEventArgs e) {
    if (MemberList.SelectedItem is not MemberCustomer customer) { Member.StatusText="请先选择一个会员。"; return; }
    MemberSelected?.Invoke(customer);
  }
  /// <summary>
  /// The dialog creates the member through the lookup service; the search box is then set to the
  /// new phone number and searched so the new member appears in the list.
  /// </summary>
  async void OnQuickAddMember(object? sender,RoutedEventArgs e) {
    if (_memberLookup == null) { Member.StatusText = "新建会员服务不可用。"; return; }
    var dialog = new MemberQuickAddWindow((name, phone) => _memberLookup.CreateAsync(name, phone, System.Threading.CancellationToken.None)) { Owner = Window.GetWindow(this) };
    if (dialog.ShowDialog() != true || dialog.CreatedMember == null) return;
    Member.SearchText = dialog.CreatedMember.Phone;
    await Member.SearchAsync();
    Member.StatusText = "会员已创建，可直接在收银台使用。";
  }
  /// <summary>
  /// The detail panel's DataContext becomes the selected member itself, and the panel collapses
  /// when the selection clears.
  /// </summary>
  void OnMemberSelectionChanged(object? sender,SelectionChangedEventArgs e) {
    var member = MemberList.SelectedItem as MemberCustomer;
    MemberDetailPanel.DataContext = member;
    MemberDetailPanel.Visibility = member == null ? Visibility.Collapsed : Visibility.Visible;
  }
  void OnMemberDoubleClick(object? sender,MouseButtonEventArgs e) {
    OnUseMember(sender,e);
  }
  void OnLocalSaleDoubleClick(object? sender,MouseButtonEventArgs e) {
    OpenSelectedLocalSaleDetail();
  }
  /// <summary>
  /// Loads only when a summary row is selected; the view model works from its SelectedOrder, which
  /// the grid's SelectedItem binding keeps in step.
  /// </summary>
  async void OnServerSaleDoubleClick(object? sender,MouseButtonEventArgs e) {
    if (ServerSalesGrid.SelectedItem is ServerSalesOrderSummary && ServerSales != null) await ServerSales.LoadSelectedDetailAsync();
  }
  void OnViewLocalSaleDetail(object? sender,RoutedEventArgs e) {
    OpenSelectedLocalSaleDetail();
  }
  /// <summary>
  /// Opens the modal detail window for the selected local record. When an order lookup exists, the
  /// window also gets loaders for item lines and customer text; printing always goes through
  /// PrintLocalSaleAsync.
  /// </summary>
  void OpenSelectedLocalSaleDetail() {
    if (LocalSalesGrid.SelectedItem is not LocalSaleRecord record) return;
    Func<string, Task<string>>? itemTextLoader = null;
    if (_findLocalSaleOrder != null) itemTextLoader = clientOrderId => LoadLocalSaleDetailTextAsync(clientOrderId);
    new LocalSaleDetailWindow(
      record,
      itemTextLoader,
      value => PrintLocalSaleAsync(value),
      _findLocalSaleOrder == null ? null : new Func<string, Task<string>>(LoadLocalSaleCustomerTextAsync)) {
      Owner = Window.GetWindow(this)
    }.ShowDialog();
  }
  /// <summary>
  /// Returns a failed result with a message when the printer view model or receipt printer name is
  /// missing. Otherwise it maps the full order found for the record's ClientOrderId, falling back
  /// to the local record when the lookup is absent, returns null or throws. Phone and address are
  /// then set from the cashier, since ServerReceiptMapper receives only the shop name.
  /// </summary>
  async Task<RawPrinterResult> PrintLocalSaleAsync(LocalSaleRecord record) {
    if (Printer == null) return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
    var preferences = Printer.CurrentPreferences();
    if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName)) return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
    DraviDex.Hardware.Printing.ReceiptPrintData? receipt = null;
    if (_findLocalSaleOrder != null && !string.IsNullOrWhiteSpace(record.ClientOrderId)) {
      try {
        // ConfigureAwait(true) keeps the rest on the UI thread, where the cashier properties are
        // read.
        var order = await _findLocalSaleOrder(record.ClientOrderId).ConfigureAwait(true);
        if (order != null) receipt = ServerReceiptMapper.Map(order, _cashier.ShopName);
      } catch {
        receipt = null;
      }
    }
    receipt ??= LocalSaleReceiptMapper.Map(record, _cashier.ShopName, _cashier.CompanyPhone, _cashier.CompanyAddress);
    receipt.CompanyPhone = _cashier.CompanyPhone;
    receipt.CompanyAddress = _cashier.CompanyAddress;
    return new DraviDex.Hardware.Printing.EscPosPrintService().Print(preferences, receipt);
  }
  /// <summary>
  /// Print callback for the server sales view model, with the same printer checks and contact
  /// overwrite as the local path, but synchronous and with no fallback mapping.
  /// </summary>
  RawPrinterResult PrintServerOrder(JObject order) {
    if (Printer == null) return new RawPrinterResult(false, 0, 0, "打印机配置不可用。");
    var preferences = Printer.CurrentPreferences();
    if (string.IsNullOrWhiteSpace(preferences.ReceiptPrinterName)) return new RawPrinterResult(false, 0, 0, "尚未配置小票打印机。");
    var receipt = ServerReceiptMapper.Map(order, _cashier.ShopName);
    receipt.CompanyPhone = _cashier.CompanyPhone;
    receipt.CompanyAddress = _cashier.CompanyAddress;
    return new EscPosPrintService().Print(preferences, receipt);
  }
  /// <summary>
  /// Called only when _findLocalSaleOrder is set. Builds one line per item object as name ×
  /// quantity, plus a price when a total key is found; a missing name becomes a generic label and a
  /// missing quantity 1. For example an item with goods_name Tea and qty 2 yields Tea × 2 with no
  /// price. A missing order, a non-array items value or an empty array gives an empty string.
  /// </summary>
  async Task<string> LoadLocalSaleDetailTextAsync(string clientOrderId) {
    var order = await _findLocalSaleOrder(clientOrderId).ConfigureAwait(true);
    if (order == null || order["items"] is not JArray items || items.Count==0) return string.Empty;
    var lines = new System.Collections.Generic.List<string>();
    foreach (var token in items) {
      if (token is not JObject item) continue;
      var name = OrderText(item, "name","goods_name","product_name");
      var quantity = OrderText(item, "quantity","qty");
      var total = OrderText(item, "subtotal","amount","total");
      lines.Add((string.IsNullOrWhiteSpace(name) ? "商品" : name)+" × "+
        (string.IsNullOrWhiteSpace(quantity) ? "1" : quantity)+
        (string.IsNullOrWhiteSpace(total) ? string.Empty : "  ￥"+total));
    }
    return string.Join(Environment.NewLine, lines);
  }
  /// <summary>
  /// Maps customer_type member or wholesale, ignoring case, to its label and anything else to the
  /// walk-in label; the name and optional phone are appended only when a name is present.
  /// </summary>
  async Task<string> LoadLocalSaleCustomerTextAsync(string clientOrderId) {
    var order = await _findLocalSaleOrder(clientOrderId).ConfigureAwait(true);
    if (order == null) return string.Empty;
    var type=OrderText(order,"customer_type");
    var kind=string.Equals(type,"member",StringComparison.OrdinalIgnoreCase) ? "会员" : string.Equals(type,"wholesale",StringComparison.OrdinalIgnoreCase) ? "批发客户" : "散客";
    var name=OrderText(order,"customer_name","name");
    var phone=OrderText(order,"customer_phone","phone");
    if (string.IsNullOrWhiteSpace(name)) return kind;
    return kind+" · "+name+(string.IsNullOrWhiteSpace(phone) ? string.Empty : " · "+phone);
  }
  /// <summary>
  /// Returns the string form of the first listed key that exists with a non-null JSON value, or an
  /// empty string when none does; key order sets precedence, so name wins over goods_name.
  /// </summary>
  static string OrderText(JObject item,params string[] names) {
    foreach (var name in names) {
      var value=item[name];
      if (value!=null && value.Type!=JTokenType.Null) return value.ToString();
    }
    return string.Empty;
  }
  /// <summary>
  /// Saves the auto-open flag and chosen device name over the saved preferences, keeping the
  /// display mode and the amount display settings; nothing happens without a preferences store.
  /// </summary>
  void OnSaveDisplaySettings(object? sender,RoutedEventArgs e) {
    if (_displayPreferences == null) return;
    var selected = SelectedDisplayMonitor as DisplayMonitorOption;
    var preferences = _displayPreferences.Load();
    preferences.AutoOpen = AutoOpenDisplay;
    preferences.MonitorDeviceName = selected == null ? string.Empty : selected.DeviceName;
    _displayPreferences.Save(preferences);
    RefreshDisplayState();
  }
  void OnOpenPrinterSettings(object? sender,RoutedEventArgs e) {
    if (Printer == null) return;
    new PrinterSettingsWindow(Printer) { Owner = Window.GetWindow(this) }.ShowDialog();
  }
  /// <summary>
  /// Chooses close or open from the delegate's current answer, then refreshes the status text.
  /// </summary>
  void OnToggleDisplay(object? sender,RoutedEventArgs e) { if (_isDisplayOpen()) _closeDisplay(); else _openDisplay(); RefreshDisplayState(); }
  void OnOpenDisplay(object? sender,RoutedEventArgs e) { _openDisplay(); RefreshDisplayState(); }
  void OnCloseDisplay(object? sender,RoutedEventArgs e) { _closeDisplay(); RefreshDisplayState(); }
  /// <summary>
  /// Lists every screen with a primary or secondary title, its device name and its resolution. The
  /// selection prefers the saved device name, then the first non-primary screen, then the first
  /// screen, so with two screens and a saved name that is no longer present the secondary one is
  /// picked.
  /// </summary>
  void LoadDisplayPreferences() {
    DisplayMonitors.Clear(); var screens=System.Windows.Forms.Screen.AllScreens;
    foreach (var screen in screens) { var title=screen.Primary?"主显示器":"第二显示器"; DisplayMonitors.Add(new DisplayMonitorOption { DeviceName=screen.DeviceName, Title=title, Detail=screen.DeviceName+" · "+screen.Bounds.Width+"×"+screen.Bounds.Height, DisplayName=title+" · "+screen.DeviceName+" · "+screen.Bounds.Width+"×"+screen.Bounds.Height }); }
    // Without a store, default preferences are used.
    var preferences = _displayPreferences == null ? new CustomerDisplayPreferences() : _displayPreferences.Load();
    AutoOpenDisplay=preferences.AutoOpen;
    SelectedDisplayMonitor=DisplayMonitors.FirstOrDefault(item=>item.DeviceName==preferences.MonitorDeviceName)
      ?? DisplayMonitors.FirstOrDefault(item=>{var screen=screens.FirstOrDefault(value=>value.DeviceName==item.DeviceName); return screen!=null && !screen.Primary;})
      ?? DisplayMonitors.FirstOrDefault();
  }
  /// <summary>
  /// Files are added one by one; an exception stops the loop, keeps the files already added and
  /// shows the error in the promo status.
  /// </summary>
  void OnUploadPromos(object? sender,RoutedEventArgs e) {
    var dialog=new OpenFileDialog{Multiselect=true,Filter="图片|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp",Title="选择宣传图片"};
    if (dialog.ShowDialog()!=true) return;
    try { foreach (var fileName in dialog.FileNames) Promos.AddLocal(fileName); }
    catch (Exception ex) { Promos.StatusText="宣传图片添加失败："+ex.Message; }
  }

  async void OnCreatePhoneUpload(object? sender,RoutedEventArgs e) {
    await Promos.CreatePhoneSessionAsync();
  }
  /// <summary>
  /// Each delete button carries its slide path in Tag; a blank path is ignored.
  /// </summary>
  void OnDeletePromo(object? sender,RoutedEventArgs e) {
    var path=(sender as Button)?.Tag as string;
    if (string.IsNullOrWhiteSpace(path)) return;
    try { Promos.Remove(path); }
    catch (Exception ex) { Promos.StatusText="宣传图片删除失败："+ex.Message; }
  }

  /// <summary>
  /// The Border's DataContext is the slide path from the item template; marking the event handled
  /// stops it bubbling to parent elements.
  /// </summary>
  void OnPreviewPromo(object sender,MouseButtonEventArgs e) {
    var path=(sender as FrameworkElement)?.DataContext as string;
    if (string.IsNullOrWhiteSpace(path)) return;
    new PromoPreviewWindow(path){Owner=Window.GetWindow(this)}.ShowDialog();
    e.Handled=true;
  }

  /// <summary>
  /// Only an int selection is applied.
  /// </summary>
  void OnPromoIntervalChanged(object? sender, SelectionChangedEventArgs e) {
    var combo=sender as ComboBox;
    if (combo==null || combo.SelectedItem is not int seconds) return;
    Promos.SetIntervalSeconds(seconds);
  }

  void OnSaveUiPreferences(object? sender, RoutedEventArgs e) { PersistUiPreferences(true); }

  /// <summary>
  /// Shared by the combo box, slider and checkbox; saves without a status message and ignores
  /// events until Configure finishes.
  /// </summary>
  void OnUiLayoutChanged(object? sender, RoutedEventArgs e) {
    if (!_uiLayoutReady || UiPreferences == null) return;
    PersistUiPreferences(false);
  }

  /// <summary>
  /// Copies the three control values into UiPreferences, saves and notifies listeners. The slider
  /// value is rounded with the default midpoint-to-even rule, so 137.5 becomes 138 and 136.5
  /// becomes 136. The status line is set only for the explicit save button.
  /// </summary>
  void PersistUiPreferences(bool showStatus) {
    // A null or non-int selection keeps the previous card level.
    if (ProductCardLevelCombo.SelectedItem is int level) UiPreferences.ProductCardLevel = level;
    UiPreferences.ActionButtonScale = (int)Math.Round(ActionScaleSlider.Value);
    UiPreferences.ShowSecondaryCategories = ShowSecondaryCategoriesCheckBox.IsChecked == true;
    _uiPreferencesStore.Save(UiPreferences);
    UiPreferencesChanged?.Invoke(UiPreferences);
    if (showStatus && UiPreferenceStatusText != null) UiLocalizationService.SetText(UiPreferenceStatusText, "界面设置已保存并立即生效。");
  }

  /// <summary>
  /// The toggle's IsChecked binding is one-way, so the click's new state is copied into the item
  /// here before saving.
  /// </summary>
  void OnActionButtonVisibilityClick(object sender, RoutedEventArgs e) {
    if (_rebuildingActionButtons) return;
    var toggle = sender as System.Windows.Controls.Primitives.ToggleButton;
    if (!(toggle?.DataContext is PosActionButtonViewModel item)) return;
    item.IsVisible = toggle.IsChecked == true;
    PersistActionButtons(true);
  }

  void OnMoveActionButtonUp(object sender, RoutedEventArgs e) { MoveActionButton(sender, -1); }
  void OnMoveActionButtonDown(object sender, RoutedEventArgs e) { MoveActionButton(sender, 1); }

  /// <summary>
  /// Offset is -1 or 1 and moves past either end are ignored: with five buttons, index 0 cannot go
  /// up and index 4 cannot go down.
  /// </summary>
  void MoveActionButton(object sender, int offset) {
    var button = sender as Button;
    if (!(button?.DataContext is PosActionButtonViewModel item)) return;
    var index = ActionButtons.IndexOf(item);
    var target = index + offset;
    if (index < 0 || target < 0 || target >= ActionButtons.Count) return;
    ActionButtons.Move(index, target);
    PersistActionButtons(true);
  }

  /// <summary>
  /// Detaches old items, rebuilds from the catalog using the preferences and cashier, and
  /// recomputes move flags; the guard flag is reset in finally even if Build throws.
  /// </summary>
  void RebuildActionButtons() {
    _rebuildingActionButtons = true;
    try {
      foreach (var item in ActionButtons) item.Detach();
      ActionButtons.Clear();
      foreach (var item in PosActionButtonCatalog.Build(UiPreferences, _cashier)) ActionButtons.Add(item);
      RefreshActionButtonMoveState();
    } finally { _rebuildingActionButtons = false; }
  }

  /// <summary>
  /// Rewrites SortOrder from list position as 0, 1, 2 and so on, updates move flags, normalizes and
  /// saves; notify also raises UiPreferencesChanged and sets the status line.
  /// </summary>
  void PersistActionButtons(bool notify) {
    for (var i = 0; i < ActionButtons.Count; i++) ActionButtons[i].SortOrder = i;
    RefreshActionButtonMoveState();
    PosActionButtonCatalog.EnsurePreferences(UiPreferences);
    _uiPreferencesStore.Save(UiPreferences);
    if (notify) {
      UiPreferencesChanged?.Invoke(UiPreferences);
      UiLocalizationService.SetText(UiPreferenceStatusText, "功能按钮已更新并立即生效。");
    }
  }

  /// <summary>
  /// Only the first item cannot move up and only the last cannot move down; a single item can do
  /// neither.
  /// </summary>
  void RefreshActionButtonMoveState() {
    for (var i = 0; i < ActionButtons.Count; i++) {
      ActionButtons[i].CanMoveUp = i > 0;
      ActionButtons[i].CanMoveDown = i < ActionButtons.Count - 1;
    }
  }

  void OnUseChinese(object? sender, RoutedEventArgs e) { SetLanguage(UiLanguage.Chinese); }
  void OnUseUyghur(object? sender, RoutedEventArgs e) { SetLanguage(UiLanguage.Uyghur); }
  /// <summary>
  /// Goes through the App's localization service; OnLanguageChanged handles the resulting event.
  /// </summary>
  static void SetLanguage(UiLanguage language) { if (Application.Current is App app) app.Localization.SetLanguage(language); }

  /// <summary>
  /// Passes the reason box text as typed to the return of the selected sale.
  /// </summary>
  async void OnReturnLocalSale(object? sender,RoutedEventArgs e) { if (LocalSales!=null) await LocalSales.ReturnSelectedAsync(LocalReturnReasonBox.Text); }

  async void OnQuickSaleQuery(object? sender, RoutedEventArgs e) { if (QuickSales != null) await QuickSales.QueryAsync(); }

  async void OnServerSalesQuery(object? sender, RoutedEventArgs e) { if (ServerSales != null) await ServerSales.SearchAsync(); }

  /// <summary>
  /// Stores the value and raises PropertyChanged only when it differs by the default equality
  /// comparer, using the caller's property name; returns whether it changed.
  /// </summary>
  bool SetUiProperty<T>(ref T storage,T value,[CallerMemberName] string? propertyName=null) {
    if (EqualityComparer<T>.Default.Equals(storage,value)) return false;
    storage=value;
    NotifyPropertyChanged(propertyName);
    return true;
  }
  /// <summary>
  /// Copies the handler to a local first so an unsubscribe between the check and the call cannot
  /// leave it null.
  /// </summary>
  void NotifyPropertyChanged(string? propertyName) {
    System.ComponentModel.PropertyChangedEventHandler? handler = PropertyChanged;
    if (handler!=null) handler(this,new PropertyChangedEventArgs(propertyName));
  }
}
}
