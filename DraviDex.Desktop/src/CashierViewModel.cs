/*
 * Drives the cashier screen: it keeps a PosCart of goods, weighed, combo and quick-sale lines,
 * mirrors it into bindable collections, and turns it into a SalesOrderCreateRequest for cash,
 * WeChat code pay or cash-plus-credit checkout. Goods and combos are read from local cache
 * repositories into in-memory lists that feed category filters, search, stock checks and receipt
 * details, and these lists are reloaded after each sync or sale. Every change to the cart, prices,
 * tier or customer clears the client order id and ends in Recalculate, which derives the totals
 * that requests, receipts and sale records read. After a successful or queued order, the receipt,
 * local stock and sale record are built from the still-full cart, and only then is the cart
 * cleared. Held orders are JSON snapshots of the cart and customer state, saved through
 * HeldOrderRepository.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Core;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scanning;
using Newtonsoft.Json;

namespace DraviDex.Desktop
{
    /// <summary>
    /// Network, printing and storage arrive as injected delegates and repositories, and most are
    /// optional. Each feature checks its delegate for null before use, so an instance built with
    /// only a merchant id, goods repository and scale resolver can still scan and search but cannot
    /// check out.
    /// </summary>
    public sealed class CashierViewModel : ObservableObject
    {
        /// <summary>
        /// New entries are inserted at index 0, so once the timeline grows past six entries the
        /// oldest ones at the end are dropped.
        /// </summary>
        private const int CustomerTimelineLimit = 6;
        private readonly string _merchantId;
        private readonly GoodsCacheRepository _repository;
        private readonly ComboCacheRepository _comboRepository;
        private readonly HeldOrderRepository _heldOrderRepository;
        private readonly MerchantProfileService _profileService;
        private readonly MerchantProfileStore _profileStore;
        /// <summary>
        /// Turns a scale-label payload into goods, weight and tier prices. The constructor requires
        /// it because scale scans have no other lookup path.
        /// </summary>
        private readonly Func<string, Task<ScaleBarcodeResolution>> _scaleResolver;
        private readonly Func<Task<int>> _syncProducts;
        private readonly Func<Task<int>> _syncCombos;
        /// <summary>
        /// Returns the server's order JSON, from which OrderNumber pulls the number. No kind of
        /// checkout can run while this is null.
        /// </summary>
        private readonly Func<SalesOrderCreateRequest, Task<JObject>> _createOrder;
        /// <summary>
        /// Used only by cash checkout, and only after a failure that IsRetryableConnectionFailure
        /// accepts. It stores the same request so it can be uploaded later.
        /// </summary>
        private readonly Func<SalesOrderCreateRequest, Task> _enqueueOrder;
        private readonly Func<ReceiptPrintData, RawPrinterResult> _printReceipt;
        private readonly Action<LocalSaleRecord> _recordSale;
        /// <summary>
        /// When this returns true, CommitLocalStock leaves cached stock untouched. The default
        /// delegate always returns false.
        /// </summary>
        private readonly Func<bool> _isTestModeActive;
        private readonly Action<string> _invalidateImageCache;
        private readonly Func<string, decimal, string, string, Task<WeChatCodePayResult>> _wechatCodePay;
        private readonly Func<string, Task<WeChatCodePayResult>> _wechatQuery;
        private readonly Func<string, decimal, Task<bool>> _wechatRefund;
        private readonly PosFeatureAccess _access;
        private readonly bool _creditPermission;
        private readonly string _employeeId;
        private readonly string _employeeName;
        private readonly string _warehouseId;
        private readonly string _shopName;
        private readonly PosCart _cart = new PosCart();
        /// <summary>
        /// Snapshot of the goods cache used for search, category building, combo availability and
        /// box-unit lookups. ReloadCachedGoods replaces it as a whole; it is never edited in place.
        /// </summary>
        private IReadOnlyList<CachedGoods> _cachedGoods = Array.Empty<CachedGoods>();
        private IReadOnlyList<CachedCombo> _cachedCombos = Array.Empty<CachedCombo>();
        private string _productSearchText = string.Empty;
        private string _selectedTopCategoryId = string.Empty;
        private string _selectedSecondaryCategoryId = string.Empty;
        private string _scanText = string.Empty;
        private string _statusText = "等待扫码或输入条码";
        private string _companyPhone = string.Empty;
        private string _companyAddress = string.Empty;
        private bool _isBusy;
        private bool _isSyncing;
        /// <summary>
        /// Requested whole-order discount and round-off as entered. Recalculate clamps them into
        /// _appliedDiscount and _appliedRoundOff, and those applied amounts are what requests,
        /// receipts and sale records use.
        /// </summary>
        private decimal _discount;
        private decimal _roundOff;
        private decimal _grossTotal;
        private decimal _netTotal;
        private decimal _memberDiscountAmount;
        private decimal _appliedDiscount;
        private decimal _appliedRoundOff;
        /// <summary>
        /// Factor applied to the ordinary subtotal. A value of 1 means no member discount, and only
        /// values strictly between 0 and 1 produce one. It is set from
        /// MemberCustomer.EffectiveDiscountFactor and reset to 1 whenever the price tier changes.
        /// </summary>
        private decimal _memberDiscountRate = 1m;
        private bool _isBoxSaleMode;
        private int _priceTierIndex;
        private bool _isSubmitting;
        /// <summary>
        /// Sent as ClientOrderId. BuildOrderRequest creates it lazily. Any change to lines, tier,
        /// customer, discount, round-off or box mode sets it back to null, so retrying a failed
        /// submit of an unchanged cart reuses the same id while an edited cart gets a new one.
        /// </summary>
        private string _clientOrderId;
        private decimal _selectedCreditBalance;
        private decimal _selectedCreditLimit;
        private string _selectedCustomerId = string.Empty;
        private string _selectedCustomerName = string.Empty;
        private string _selectedCustomerPhone = string.Empty;
        private string _selectedMemberLevel = string.Empty;
        private readonly DateTime _shiftStartedAt = DateTime.Now;
        /// <summary>
        /// Lets only one product sync run at a time; a second SyncProductsAsync call waits for the
        /// first to finish rather than running alongside it.
        /// </summary>
        private readonly SemaphoreSlim _productSyncGate = new SemaphoreSlim(1, 1);
        private int _heldOrderCount;
        /// <summary>
        /// Set while category lists are rebuilt. The SelectedTopCategoryId setter then stores a
        /// value without clearing the secondary selection or re-running the search.
        /// </summary>
        private bool _refreshingCategories;

        /// <summary>
        /// Only merchantId, repository and scaleResolver are mandatory. Missing sync delegates
        /// become no-ops that return 0, and test mode defaults to off. When no PosFeatureAccess is
        /// given, one is built from fixed flags plus creditPermission. _creditPermission is always
        /// read back from the access object, so a supplied access alone decides credit and the
        /// creditPermission argument has no effect then.
        /// </summary>
        public CashierViewModel(string merchantId, GoodsCacheRepository repository, Func<string, Task<ScaleBarcodeResolution>> scaleResolver, Func<Task<int>> syncProducts = null, Func<SalesOrderCreateRequest, Task<JObject>> createOrder = null, Func<SalesOrderCreateRequest, Task> enqueueOrder = null, string employeeId = "", string employeeName = "", string warehouseId = "", string shopName = "", Func<ReceiptPrintData, RawPrinterResult> printReceipt = null, Action<LocalSaleRecord> recordSale = null, Func<string, decimal, string, string, Task<WeChatCodePayResult>> wechatCodePay = null, Func<string, Task<WeChatCodePayResult>> wechatQuery = null, Func<string, decimal, Task<bool>> wechatRefund = null, bool creditPermission = false, PosFeatureAccess access = null, ComboCacheRepository comboRepository = null, Func<Task<int>> syncCombos = null, HeldOrderRepository heldOrderRepository = null, MerchantProfileService profileService = null, MerchantProfileStore profileStore = null, MerchantProfile initialProfile = null, DraviDex.Api.MerchantSubscriptionInfo subscription = null, Func<bool> isTestModeActive = null, Action<string> invalidateImageCache = null)
        {
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            _merchantId = merchantId;
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _comboRepository = comboRepository;
            _heldOrderRepository = heldOrderRepository;
            _profileService = profileService;
            _profileStore = profileStore;
            _scaleResolver = scaleResolver ?? throw new ArgumentNullException(nameof(scaleResolver));
            _syncProducts = syncProducts ?? (() => Task.FromResult(0));
            _syncCombos = syncCombos ?? (() => Task.FromResult(0));
            _createOrder = createOrder;
            _enqueueOrder = enqueueOrder;
            _printReceipt = printReceipt;
            _recordSale = recordSale;
            _isTestModeActive = isTestModeActive ?? (() => false);
            _invalidateImageCache = invalidateImageCache;
            _wechatCodePay = wechatCodePay;
            _wechatQuery = wechatQuery;
            _wechatRefund = wechatRefund;
            _access = access ?? new PosFeatureAccess(true, true, true, true, true, creditPermission, true, true, true, true, true, true, true, false, false);
            _creditPermission = _access.CanUseCredit;
            _employeeId = employeeId ?? string.Empty;
            _employeeName = employeeName ?? string.Empty;
            _warehouseId = warehouseId ?? string.Empty;
            _shopName = shopName ?? string.Empty;
            // Subscription is never null afterwards, because a default MerchantSubscriptionInfo is
            // used when none is passed.
            Subscription = subscription ?? new DraviDex.Api.MerchantSubscriptionInfo();
            // Receipt phone and address start from the cached profile. They are replaced later
            // only if RefreshMerchantProfileAsync gets a profile from the service.
            if (initialProfile != null)
            {
                _companyPhone = initialProfile.ReceiptPhone;
                _companyAddress = initialProfile.Address;
            }
            Lines = new ObservableCollection<CashierLineViewModel>();
            SearchResults = new ObservableCollection<CachedGoods>();
            Combos = new ObservableCollection<CachedCombo>();
            ComboSearchResults = new ObservableCollection<CachedCombo>();
            Categories = new ObservableCollection<CategoryFilterOption>();
            SecondaryCategories = new ObservableCollection<CategoryFilterOption>();
            CustomerTimeline = new ObservableCollection<CustomerTimelineEntry>();
            // The collections must exist before this first timeline entry and before the commands,
            // because the command predicates read Lines.
            PushCustomerTimeline("欢迎选购", "扫码或选择商品加入购物车");
            ScanCommand = new AsyncRelayCommand(SubmitScanAsync, () => !IsBusy);
            SyncCommand = new AsyncRelayCommand(SyncProductsAsync, () => !IsSyncing);
            ClearCommand = new RelayCommand(ClearCart);
            // This predicate does not check CanUseCash. CheckoutCashAsync rejects the call itself
            // when cash is disabled, and CanCheckout combines both conditions for binding.
            CashCheckoutCommand = new AsyncRelayCommand(CheckoutCashAsync, () => !IsSubmitting && _createOrder != null && Lines.Count > 0);
            // Goods load before combos, so the first category build already has goods. The combo
            // load then rebuilds the categories with the combo count and runs the search again.
            ReloadCachedGoods();
            ReloadCachedCombos();
            RefreshHeldOrderCount();
        }

        /// <summary>
        /// Raised after cash, WeChat and combined payments succeed, and after a cash order is
        /// queued offline. It carries the payment kind, the amount and, for cash, the change.
        /// </summary>
        public event EventHandler<PaymentCompletedEventArgs> PaymentCompleted;

        public ObservableCollection<CashierLineViewModel> Lines { get; }

        public ObservableCollection<CachedGoods> SearchResults { get; }
        public ObservableCollection<CachedCombo> Combos { get; }
        public ObservableCollection<CachedCombo> ComboSearchResults { get; }
        public ObservableCollection<CategoryFilterOption> Categories { get; }
        public ObservableCollection<CategoryFilterOption> SecondaryCategories { get; }
        /// <summary>
        /// Depends on Lines and IsSubmitting, so RefreshLines and the IsSubmitting setter both
        /// raise its change notification.
        /// </summary>
        public bool CanHoldOrder => _access.CanSuspendOrder && _heldOrderRepository != null && Lines.Count > 0 && !IsSubmitting;
        public bool CanOpenHeldOrders => _access.CanSuspendOrder && _heldOrderRepository != null && HeldOrderCount > 0;
        public int HeldOrderCount { get => _heldOrderCount; private set { if (SetProperty(ref _heldOrderCount, value)) { OnPropertyChanged(nameof(CanOpenHeldOrders)); OnPropertyChanged(nameof(HeldOrderButtonText)); } } }
        public string HeldOrderButtonText => "取单 (" + HeldOrderCount + ")";
        /// <summary>
        /// The combo pseudo-category id. While it is selected, the search runs over combos instead
        /// of goods and no secondary categories are built.
        /// </summary>
        public bool IsComboCategorySelected => SelectedTopCategoryId == "__cysatix_combo_bundles__";
        public ObservableCollection<CustomerTimelineEntry> CustomerTimeline { get; }
        public bool IsAllCategoriesSelected => string.IsNullOrEmpty(SelectedTopCategoryId);
        public string SelectedTopCategoryId
        {
            get => _selectedTopCategoryId;
            set
            {
                var normalized = value ?? string.Empty;
                // A real change clears the secondary category, rebuilds its options and re-runs
                // the search. While _refreshingCategories is set, the value is stored but none of
                // that happens, because the rebuild code sets the fields and raises the
                // notifications itself.
                if (SetProperty(ref _selectedTopCategoryId, normalized) && !_refreshingCategories)
                {
                    _selectedSecondaryCategoryId = string.Empty;
                    OnPropertyChanged(nameof(SelectedSecondaryCategoryId));
                    RebuildSecondaryCategories();
                    OnPropertyChanged(nameof(IsComboCategorySelected));
                    OnPropertyChanged(nameof(IsAllCategoriesSelected));
                    SearchCached();
                }
            }
        }
        public string SelectedSecondaryCategoryId
        {
            get => _selectedSecondaryCategoryId;
            set { var normalized = value ?? string.Empty; if (SetProperty(ref _selectedSecondaryCategoryId, normalized)) { SearchCached(); } }
        }
        /// <summary>
        /// Requires more than one option, so a list with a single entry still counts as having no
        /// secondary categories.
        /// </summary>
        public bool HasSecondaryCategories => SecondaryCategories.Count > 1;
        /// <summary>
        /// Reapplies a saved filter. Each id is kept only if it matches an option in the current
        /// lists; otherwise it falls back to empty, meaning all categories. The top id is written
        /// straight to the field so the setter's secondary reset does not run. The secondary list
        /// is then rebuilt for that top id before the secondary id is checked against it, and a
        /// single search runs at the end.
        /// </summary>
        public void RestoreCategorySelection(string topCategoryId, string secondaryCategoryId)
        {
            var topId = FindExistingCategoryId(Categories, topCategoryId);
            var secondaryId = string.Empty;
            _refreshingCategories = true;
            _selectedTopCategoryId = topId;
            _refreshingCategories = false;
            RebuildSecondaryCategories();
            secondaryId = FindExistingCategoryId(SecondaryCategories, secondaryCategoryId);
            _selectedSecondaryCategoryId = secondaryId;
            OnPropertyChanged(nameof(SelectedTopCategoryId));
            OnPropertyChanged(nameof(SelectedSecondaryCategoryId));
            OnPropertyChanged(nameof(IsComboCategorySelected));
            OnPropertyChanged(nameof(IsAllCategoriesSelected));
            OnPropertyChanged(nameof(HasSecondaryCategories));
            SearchCached();
        }

        /// <summary>
        /// Keeps the list newest first with at most CustomerTimelineLimit entries. The amount is
        /// optional.
        /// </summary>
        public void PushCustomerTimeline(string title, string detail, decimal? amount = null)
        {
            CustomerTimeline.Insert(0, new CustomerTimelineEntry(title, detail, amount));
            while (CustomerTimeline.Count > CustomerTimelineLimit)
            {
                CustomerTimeline.RemoveAt(CustomerTimeline.Count - 1);
            }
        }

        public string ProductSearchText
        {
            get { return _productSearchText; }
            set
            {
                // Any change to the search text immediately refilters SearchResults or
                // ComboSearchResults.
                if (SetProperty(ref _productSearchText, value))
                {
                    SearchCached();
                }
            }
        }

        public string ScanText
        {
            get { return _scanText; }
            set { SetProperty(ref _scanText, value); }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        /// <summary>
        /// Guards SubmitScanAsync against overlapping scans. Its setter re-evaluates ScanCommand,
        /// so the scan button is disabled while a scan is being resolved.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    ((AsyncRelayCommand)ScanCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsSyncing
        {
            get { return _isSyncing; }
            private set
            {
                if (SetProperty(ref _isSyncing, value))
                {
                    ((AsyncRelayCommand)SyncCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public decimal Discount
        {
            get { return _discount; }
            set
            {
                // The stored value is 0 without the discount permission, and also for zero or
                // negative input. For example, 5 with permission stays 5, while -3, or any value
                // without permission, becomes 0. Recalculate caps the stored value further by the
                // ordinary subtotal.
                var normalized = CanUseDiscount && value > 0m ? value : 0m;
                if (SetProperty(ref _discount, normalized))
                {
                    _clientOrderId = null;
                    NotifyOrderAdjustment();
                    Recalculate();
                }
            }
        }

        public decimal RoundOff
        {
            get { return _roundOff; }
            set
            {
                // Follows the same rule as Discount. Round-off is applied after the discount and
                // is capped by what remains of the ordinary subtotal.
                var normalized = CanUseDiscount && value > 0m ? value : 0m;
                if (SetProperty(ref _roundOff, normalized))
                {
                    _clientOrderId = null;
                    NotifyOrderAdjustment();
                    Recalculate();
                }
            }
        }

        public decimal GrossTotal
        {
            get { return _grossTotal; }
            private set { SetProperty(ref _grossTotal, value); }
        }

        public decimal NetTotal
        {
            get { return _netTotal; }
            private set { SetProperty(ref _netTotal, value); }
        }

        public string OrderAdjustmentText
        {
            get
            {
                // Uses the applied, clamped amounts, so a discount larger than the subtotal shows
                // only the part actually taken off.
                var amount = EffectiveDiscount + EffectiveRoundOff;
                return amount > 0m ? "-¥" + amount.ToString("0.00") : "未调整";
            }
        }

        public bool HasOrderAdjustment => (EffectiveDiscount + EffectiveRoundOff) > 0m;
        public decimal EffectiveDiscount => _appliedDiscount;
        public decimal EffectiveRoundOff => _appliedRoundOff;
        /// <summary>
        /// GrossTotal includes quick-sale lines, so this is the amount after the member discount
        /// but before manual discount and round-off.
        /// </summary>
        public decimal NetBeforeOrderAdjustment => GrossTotal - MemberDiscount;
        public void NotifyOrderAdjustment()
        {
            OnPropertyChanged(nameof(OrderAdjustmentText));
            OnPropertyChanged(nameof(HasOrderAdjustment));
        }

        /// <summary>
        /// Written by Recalculate and zeroed by tier changes. The label notification follows each
        /// real change.
        /// </summary>
        public decimal MemberDiscount { get => _memberDiscountAmount; private set { if (SetProperty(ref _memberDiscountAmount, value)) OnPropertyChanged(nameof(MemberDiscountLabel)); } }

        public string MemberDiscountLabel => MemberDiscount > 0m ? "会员优惠：￥" + MemberDiscount.ToString("0.00") : string.Empty;

        public bool IsBoxSaleMode
        {
            get => _isBoxSaleMode;
            set
            {
                // A request to enable box mode without box-sale permission becomes false. The mode
                // affects only lines added afterwards through QuoteFor; lines already in the cart
                // keep their box flag and price.
                if (value && !CanUseBoxSale)
                {
                    value = false;
                }
                if (SetProperty(ref _isBoxSaleMode, value))
                {
                    _clientOrderId = null;
                    StatusText = value ? "箱售模式已开启" : "箱售模式已关闭";
                }
            }
        }

        public int PriceTierIndex
        {
            get => _priceTierIndex;
            set
            {
                // Tier 0 is retail, 1 member and 2 wholesale. Out-of-range values, and tiers the
                // account may not use, fall back to 0; for example, setting 2 without wholesale
                // permission stores 0.
                var normalized = value < 0 || value > 2 ? 0 : value;
                if (normalized == 1 && !CanUseMember) normalized = 0;
                if (normalized == 2 && !CanUseWholesale) normalized = 0;
                if (SetProperty(ref _priceTierIndex, normalized))
                {
                    // Any real tier change drops the member discount and the selected customer,
                    // because both belong to the previous tier. Lines already in the cart keep the
                    // unit prices they were added with; only later additions are quoted at the new
                    // tier.
                    _memberDiscountRate = 1m;
                    MemberDiscount = 0m;
                    if (!string.IsNullOrEmpty(_selectedCustomerId) || !string.IsNullOrEmpty(_selectedCustomerName))
                    {
                        _selectedCustomerId = string.Empty;
                        _selectedCustomerName = string.Empty;
                        _selectedCustomerPhone = string.Empty;
                        _selectedMemberLevel = string.Empty;
                        _selectedCreditBalance = 0m;
                        _selectedCreditLimit = 0m;
                        OnPropertyChanged(nameof(SelectedCustomerId));
                        OnPropertyChanged(nameof(SelectedCustomerName));
                        OnPropertyChanged(nameof(SelectedCustomerPhone));
                        OnPropertyChanged(nameof(CustomerLabel));
                        OnPropertyChanged(nameof(SelectedCreditBalance));
                        OnPropertyChanged(nameof(SelectedCreditLimit));
                        OnPropertyChanged(nameof(CanOfferCredit));
                        OnPropertyChanged(nameof(CreditLabel));
                        NotifyCreditState();
                    }
                    _clientOrderId = null;
                    Recalculate();
                    StatusText = "价格类型：" + PriceTierName;
                }
            }
        }

        public string PriceTierName => PriceTierIndex == 1 ? "会员客户" : PriceTierIndex == 2 ? "批发客户" : "零售客户";

        public string ShopName => string.IsNullOrWhiteSpace(_shopName) ? "DRAVIDEX Windows Lite" : _shopName;
        public DraviDex.Api.MerchantSubscriptionInfo Subscription { get; }

        public string EmployeeDisplayName => !string.IsNullOrWhiteSpace(_employeeName) ? _employeeName : ShopName;
        public string EmployeeId => _employeeId;
        public string StatusIdentityText => EmployeeDisplayName + " @ " + ShopName;
        /// <summary>
        /// Prefers the informational version with any '+' suffix cut off, so "1.4.2+abc" gives
        /// "v1.4.2". Otherwise it uses the major, minor and build parts of the assembly version, or
        /// v0.0.0 when there is none.
        /// </summary>
        public string AppVersionText
        {
            get
            {
                var info = typeof(CashierViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                {
                    return "v" + info.InformationalVersion.Split(new[] { '+' })[0];
                }

                var version = typeof(CashierViewModel).Assembly.GetName().Version;
                return version != null ? "v" + version.Major + "." + version.Minor + "." + version.Build : "v0.0.0";
            }
        }

        public string CompanyPhone => _companyPhone;
        public string CompanyAddress => _companyAddress;
        public DateTime ShiftStartedAt => _shiftStartedAt;
        public string SelectedCustomerId => _selectedCustomerId;
        public string SelectedCustomerName => _selectedCustomerName;
        public string SelectedCustomerPhone => _selectedCustomerPhone;
        /// <summary>
        /// Shows the retail label when no customer id is set. Otherwise it shows the name, followed
        /// by phone and member level when they are present.
        /// </summary>
        public string CustomerLabel => string.IsNullOrWhiteSpace(SelectedCustomerId) ? "客户：零售" : "客户：" + SelectedCustomerName + (string.IsNullOrWhiteSpace(SelectedCustomerPhone) ? string.Empty : "  " + SelectedCustomerPhone) + (string.IsNullOrWhiteSpace(_selectedMemberLevel) ? string.Empty : "  " + _selectedMemberLevel);
        public decimal SelectedCreditBalance => _selectedCreditBalance;
        public decimal SelectedCreditLimit => _selectedCreditLimit;
        /// <summary>
        /// Credit needs the permission, a selected customer id and a positive balance.
        /// SelectedCreditBalance is the credit still available, not the debt.
        /// </summary>
        public bool CanOfferCredit => _creditPermission && !string.IsNullOrWhiteSpace(SelectedCustomerId) && SelectedCreditBalance > 0m;
        public string CreditLabel => CanOfferCredit ? "可赊账：￥" + SelectedCreditBalance.ToString("0.00") + " / 额度 ￥" + SelectedCreditLimit.ToString("0.00") : "未选择可赊账的批发客户";
        /// <summary>
        /// Debt is the limit minus the available balance, never below zero; for example, a limit of
        /// 500 with a balance of 320 gives 180 outstanding.
        /// </summary>
        public decimal OutstandingCredit => Math.Max(0m, SelectedCreditLimit - SelectedCreditBalance);
        public bool CanRepayCredit => _creditPermission && !string.IsNullOrWhiteSpace(SelectedCustomerId) && OutstandingCredit > 0m;
        public string OutstandingCreditLabel => "欠款：￥" + OutstandingCredit.ToString("0.00");
        public bool CanUseCash => _access.CanUseCash;
        public bool CanUseWholesale => _access.CanWholesale;
        public bool CanUseBoxSale => _access.CanBoxSale;
        public bool CanUseDiscount => _access.CanDiscount;
        public bool CanUseWechatPay => _access.CanUseWechatPay;
        public bool CanManagePrinter => _access.CanManagePrinter;
        public bool CanManageScale => _access.CanManageScale;
        public bool CanProcessReturns => _access.CanProcessReturns;
        public bool CanUseQuickSale => _access.CanQuickSale;
        public bool CanViewQuickSaleReport => _access.CanQuickSaleReport;
        public bool CanUseMember => _access.CanUseMember;
        public bool CanUsePointsMall => _access.CanUsePointsMall;
        public bool CanGrantPoints => _access.CanGrantPoints;

        public ICommand ScanCommand { get; }
        public ICommand SyncCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand CashCheckoutCommand { get; }
        /// <summary>
        /// A change here re-evaluates the cash command and the CanCheckout and CanHoldOrder
        /// bindings, which all read this value.
        /// </summary>
        public bool IsSubmitting { get => _isSubmitting; private set { if (SetProperty(ref _isSubmitting, value)) { ((AsyncRelayCommand)CashCheckoutCommand).RaiseCanExecuteChanged(); OnPropertyChanged(nameof(CanCheckout)); OnPropertyChanged(nameof(CanHoldOrder)); } } }
        public bool CanCheckout => CanUseCash && !IsSubmitting && _createOrder != null && Lines.Count > 0;

        /// <summary>
        /// Rebuilds the visible result lists from the in-memory caches. Combo mode matches name,
        /// barcode or any component name, and it empties SearchResults. Goods mode filters by top
        /// category, then secondary category, then text. Text matching is a case-insensitive
        /// substring test, and at most 100 results are shown in either mode.
        /// </summary>
        public void SearchCached()
        {
            var search = (ProductSearchText ?? string.Empty).Trim();
            // Cleared on every call, so ComboSearchResults stays empty whenever the combo category
            // is not selected.
            ComboSearchResults.Clear();
            if (IsComboCategorySelected)
            {
                IEnumerable<CachedCombo> combos = _cachedCombos;
                if (!string.IsNullOrEmpty(search))
                {
                    combos = combos.Where(found => (found.Name ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                        || (found.Barcode ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                        || found.Components.Any(component => (component.GoodsName ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                foreach (var combo in combos.Take(100))
                {
                    ComboSearchResults.Add(combo);
                }
                SearchResults.Clear();
                return;
            }
            IEnumerable<CachedGoods> source = _cachedGoods;
            if (!string.IsNullOrEmpty(SelectedTopCategoryId))
            {
                // __uncategorized__ selects goods whose top category id is blank; any other id
                // must match exactly.
                source = SelectedTopCategoryId == "__uncategorized__"
                    ? source.Where(item => string.IsNullOrWhiteSpace(item.TopCategoryId))
                    : source.Where(item => string.Equals(item.TopCategoryId, SelectedTopCategoryId, StringComparison.Ordinal));
            }
            if (!string.IsNullOrEmpty(SelectedSecondaryCategoryId))
            {
                source = source.Where(item => string.Equals(item.CategoryId, SelectedSecondaryCategoryId, StringComparison.Ordinal));
            }
            if (!string.IsNullOrEmpty(search))
            {
                // Matches a substring of the name or barcode. The search text was trimmed above,
                // so surrounding spaces never affect the match.
                source = source.Where(item => item.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || item.Barcode.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            var results = source.Take(100);
            SearchResults.Clear();
            foreach (var result in results)
            {
                SearchResults.Add(result);
            }
        }

        /// <summary>
        /// Pulls goods first, then combos, and reports the counts. A goods failure reaches the
        /// outer catch and leaves both caches as they were. A combo failure after a successful
        /// goods sync still reloads combos from the local store and reports the goods count.
        /// IsSyncing and the gate are released in finally on every path, including the early
        /// return.
        /// </summary>
        public async Task SyncProductsAsync()
        {
            await _productSyncGate.WaitAsync().ConfigureAwait(true);
            try
            {
                IsSyncing = true;
                StatusText = "正在同步商品...";
                // Captured before the sync so InvalidateChangedProductImages can compare the old
                // image URLs with what the sync wrote.
                var previousGoods = _cachedGoods;
                var count = await _syncProducts().ConfigureAwait(true);
                // Must run before ReloadCachedGoods replaces _cachedGoods, because the new goods
                // are read straight from the repository.
                InvalidateChangedProductImages(previousGoods);
                ReloadCachedGoods();
                int comboCount;
                try
                {
                    comboCount = await _syncCombos().ConfigureAwait(true);
                }
                catch (Exception error)
                {
                    ReloadCachedCombos();
                    StatusText = "商品同步完成，共 " + count + " 个；套装同步失败，继续使用本地缓存：" + error.Message;
                    return;
                }
                ReloadCachedCombos();
                StatusText = "商品同步完成，共 " + count + " 个，套装 " + comboCount + " 个。";
            }
            catch (Exception error)
            {
                StatusText = "商品同步失败，继续使用本地缓存：" + error.Message;
            }
            finally
            {
                IsSyncing = false;
                _productSyncGate.Release();
            }
        }

        /// <summary>
        /// Collects image URLs whose cached copies are stale: new goods, both the old and new URL
        /// of goods whose image changed, and goods that disappeared. Each URL is invalidated once.
        /// For example, previous {A:a.png, B:b.png} and next {A:a2.png, C:c.png} give a.png,
        /// a2.png, c.png and b.png. Any exception is swallowed, so image cleanup never turns a
        /// successful sync into a failure.
        /// </summary>
        private void InvalidateChangedProductImages(IReadOnlyList<CachedGoods> previousGoods)
        {
            if (_invalidateImageCache == null)
            {
                return;
            }
            try
            {
                // Duplicate goods ids keep their first entry, and blank ids are ignored.
                var previousById = (previousGoods ?? Array.Empty<CachedGoods>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.GoodsId))
                    .GroupBy(item => item.GoodsId)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
                var nextGoods = _repository.GetAll(_merchantId);
                var images = new HashSet<string>(StringComparer.Ordinal);

                foreach (var goods in nextGoods)
                {
                    if (!previousById.TryGetValue(goods.GoodsId, out var previous))
                    {
                        AddImage(images, goods.ImageUrl);
                        continue;
                    }

                    if (!string.Equals(previous.ImageUrl, goods.ImageUrl, StringComparison.Ordinal))
                    {
                        AddImage(images, previous.ImageUrl);
                        AddImage(images, goods.ImageUrl);
                    }
                    // Removing matched ids leaves only the goods that vanished from the cache,
                    // which the loop below handles.
                    previousById.Remove(goods.GoodsId);
                }

                foreach (var removed in previousById.Values)
                {
                    AddImage(images, removed.ImageUrl);
                }

                foreach (var imageUrl in images)
                {
                    _invalidateImageCache(imageUrl);
                }
            }
            catch
            {
            }
        }

        private static void AddImage(HashSet<string> images, string imageUrl)
        {
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                images.Add(imageUrl);
            }
        }

        /// <summary>
        /// Fetches the merchant profile for the receipt phone and address. A null profile or any
        /// failure leaves the current values in place. Saving to the local store is best effort and
        /// cannot undo the update already applied.
        /// </summary>
        public async Task RefreshMerchantProfileAsync()
        {
            if (_profileService == null) return;
            try
            {
                var profile = await _profileService.GetAsync(_merchantId, CancellationToken.None).ConfigureAwait(true);
                if (profile == null) return;
                _companyPhone = profile.ReceiptPhone;
                _companyAddress = profile.Address;
                OnPropertyChanged(nameof(CompanyPhone));
                OnPropertyChanged(nameof(CompanyAddress));
                if (_profileStore != null)
                {
                    try { _profileStore.Save(profile); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one unit at the current tier price, or one box when the quote is a box sale, after
        /// a stock check. A failed stock check leaves its message in StatusText and adds nothing.
        /// </summary>
        public void AddCachedGoods(CachedGoods goods)
        {
            if (goods == null) throw new ArgumentNullException(nameof(goods));
            var quote = QuoteFor(goods);
            if (!CanAddWithinStock(goods, quote.IsBoxSale, quote.BoxQty, 1m)) return;
            AddLine(goods.GoodsId, goods.Name, 1m, quote.UnitPrice.Amount, quote.IsBoxSale, quote.BoxQty, imageUrl: goods.ImageUrl);
            StatusText = goods.Name + (quote.IsBoxSale ? "（箱）" : string.Empty) + " 已加入购物车";
        }

        /// <summary>
        /// The price the next addition of this goods would get under the current tier and box mode.
        /// </summary>
        public decimal EffectiveUnitPrice(CachedGoods goods)
        {
            if (goods == null) throw new ArgumentNullException(nameof(goods));
            var quote = QuoteFor(goods);
            return quote.UnitPrice.Amount;
        }

        /// <summary>
        /// Weighed goods are never sold by the box and carry a box quantity of 1. The weight is
        /// checked against the whole stock, not against weight already in the cart. Returns false
        /// with a status message for a non-positive weight or insufficient stock.
        /// </summary>
        public bool AddWeighedGoods(CachedGoods goods, decimal weight)
        {
            if (goods == null) throw new ArgumentNullException(nameof(goods));
            if (weight <= 0m)
            {
                StatusText = "称重重量必须大于 0。";
                return false;
            }
            if (weight > goods.Stock)
            {
                StatusText = "库存不足：" + goods.Name + "，最多可售 " + goods.Stock.ToString("0.###") + " " + goods.Unit;
                return false;
            }
            // Uses the same pricing policy as QuoteFor, but with box sale forced off regardless of
            // IsBoxSaleMode.
            var quote = GoodsPricingPolicy.Select(new GoodsPricingInput
            {
                SellingPrice = goods.SellingPrice,
                MemberPrice = goods.MemberPrice,
                WholesalePrice = goods.WholesalePrice,
                BoxPrice = goods.BoxPrice,
                IsBoxable = goods.IsBoxable,
                BoxQty = goods.BoxQty
            }, (GoodsPriceTier)PriceTierIndex, boxMode: false);
            AddLine(goods.GoodsId, goods.Name, weight, quote.UnitPrice.Amount, false, 1, imageUrl: goods.ImageUrl);
            StatusText = goods.Name + " " + weight.ToString("0.###") + " " + goods.Unit + " 已加入购物车";
            return true;
        }

        /// <summary>
        /// Classifies the scan text and routes it. Scale labels go to the scale resolver and are
        /// added at ScalePriceFor with the label's weight. Other codes are looked up as goods by
        /// barcode, then as combos. ScanText is cleared after a successful add and after a stock
        /// rejection, but kept when nothing was found or an error occurred, so the code can be
        /// corrected.
        /// </summary>
        public async Task SubmitScanAsync()
        {
            // A second scan that arrives while the first is still awaited is ignored, not queued.
            if (IsBusy) return;
            var scan = BarcodeClassifier.Classify(ScanText);
            if (scan.Kind == ScanKind.Invalid)
            {
                StatusText = "请输入或扫描有效条码。";
                return;
            }

            IsBusy = true;
            try
            {
                if (scan.Kind == ScanKind.ScaleWeight)
                {
                    var scale = await _scaleResolver(scan.Value).ConfigureAwait(true);
                    if (scale == null || !scale.Found)
                    {
                        StatusText = "未找到称重标签商品：" + scan.Value;
                        return;
                    }
                    // Scale lines skip the stock check that barcode goods get, and store the
                    // weight in kilograms as the quantity. For example, a unit price of 12.00 and
                    // 0.350 kg shows an amount of 4.20.
                    var unitPrice = ScalePriceFor(scale);
                    AddLine(scale.GoodsId, scale.Name, scale.QuantityKg, unitPrice, false, 1);
                    StatusText = scale.Name + " " + scale.QuantityKg.ToString("0.###") + "kg，金额 " + (unitPrice * scale.QuantityKg).ToString("0.00");
                }
                else
                {
                    var goods = _repository.GetByBarcode(_merchantId, scan.Value);
                    if (goods == null)
                    {
                        // Barcodes that match no goods are tried as combos when a combo repository
                        // exists.
                        var combo = _comboRepository == null ? null : _comboRepository.GetByBarcode(_merchantId, scan.Value);
                        if (combo != null)
                        {
                            AddCombo(combo);
                            ScanText = string.Empty;
                            return;
                        }
                        StatusText = "未找到条码：" + scan.Value;
                        return;
                    }
                    var quote = QuoteFor(goods);
                    if (!CanAddWithinStock(goods, quote.IsBoxSale, quote.BoxQty, 1m))
                    {
                        ScanText = string.Empty;
                        return;
                    }
                    AddLine(goods.GoodsId, goods.Name, 1m, quote.UnitPrice.Amount, quote.IsBoxSale, quote.BoxQty, imageUrl: goods.ImageUrl);
                    StatusText = goods.Name + (quote.IsBoxSale ? "（箱）" : string.Empty) + " 已加入购物车";
                }
                ScanText = string.Empty;
            }
            catch (Exception error)
            {
                StatusText = "扫码处理失败：" + error.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Adds one set at ComboPriceFor. The check counts sets already in the cart: with 3 sets
        /// available and 3 in the cart, the next add is refused.
        /// </summary>
        public bool AddCombo(CachedCombo combo)
        {
            if (combo == null) throw new ArgumentNullException(nameof(combo));
            var existing = _cart.Lines.FirstOrDefault(line => line.IsCombo && string.Equals(line.ComboId, combo.ComboId, StringComparison.Ordinal));
            var existingQuantity = existing == null ? 0m : existing.Quantity;
            var available = AvailableSetsFor(combo);
            if (available <= 0 || (existingQuantity + 1m) > available)
            {
                StatusText = "套装组成商品库存不足";
                return false;
            }
            AddLine(combo.ComboId, combo.Name, 1m, ComboPriceFor(combo), false, 1, combo.ComboId, combo.ImageUrl);
            StatusText = combo.Name + " 已加入购物车";
            return true;
        }

        public bool AddQuickSale(string name, decimal unitPrice, decimal quantity, string unit)
        {
            if (!CanUseQuickSale) { StatusText = "当前账号没有无码销售权限"; return false; }
            if (string.IsNullOrWhiteSpace(name)) { StatusText = "请输入无码商品名称"; return false; }
            if (unitPrice <= 0m) { StatusText = "无码商品单价必须大于0"; return false; }
            if (quantity <= 0m) { StatusText = "无码商品数量必须大于0"; return false; }
            // The id joins the quick_ prefix, the UTC tick count and eight characters of a new
            // GUID, so two quick sales never share an id.
            AddLine("quick_" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                name.Trim(), quantity, unitPrice, false, 1);
            // An empty unit falls back to the default unit word in the status text only; the unit
            // is not stored on the line.
            StatusText = "无码商品已加入购物车：" + name.Trim() + " " + quantity.ToString("0.###") + " " + (string.IsNullOrWhiteSpace(unit) ? "件" : unit.Trim());
            return true;
        }

        /// <summary>
        /// Combo lines need the combo in the cache and a whole quantity within AvailableSetsFor.
        /// For goods, box lines with BoxQty above 1 are limited to whole boxes of stock and other
        /// lines to raw stock; for example, stock 30 with 12 per box allows 2 boxes. The stock
        /// check is skipped when the goods is not in the repository or the quantity is zero or
        /// less. Anything PosCart.SetQuantity throws ends up in StatusText.
        /// </summary>
        public void ChangeQuantity(CashierLineViewModel line, decimal quantity)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));
            try
            {
                if (line.IsCombo)
                {
                    var combo = _cachedCombos.FirstOrDefault(item => string.Equals(item.ComboId, line.ComboId, StringComparison.Ordinal));
                    if (combo == null) { StatusText = "未找到套装缓存，请先同步商品"; return; }
                    if (quantity != Math.Truncate(quantity)) { StatusText = "套装数量必须为整数"; return; }
                    if (quantity > AvailableSetsFor(combo)) { StatusText = "套装组成商品库存不足"; return; }
                    _cart.SetQuantity(line.Key, quantity);
                    _clientOrderId = null;
                    RefreshLines();
                    return;
                }
                var goods = _repository.GetById(_merchantId, line.GoodsId);
                if (goods != null && quantity > 0m)
                {
                    var maxQuantity = line.IsBoxSale && line.BoxQty > 1 ? Math.Floor(goods.Stock / line.BoxQty) : goods.Stock;
                    if (quantity > maxQuantity)
                    {
                        StatusText = "库存不足：" + goods.Name + "，最多可售 " + Math.Max(0m, maxQuantity).ToString("0.###") + (line.IsBoxSale ? " 箱" : " " + goods.Unit);
                        return;
                    }
                }
                _cart.SetQuantity(line.Key, quantity);
                _clientOrderId = null;
                RefreshLines();
            }
            catch (Exception error)
            {
                StatusText = error.Message;
            }
        }

        /// <summary>
        /// Clears more than the lines: customer, tier, box mode, discount and round-off all return
        /// to their defaults through ResetTransactionalState.
        /// </summary>
        public void ClearCart()
        {
            ResetTransactionalState();
            ScanText = string.Empty;
            StatusText = "购物车已清空";
        }

        /// <summary>
        /// Returns an empty list without permission or a repository. Otherwise it passes the
        /// merchant id, the employee id and 200 to the repository.
        /// </summary>
        public IReadOnlyList<HeldOrderRecord> GetHeldOrders()
        {
            return _access.CanSuspendOrder && _heldOrderRepository != null
                ? _heldOrderRepository.GetAll(_merchantId, _employeeId, 200)
                : Array.Empty<HeldOrderRecord>();
        }

        /// <summary>
        /// Serializes the cart, tier, box mode, discounts, customer, member rate and client order
        /// id into a JSON snapshot. It stores the snapshot under a new id with the line count and
        /// NetTotal, and only then resets the screen. If saving throws, the cart is left as it was.
        /// </summary>
        public bool HoldCurrentOrder()
        {
            if (!_access.CanSuspendOrder || _heldOrderRepository == null)
            {
                StatusText = "当前账号没有挂单权限";
                return false;
            }
            if (Lines.Count == 0)
            {
                StatusText = "购物车为空，无法挂单";
                return false;
            }
            try
            {
                var payload = JsonConvert.SerializeObject(CaptureHeldOrderSnapshot());
                _heldOrderRepository.Save(new HeldOrderRecord(_merchantId, Guid.NewGuid().ToString("N"), _employeeId, _employeeName, DateTime.Now, Lines.Count, NetTotal, payload));
                ResetTransactionalState();
                RefreshHeldOrderCount();
                StatusText = "订单已挂起";
                return true;
            }
            catch (Exception error)
            {
                StatusText = "挂单失败：" + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Refuses when the cart has lines, so nothing is overwritten. The snapshot is parsed and
        /// its tier checked against current permissions before Take, so a refused tier leaves the
        /// record stored. A null from Take means the record is gone, and the count is refreshed. If
        /// restoring fails after Take, the record is saved back and the error reaches the outer
        /// catch.
        /// </summary>
        public bool ResumeHeldOrder(HeldOrderRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            if (!_access.CanSuspendOrder || _heldOrderRepository == null)
            {
                StatusText = "当前账号没有取单权限";
                return false;
            }
            if (Lines.Count > 0)
            {
                StatusText = "请先清空当前购物车或挂单后再取单";
                return false;
            }
            try
            {
                var snapshot = JsonConvert.DeserializeObject<HeldOrderSnapshot>(record.Payload);
                if (snapshot == null)
                    throw new InvalidOperationException("挂单内容为空或已损坏。");
                if (snapshot.PriceTierIndex == 1 && !CanUseMember)
                {
                    StatusText = "当前账号没有会员使用权限，无法恢复该挂单";
                    return false;
                }
                if (snapshot.PriceTierIndex == 2 && !CanUseWholesale)
                {
                    StatusText = "当前账号没有批发客户权限，无法恢复该挂单";
                    return false;
                }
                if (_heldOrderRepository.Take(_merchantId, _employeeId, record.HeldId) == null)
                {
                    RefreshHeldOrderCount();
                    StatusText = "该挂单已被其他收银进程取走";
                    return false;
                }
                try
                {
                    RestoreHeldOrderSnapshot(snapshot);
                }
                catch
                {
                    _heldOrderRepository.Save(record);
                    throw;
                }
                RefreshHeldOrderCount();
                StatusText = "已恢复挂单";
                return true;
            }
            catch (Exception error)
            {
                StatusText = "取单失败：" + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false without a message when the record or repository is missing; the permission
        /// check runs only after that.
        /// </summary>
        public bool DeleteHeldOrder(HeldOrderRecord record)
        {
            if (record == null || _heldOrderRepository == null) return false;
            if (!_access.CanSuspendOrder)
            {
                StatusText = "当前账号没有挂单权限";
                return false;
            }
            try
            {
                _heldOrderRepository.Delete(_merchantId, _employeeId, record.HeldId);
                RefreshHeldOrderCount();
                StatusText = "挂单已删除";
                return true;
            }
            catch (Exception error)
            {
                StatusText = "删除挂单失败：" + error.Message;
                return false;
            }
        }

        /// <summary>
        /// The tier is set first because a tier change clears any previously selected customer; the
        /// new customer fields are written afterwards so they survive. Lines already in the cart
        /// keep their prices, and only later additions get wholesale quotes.
        /// </summary>
        public void SetWholesaleCustomer(WholesaleCustomer customer)
        {
            if (customer == null) throw new ArgumentNullException(nameof(customer));
            if (!CanUseWholesale)
            {
                StatusText = "当前账号没有批发客户权限。";
                return;
            }
            PriceTierIndex = 2;
            _selectedCustomerId = customer.Id;
            _selectedCustomerName = customer.Name;
            _selectedCustomerPhone = customer.Phone;
            _selectedCreditBalance = customer.CreditBalance;
            _selectedCreditLimit = customer.CreditLimit;
            _clientOrderId = null;
            OnPropertyChanged(nameof(SelectedCustomerId));
            OnPropertyChanged(nameof(SelectedCustomerName));
            OnPropertyChanged(nameof(SelectedCustomerPhone));
            OnPropertyChanged(nameof(CustomerLabel));
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(SelectedCreditLimit));
            OnPropertyChanged(nameof(CanOfferCredit));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
            StatusText = "已选择批发客户：" + customer.Name + "，后续商品按批发价加购。";
        }

        /// <summary>
        /// Customer fields are emptied before PriceTierIndex is set, so the setter's own clearing
        /// branch does not run again. If the tier was already 0, no recalculation happens here.
        /// </summary>
        public void ClearWholesaleCustomer()
        {
            _selectedCustomerId = string.Empty;
            _selectedCustomerName = string.Empty;
            _selectedCustomerPhone = string.Empty;
            _selectedMemberLevel = string.Empty;
            _selectedCreditBalance = 0m;
            _selectedCreditLimit = 0m;
            PriceTierIndex = 0;
            _clientOrderId = null;
            OnPropertyChanged(nameof(SelectedCustomerId));
            OnPropertyChanged(nameof(SelectedCustomerName));
            OnPropertyChanged(nameof(SelectedCustomerPhone));
            OnPropertyChanged(nameof(CustomerLabel));
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(SelectedCreditLimit));
            OnPropertyChanged(nameof(CanOfferCredit));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
            StatusText = "客户已切换为零售。";
        }

        /// <summary>
        /// Clears the previous customer and resets the member rate first, so the tier change cannot
        /// clear the new member. If the tier was already 1, the setter does nothing, which is why
        /// the rate reset and Recalculate are done here explicitly. The member's discount factor
        /// then applies to the ordinary subtotal of all lines, including lines added before the
        /// member was chosen.
        /// </summary>
        public void SetMember(MemberCustomer member)
        {
            if (member == null) throw new ArgumentNullException(nameof(member));
            if (!CanUseMember)
            {
                StatusText = "当前账号没有会员使用权限。";
                return;
            }
            _selectedCustomerId = string.Empty;
            _selectedCustomerName = string.Empty;
            _selectedCustomerPhone = string.Empty;
            _selectedMemberLevel = string.Empty;
            _selectedCreditBalance = 0m;
            _selectedCreditLimit = 0m;
            _memberDiscountRate = 1m;
            PriceTierIndex = 1;
            _selectedCustomerId = member.Id;
            _selectedCustomerName = member.Name;
            _selectedCustomerPhone = member.Phone;
            _selectedMemberLevel = member.Level;
            _memberDiscountRate = member.EffectiveDiscountFactor;
            _clientOrderId = null;
            OnPropertyChanged(nameof(SelectedCustomerId));
            OnPropertyChanged(nameof(SelectedCustomerName));
            OnPropertyChanged(nameof(SelectedCustomerPhone));
            OnPropertyChanged(nameof(CustomerLabel));
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(SelectedCreditLimit));
            OnPropertyChanged(nameof(CanOfferCredit));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
            Recalculate();
            StatusText = "已选择会员：" + member.Name + (string.IsNullOrWhiteSpace(member.Level) ? string.Empty : "（" + member.Level + "）");
        }

        /// <summary>
        /// A negative balance is stored as 0, which also makes CanOfferCredit false.
        /// </summary>
        public void UpdateSelectedCreditBalance(decimal balance)
        {
            _selectedCreditBalance = Math.Max(0m, balance);
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
        }

        private void NotifyCreditState()
        {
            OnPropertyChanged(nameof(OutstandingCredit));
            OnPropertyChanged(nameof(CanRepayCredit));
            OnPropertyChanged(nameof(OutstandingCreditLabel));
        }

        public Task CheckoutCashAsync()
        {
            return CheckoutCashAsync(null, 0m);
        }

        /// <summary>
        /// Builds the request and posts it. On success it builds the receipt, commits stock and
        /// records the sale while the cart still holds the sold lines; clearing the cart earlier
        /// would print and record an empty sale. Retryable connection failures queue the same
        /// request and complete the sale locally with a pending status. Any other failure, or a
        /// failed queue, leaves the cart for another try.
        /// </summary>
        public async Task CheckoutCashAsync(decimal? cashReceived, decimal cashChange)
        {
            if (!CanUseCash) { StatusText = "当前商户未启用现金收款。"; return; }
            if (_createOrder == null || Lines.Count == 0 || IsSubmitting) return;
            IsSubmitting = true;
            StatusText = "正在提交现金订单...";
            // Declared outside the try so the catch can tell whether the request was built before
            // the failure. An exception from BuildCashOrderRequest leaves it null, and such an
            // order is never queued.
            SalesOrderCreateRequest request = null;
            try
            {
                request = BuildCashOrderRequest();
                var response = await _createOrder(request).ConfigureAwait(true);
                var orderNumber = OrderNumber(response);
                var cashReceipt = BuildReceipt(orderNumber, "现金", cashReceived, cashChange);
                CommitLocalStock();
                RecordSale(request.ClientOrderId, orderNumber, "synced", "现金");
                ResetTransactionalState();
                StatusText = "收款成功，订单 " + (string.IsNullOrWhiteSpace(orderNumber) ? "已创建" : orderNumber);
                PushCustomerTimeline("已付款", "现金 · 订单 " + (string.IsNullOrWhiteSpace(orderNumber) ? "已创建" : orderNumber), request.PayableAmount);
                RaisePaymentCompleted(PaymentAnnouncementKind.Cash, request.PayableAmount, cashChange);
                PrintAfterCheckout(cashReceipt);
            }
            catch (Exception error)
            {
                if (request != null && _enqueueOrder != null && IsRetryableConnectionFailure(error))
                {
                    try
                    {
                        await _enqueueOrder(request).ConfigureAwait(true);
                        // With no server order number, the receipt shows the client order id.
                        var pendingReceipt = BuildReceipt(request.ClientOrderId, "现金（待同步）");
                        CommitLocalStock();
                        RecordSale(request.ClientOrderId, string.Empty, "pending", "现金");
                        ResetTransactionalState();
                        StatusText = "网络不可用，现金订单已保存在本机，联网后自动补传。";
                        PushCustomerTimeline("现金已收，待同步", "网络恢复后自动上传订单", request.PayableAmount);
                        RaisePaymentCompleted(PaymentAnnouncementKind.Cash, request.PayableAmount, cashChange);
                        PrintAfterCheckout(pendingReceipt);
                    }
                    catch (Exception queueError)
                    {
                        StatusText = "订单和本地暂存均失败，购物车已保留：" + queueError.Message;
                    }
                }
                else
                {
                    StatusText = "订单提交失败，购物车已保留：" + error.Message;
                }
            }
            finally { IsSubmitting = false; }
        }

        /// <summary>
        /// Charges the customer first and creates the order only after the payment succeeds. If the
        /// cart changed during the payment, or order creation then fails, a refund of the charged
        /// amount is requested by the payment's OutTradeNo and the cart is kept; the status text depends on whether the refund call returned true.
        /// This path has no offline queue.
        /// </summary>
        public async Task<bool> CheckoutWeChatAsync(string authCode)
        {
            if (!CanUseWechatPay || _createOrder == null || _wechatCodePay == null || _wechatRefund == null || Lines.Count == 0 || IsSubmitting) return false;
            if (string.IsNullOrWhiteSpace(authCode))
            {
                StatusText = "请扫描顾客微信付款码。";
                return false;
            }
            IsSubmitting = true;
            StatusText = "正在向微信发起收款...";
            try
            {
                var request = BuildOrderRequest("wechat_scan");
                // The first three line names, joined, form the payment description.
                var body = string.Join("、", Lines.Select(line => line.Name).Take(3));
                var payment = await _wechatCodePay(authCode, NetTotal, body, request.ClientOrderId).ConfigureAwait(true);
                // A result that is still waiting on the customer is polled until it settles or
                // times out.
                payment = await WaitForWeChatPaymentAsync(payment).ConfigureAwait(true);
                if (payment == null || !payment.IsSuccess)
                {
                    var state = payment == null ? "UNKNOWN" : payment.TradeState;
                    StatusText = "微信支付未成功：" + (string.IsNullOrWhiteSpace(state) ? "状态未知" : state);
                    return false;
                }
                // The transaction id goes on the same request whose ClientOrderId was passed to
                // the payment call, which ties the order to the charge.
                request.PaymentTransactionId = payment.TransactionId;
                request.Payments = new List<SalesOrderPaymentRequest>
                {
                    new SalesOrderPaymentRequest { Method = "wechat_scan", Amount = request.PayableAmount, TransactionId = payment.TransactionId }
                };

                try
                {
                    if (!string.Equals(_clientOrderId, request.ClientOrderId, StringComparison.Ordinal)) throw new InvalidOperationException("收款期间购物车已变更，订单未创建。");
                    var response = await _createOrder(request).ConfigureAwait(true);
                    var orderNumber = OrderNumber(response);
                    var wechatReceipt = BuildReceipt(orderNumber, "微信");
                    CommitLocalStock();
                    RecordSale(request.ClientOrderId, orderNumber, "synced", "微信");
                    ResetTransactionalState();
                    StatusText = "微信收款成功，订单 " + (string.IsNullOrWhiteSpace(orderNumber) ? "已创建" : orderNumber);
                    PushCustomerTimeline("微信已付款", "订单 " + (string.IsNullOrWhiteSpace(orderNumber) ? "已创建" : orderNumber), request.PayableAmount);
                    RaisePaymentCompleted(PaymentAnnouncementKind.WeChat, request.PayableAmount);
                    PrintAfterCheckout(wechatReceipt);
                    return true;
                }
                catch (Exception orderError)
                {
                    var refunded = false;
                    try { refunded = await _wechatRefund(payment.OutTradeNo, request.PayableAmount).ConfigureAwait(true); }
                    catch { refunded = false; }
                    StatusText = refunded
                        ? "微信已扣款但订单创建失败，已发起原路退款。购物车已保留。"
                        : "严重：微信已扣款但订单创建失败，自动退款也失败，请立即处理。 原因：" + orderError.Message;
                    return false;
                }
            }
            catch (Exception error)
            {
                StatusText = "微信扫码收款失败：" + error.Message;
                return false;
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Polls every 2 seconds, at most 15 times (about 30 seconds), while the result says the
        /// user is still paying. It returns the first result that is null or no longer paying.
        /// After the last attempt it returns a result with TradeState TIMEOUT and the original
        /// OutTradeNo. Without a query delegate, the first result is returned unchanged.
        /// </summary>
        private async Task<WeChatCodePayResult> WaitForWeChatPaymentAsync(WeChatCodePayResult payment)
        {
            if (payment == null || !payment.IsUserPaying || _wechatQuery == null) return payment;
            var outTradeNo = payment.OutTradeNo;
            const int maxAttempts = 15;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                StatusText = "等待顾客输入密码... " + (attempt + 1) + "/" + maxAttempts;
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
                payment = await _wechatQuery(outTradeNo).ConfigureAwait(true);
                if (payment == null || !payment.IsUserPaying)
                    return payment;
            }
            return new WeChatCodePayResult { TradeState = "TIMEOUT", OutTradeNo = outTradeNo };
        }

        /// <summary>
        /// Cash plus credit must equal NetTotal exactly, credit must be positive and within the
        /// available balance, and cash may be zero. For example, with NetTotal 150 and a balance of
        /// 100, cash 50 plus credit 100 is accepted, but cash 40 plus credit 100 is rejected.
        /// Failures are not queued offline; the cart stays for another try.
        /// </summary>
        public async Task<bool> CheckoutCombinedAsync(decimal cashAmount, decimal creditAmount)
        {
            if (_createOrder == null || Lines.Count == 0 || IsSubmitting) return false;
            if (!CanOfferCredit) { StatusText = "当前客户没有可用的赊账额度或权限。"; return false; }
            if (cashAmount < 0m || creditAmount <= 0m || cashAmount + creditAmount != NetTotal)
            {
                StatusText = "现金与赊账金额必须正好等于应收金额。";
                return false;
            }
            if (creditAmount > SelectedCreditBalance) { StatusText = "赊账金额超过客户可用额度。"; return false; }
            IsSubmitting = true;
            StatusText = "正在提交现金 + 赊账订单...";
            try
            {
                var request = BuildOrderRequest("combined");
                request.Payments = new List<SalesOrderPaymentRequest>
                {
                    new SalesOrderPaymentRequest { Method = "cash", Amount = cashAmount },
                    new SalesOrderPaymentRequest { Method = "credit", Amount = creditAmount }
                };
                var response = await _createOrder(request).ConfigureAwait(true);
                var orderNumber = OrderNumber(response);
                var combinedReceipt = BuildReceipt(orderNumber, "现金+赊账");
                CommitLocalStock();
                RecordSale(request.ClientOrderId, orderNumber, "synced", "现金+赊账");
                ResetTransactionalState();
                StatusText = "组合收款成功，现金 ￥" + cashAmount.ToString("0.00") + "，赊账 ￥" + creditAmount.ToString("0.00");
                PushCustomerTimeline("已付款", "现金 ￥" + cashAmount.ToString("0.00") + " + 赊账 ￥" + creditAmount.ToString("0.00"), cashAmount + creditAmount);
                RaisePaymentCompleted(PaymentAnnouncementKind.Combined, cashAmount + creditAmount);
                PrintAfterCheckout(combinedReceipt);
                return true;
            }
            catch (Exception error)
            {
                StatusText = "组合收款失败，购物车已保留：" + error.Message;
                return false;
            }
            finally { IsSubmitting = false; }
        }

        public SalesOrderCreateRequest BuildCashOrderRequest()
        {
            return BuildOrderRequest("cash");
        }

        private void RaisePaymentCompleted(PaymentAnnouncementKind kind, decimal amount, decimal change = 0m)
        {
            PaymentCompleted?.Invoke(this, new PaymentCompletedEventArgs(kind, amount, change));
        }

        /// <summary>
        /// The discount sent to the server is the applied manual discount plus the member discount,
        /// and TotalAmount is the gross including quick sales. Combo lines send a null GoodsId and
        /// their ComboId. The request passes through Validate and its result is returned, so
        /// callers must use the return value.
        /// </summary>
        public SalesOrderCreateRequest BuildOrderRequest(string paymentMethod)
        {
            if (Lines.Count == 0) throw new InvalidOperationException("购物车为空，无法提交订单。");
            // Reusing an existing id means repeated builds of an unchanged cart carry the same
            // ClientOrderId.
            if (string.IsNullOrWhiteSpace(_clientOrderId)) _clientOrderId = Guid.NewGuid().ToString("N");
            var request = new SalesOrderCreateRequest
            {
                ClientOrderId = _clientOrderId,
                PaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? "cash" : paymentMethod,
                TotalAmount = GrossTotal,
                PayableAmount = NetTotal,
                Discount = EffectiveDiscount + MemberDiscount,
                RoundOff = EffectiveRoundOff,
                Source = "pos",
                OrderType = IsBoxSaleMode ? "wholesale_box" : "retail",
                CustomerType = PriceTierIndex == 2 ? "wholesale" : PriceTierIndex == 1 ? "member" : "retail",
                CustomerId = EmptyToNull(SelectedCustomerId),
                CustomerName = EmptyToNull(SelectedCustomerName),
                CustomerPhone = EmptyToNull(SelectedCustomerPhone),
                EmployeeId = EmptyToNull(_employeeId),
                EmployeeName = EmptyToNull(_employeeName),
                WarehouseId = EmptyToNull(_warehouseId),
                Items = Lines.Select(line => new SalesOrderItemRequest
                {
                    GoodsId = line.IsCombo ? null : line.GoodsId,
                    ComboId = line.ComboId,
                    Name = line.Name,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Subtotal = line.Subtotal,
                    IsBoxSale = line.IsBoxSale,
                    BoxQty = line.BoxQty
                }).ToList()
            };
            return request.Validate();
        }

        /// <summary>
        /// Picks the unit price from the goods' tier prices under the current tier and box mode.
        /// The quote also says whether this is a box sale and the box size, which callers pass to
        /// the stock check and the cart.
        /// </summary>
        private GoodsPriceQuote QuoteFor(CachedGoods goods)
        {
            return GoodsPricingPolicy.Select(new GoodsPricingInput
            {
                SellingPrice = goods.SellingPrice,
                MemberPrice = goods.MemberPrice,
                WholesalePrice = goods.WholesalePrice,
                BoxPrice = goods.BoxPrice,
                IsBoxable = goods.IsBoxable,
                BoxQty = goods.BoxQty
            }, (GoodsPriceTier)PriceTierIndex, IsBoxSaleMode);
        }

        /// <summary>
        /// The member tier uses the combo's member price when it is positive; wholesale and retail
        /// both use the selling price.
        /// </summary>
        private decimal ComboPriceFor(CachedCombo combo)
        {
            return PriceTierIndex == 1 && combo.MemberPrice > 0m
                ? combo.MemberPrice
                : combo.SellingPrice;
        }

        /// <summary>
        /// Starts from the combo's stored set count and lowers it to what each component's cached
        /// stock can cover. For example, 10 stored sets, component A with stock 7 needing 2 (3
        /// sets) and component B with stock 5 needing 1 (5 sets) give 3 sets.
        /// </summary>
        private int AvailableSetsFor(CachedCombo combo)
        {
            var available = combo.AvailableSets;
            foreach (var component in combo.Components)
            {
                var goods = _cachedGoods.FirstOrDefault(item => string.Equals(item.GoodsId, component.GoodsId, StringComparison.Ordinal));
                // Components missing from the cache, or with a non-positive quantity, do not limit
                // the result.
                if (goods == null || component.Quantity <= 0) continue;
                available = Math.Min(available, Math.Max(0, (int)Math.Floor(goods.Stock / component.Quantity)));
            }
            return Math.Max(0, available);
        }

        /// <summary>
        /// Adds the quantity on the matching cart line (same goods, same box flag and, for boxes,
        /// same box size) to the requested quantity and compares the total with stock. Box sales
        /// allow whole boxes only, and none when the box size is 1 or less. For example, stock 25
        /// with 12 per box allows 2 boxes, so with 2 already in the cart another box is refused
        /// with 0 left.
        /// </summary>
        private bool CanAddWithinStock(CachedGoods goods, bool isBoxSale, int boxQty, decimal requestedQuantity)
        {
            var existing = _cart.Lines.FirstOrDefault(line => string.Equals(line.GoodsId, goods.GoodsId, StringComparison.Ordinal) && line.IsBoxSale == isBoxSale && (!isBoxSale || line.BoxQty == boxQty));
            var existingQuantity = existing == null ? 0m : existing.Quantity;
            var availableQuantity = isBoxSale ? boxQty > 1 ? Math.Floor(goods.Stock / boxQty) : 0m : goods.Stock;
            if (existingQuantity + requestedQuantity <= availableQuantity) return true;
            StatusText = "库存不足：" + goods.Name + "，当前可售 " + Math.Max(0m, availableQuantity - existingQuantity).ToString("0.###") + (isBoxSale ? " 箱" : " " + goods.Unit);
            return false;
        }

        /// <summary>
        /// Falls back to the selling price when the label's price for the current tier is zero or
        /// below.
        /// </summary>
        private decimal ScalePriceFor(ScaleBarcodeResolution scale)
        {
            if (PriceTierIndex == 1 && scale.MemberPrice > 0m) return scale.MemberPrice;
            if (PriceTierIndex == 2 && scale.WholesalePrice > 0m) return scale.WholesalePrice;
            return scale.SellingPrice;
        }

        /// <summary>
        /// Every addition passes through here, which invalidates the client order id and rebuilds
        /// Lines and the totals.
        /// </summary>
        private void AddLine(string goodsId, string name, decimal quantity, decimal unitPrice, bool isBoxSale, int boxQty, string comboId = null, string imageUrl = null)
        {
            _cart.Add(new CartAddRequest(goodsId, name, quantity, Money.FromDecimal(unitPrice), isBoxSale, boxQty, comboId, imageUrl));
            _clientOrderId = null;
            RefreshLines();
        }

        /// <summary>
        /// Rebuilds the bound collection from the cart on every change instead of patching it, then
        /// refreshes the commands and recalculates. The totals come from _cart.Lines, not from
        /// these view models.
        /// </summary>
        private void RefreshLines()
        {
            Lines.Clear();
            foreach (var line in _cart.Lines)
            {
                Lines.Add(new CashierLineViewModel(line));
            }
            ((AsyncRelayCommand)CashCheckoutCommand).RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanCheckout));
            OnPropertyChanged(nameof(CanHoldOrder));
            Recalculate();
        }

        /// <summary>
        /// Stores the requested Discount and RoundOff rather than the applied amounts, so clamping
        /// is redone on restore. Unit prices are stored as charged, not re-quoted.
        /// </summary>
        private HeldOrderSnapshot CaptureHeldOrderSnapshot()
        {
            return new HeldOrderSnapshot
            {
                PriceTierIndex = PriceTierIndex,
                IsBoxSaleMode = IsBoxSaleMode,
                Discount = Discount,
                RoundOff = RoundOff,
                CustomerId = SelectedCustomerId,
                CustomerName = SelectedCustomerName,
                CustomerPhone = SelectedCustomerPhone,
                CreditBalance = SelectedCreditBalance,
                CreditLimit = SelectedCreditLimit,
                MemberDiscountRate = _memberDiscountRate,
                MemberLevel = _selectedMemberLevel,
                ClientOrderId = _clientOrderId,
                Lines = Lines.Select(line => new HeldOrderSnapshotLine
                {
                    GoodsId = line.GoodsId,
                    ComboId = line.ComboId,
                    Name = line.Name,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    IsBoxSale = line.IsBoxSale,
                    BoxQty = line.BoxQty,
                    ImageUrl = line.ImageUrl
                }).ToList()
            };
        }

        /// <summary>
        /// Lines go into the cart first so the setters below recalculate over them. Fields are then
        /// reset directly, and the snapshot values are applied through the setters, which reapply
        /// the permission rules. Customer fields, member rate and client order id are written after
        /// the setters, because the tier and discount setters reset the rate and null the client
        /// order id.
        /// </summary>
        private void RestoreHeldOrderSnapshot(HeldOrderSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Lines == null || snapshot.Lines.Count == 0)
                throw new InvalidOperationException("挂单内容为空或已损坏。");

            _cart.Clear();
            foreach (var line in snapshot.Lines)
            {
                // Combo lines pass this check because AddCombo also stores the combo id as the
                // goods id.
                if (line == null || string.IsNullOrWhiteSpace(line.GoodsId))
                    throw new InvalidOperationException("挂单商品明细已损坏。");
                _cart.Add(new CartAddRequest(line.GoodsId, line.Name, line.Quantity, Money.FromDecimal(line.UnitPrice), line.IsBoxSale, line.BoxQty, line.ComboId, line.ImageUrl));
            }
            _selectedCustomerId = string.Empty;
            _selectedCustomerName = string.Empty;
            _selectedCustomerPhone = string.Empty;
            _selectedMemberLevel = string.Empty;
            _selectedCreditBalance = 0m;
            _selectedCreditLimit = 0m;
            _memberDiscountRate = 1m;
            _priceTierIndex = 0;
            _isBoxSaleMode = false;
            _discount = 0m;
            _roundOff = 0m;
            IsBoxSaleMode = snapshot.IsBoxSaleMode;
            PriceTierIndex = snapshot.PriceTierIndex;
            Discount = snapshot.Discount;
            RoundOff = snapshot.RoundOff;
            _selectedCustomerId = snapshot.CustomerId ?? string.Empty;
            _selectedCustomerName = snapshot.CustomerName ?? string.Empty;
            _selectedCustomerPhone = snapshot.CustomerPhone ?? string.Empty;
            _selectedMemberLevel = snapshot.MemberLevel ?? string.Empty;
            // A stored rate of 0 or below is treated as no member discount.
            _memberDiscountRate = snapshot.MemberDiscountRate > 0m ? snapshot.MemberDiscountRate : 1m;
            _selectedCreditBalance = snapshot.CreditBalance;
            _selectedCreditLimit = snapshot.CreditLimit;
            _clientOrderId = snapshot.ClientOrderId;
            OnPropertyChanged(nameof(SelectedCustomerId));
            OnPropertyChanged(nameof(SelectedCustomerName));
            OnPropertyChanged(nameof(SelectedCustomerPhone));
            OnPropertyChanged(nameof(CustomerLabel));
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(SelectedCreditLimit));
            OnPropertyChanged(nameof(CanOfferCredit));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
            RefreshLines();
        }

        /// <summary>
        /// Writes the backing fields directly, so no setter recalculates or reports status midway.
        /// It then raises the notifications itself and finishes with RefreshLines, which
        /// recalculates the now empty cart to zero.
        /// </summary>
        private void ResetTransactionalState()
        {
            _cart.Clear();
            _clientOrderId = null;
            _selectedCustomerId = string.Empty;
            _selectedCustomerName = string.Empty;
            _selectedCustomerPhone = string.Empty;
            _selectedMemberLevel = string.Empty;
            _selectedCreditBalance = 0m;
            _selectedCreditLimit = 0m;
            _memberDiscountRate = 1m;
            _memberDiscountAmount = 0m;
            _priceTierIndex = 0;
            _isBoxSaleMode = false;
            _discount = 0m;
            _roundOff = 0m;
            OnPropertyChanged(nameof(IsBoxSaleMode));
            OnPropertyChanged(nameof(PriceTierIndex));
            OnPropertyChanged(nameof(Discount));
            OnPropertyChanged(nameof(RoundOff));
            OnPropertyChanged(nameof(SelectedCustomerId));
            OnPropertyChanged(nameof(SelectedCustomerName));
            OnPropertyChanged(nameof(SelectedCustomerPhone));
            OnPropertyChanged(nameof(CustomerLabel));
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(SelectedCreditLimit));
            OnPropertyChanged(nameof(CanOfferCredit));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
            RefreshLines();
        }

        /// <summary>
        /// Any repository failure shows 0 instead of throwing.
        /// </summary>
        private void RefreshHeldOrderCount()
        {
            if (!_access.CanSuspendOrder || _heldOrderRepository == null)
            {
                HeldOrderCount = 0;
                return;
            }
            try
            {
                HeldOrderCount = _heldOrderRepository.GetAll(_merchantId, _employeeId, 200).Count;
            }
            catch
            {
                HeldOrderCount = 0;
            }
        }

        /// <summary>
        /// Blank values become null and all others are trimmed, so optional request fields are sent
        /// as null rather than as empty text.
        /// </summary>
        private static string EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Tries order_no, then order_number, then id, and returns the first one that is present,
        /// not JSON null and not blank. A response with none of them gives an empty string, which
        /// callers show as a generic created message.
        /// </summary>
        private static string OrderNumber(JObject order)
        {
            if (order == null) return string.Empty;
            foreach (var key in new[] { "order_no", "order_number", "id" })
            {
                var value = order[key];
                if (value != null && value.Type != JTokenType.Null)
                {
                    var text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Transport failures count as retryable: HttpRequestException, WebException, and
        /// TaskCanceledException, which covers HTTP timeouts. So do API errors with status 500 or
        /// above; 4xx errors do not. An AggregateException qualifies only if all its inner
        /// exceptions do, and any other exception is judged by its inner exception. For example, an
        /// InvalidOperationException wrapping an HttpRequestException is retryable.
        /// </summary>
        private static bool IsRetryableConnectionFailure(Exception error)
        {
            if (error == null) return false;
            if (error is System.Net.Http.HttpRequestException ||
                error is TaskCanceledException ||
                error is System.Net.WebException)
            {
                return true;
            }
            if (error is DraviDexApiException api)
            {
                return (int)api.StatusCode >= 500;
            }
            if (error is AggregateException aggregate)
            {
                return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsRetryableConnectionFailure);
            }
            return error.InnerException != null && IsRetryableConnectionFailure(error.InnerException);
        }

        /// <summary>
        /// Reads the cart and totals, so it must run before the cart is cleared. The customer field
        /// holds the price tier name, not the customer's name. The order number falls back to the
        /// client order id, and cash received defaults to 0 when not given.
        /// </summary>
        private ReceiptPrintData BuildReceipt(string orderNumber, string paymentMethod, decimal? cashReceived = null, decimal cashChange = 0m)
        {
            return new ReceiptPrintData
            {
                CompanyName = string.IsNullOrWhiteSpace(_shopName) ? "DRAVIDEX Windows Lite" : _shopName,
                CompanyPhone = CompanyPhone,
                CompanyAddress = CompanyAddress,
                OrderNumber = string.IsNullOrWhiteSpace(orderNumber) ? _clientOrderId : orderNumber,
                DateTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                CustomerName = PriceTierName,
                PaymentMethod = paymentMethod,
                Subtotal = GrossTotal,
                Discount = EffectiveDiscount + MemberDiscount,
                RoundOff = EffectiveRoundOff,
                Total = NetTotal,
                CashReceived = cashReceived ?? 0m,
                CashChange = cashChange,
                Items = Lines.Select(line => new ReceiptPrintLine(line.Name, line.Quantity.ToString("0.###") + (line.IsCombo ? "套" : line.IsBoxSale ? "箱" : string.Empty), line.UnitPrice, line.Subtotal, ReceiptLineDetails(line))).ToList()
            };
        }

        /// <summary>
        /// Combo lines list their components. Box lines get a per-box breakdown using the cached
        /// unit, or the default unit word when the goods is not cached. Other lines get nothing.
        /// </summary>
        private string ReceiptLineDetails(CashierLineViewModel line)
        {
            if (line == null) return string.Empty;
            if (line.IsCombo) return ComboDetails(line);
            if (!line.IsBoxSale) return string.Empty;
            var goods = _cachedGoods.FirstOrDefault(item => string.Equals(item.GoodsId, line.GoodsId, StringComparison.Ordinal));
            return ReceiptPrintLine.BuildBoxDetails(line.UnitPrice, line.BoxQty, goods == null ? "件" : goods.Unit);
        }

        private string ComboDetails(CashierLineViewModel line)
        {
            if (line == null || !line.IsCombo) return string.Empty;
            var combo = _cachedCombos.FirstOrDefault(item => string.Equals(item.ComboId, line.ComboId, StringComparison.Ordinal));
            return combo == null ? string.Empty : combo.ComponentsText;
        }

        /// <summary>
        /// Printing happens after the sale is complete, so every failure only appends a note to
        /// StatusText and never undoes the order. A successful result that wrote no bytes adds
        /// nothing.
        /// </summary>
        private void PrintAfterCheckout(ReceiptPrintData receipt)
        {
            if (_printReceipt == null) return;
            try
            {
                var result = _printReceipt(receipt);
                if (result == null || !result.Success)
                {
                    StatusText += "；订单已完成，但小票未打印：" + (result == null ? "打印服务不可用" : result.Error);
                }
                else if (result.BytesWritten > 0)
                {
                    StatusText += "；小票已发送打印";
                }
            }
            catch (Exception error)
            {
                StatusText += "；订单已完成，但小票打印异常：" + error.Message;
            }
        }

        /// <summary>
        /// Reads Lines, NetTotal and the customer fields at call time, so it must run before the
        /// cart is cleared. Customer name and phone are left blank for retail, and the status is
        /// synced or pending depending on the checkout path.
        /// </summary>
        private void RecordSale(string clientOrderId, string orderNumber, string status, string paymentMethod)
        {
            if (_recordSale == null) return;
            _recordSale(new LocalSaleRecord(
                _merchantId,
                clientOrderId,
                orderNumber,
                DateTime.Now,
                NetTotal,
                EffectiveDiscount + MemberDiscount,
                EffectiveRoundOff,
                paymentMethod,
                status,
                Lines.Count,
                BuildLocalSaleDetails(),
                PriceTierIndex == 0 ? string.Empty : _selectedCustomerName,
                PriceTierIndex == 0 ? string.Empty : _selectedCustomerPhone,
                PriceTierIndex == 2 ? "wholesale" : PriceTierIndex == 1 ? "member" : "retail"));
        }

        /// <summary>
        /// Writes one text line per cart item with name, quantity, unit word and subtotal, followed
        /// by an indented box breakdown for box lines.
        /// </summary>
        private string BuildLocalSaleDetails()
        {
            return string.Join(Environment.NewLine, Lines.Select(line => line.Name + " × " + line.Quantity.ToString("0.###") + (line.IsCombo ? " 套" : line.IsBoxSale ? " 箱" : string.Empty) + "  ￥" + line.Subtotal.ToString("0.00") + BoxSaleDetailBlock(line)));
        }

        private string BoxSaleDetailBlock(CashierLineViewModel line)
        {
            if (line == null || !line.IsBoxSale) return string.Empty;
            var goods = _cachedGoods.FirstOrDefault(item => string.Equals(item.GoodsId, line.GoodsId, StringComparison.Ordinal));
            var detail = ReceiptPrintLine.BuildBoxDetails(line.UnitPrice, line.BoxQty, goods == null ? "件" : goods.Unit);
            return string.IsNullOrWhiteSpace(detail) ? string.Empty : Environment.NewLine + "  " + detail;
        }

        /// <summary>
        /// Deducts sold quantities from the local cache, so stock checks see them before the next
        /// sync; the whole step is skipped in test mode. Combos deduct each component's quantity
        /// times the sets sold, plus the combo's own set count rounded up. Ordinary lines deduct
        /// quantity times BoxQty, so 2 boxes of 12 remove 24 units and 0.35 kg of a weighed item
        /// removes 0.35. Quick-sale lines touch no stock.
        /// </summary>
        private void CommitLocalStock()
        {
            if (_isTestModeActive()) return;
            foreach (var line in Lines.ToList())
            {
                try
                {
                    if (line.IsCombo)
                    {
                        // A combo that is no longer in the cache deducts nothing.
                        var combo = _cachedCombos.FirstOrDefault(item => string.Equals(item.ComboId, line.ComboId, StringComparison.Ordinal));
                        if (combo != null)
                        {
                            foreach (var component in combo.Components)
                            {
                                _repository.DecreaseStock(_merchantId, component.GoodsId, component.Quantity * line.Quantity);
                            }
                            if (_comboRepository != null && line.ComboId != null)
                            {
                                _comboRepository.DecreaseAvailableSets(_merchantId, line.ComboId, (int)Math.Ceiling(line.Quantity));
                            }
                        }
                        continue;
                    }
                    if (line.IsQuickSale) continue;
                    _repository.DecreaseStock(_merchantId, line.GoodsId, line.Quantity * line.BoxQty);
                }
                catch
                {
                    // 单商品缺失不阻断本地销量写入与云端同步。
                }
            }
            // Reloading refreshes search results and category counts with the new stock. Failures
            // here are ignored, like the per-line ones above.
            try
            {
                ReloadCachedGoods();
                ReloadCachedCombos();
            }
            catch
            {
            }
        }

        private void ReloadCachedGoods()
        {
            // Categories are rebuilt after both goods and combo loads, because the top-level list
            // depends on the goods and on the combo count.
            _cachedGoods = _repository.GetAll(_merchantId);
            RebuildCategories();
            SearchCached();
        }

        private void ReloadCachedCombos()
        {
            // Without a combo repository the combo list is empty, which also leaves the combo
            // category count at zero.
            _cachedCombos = _comboRepository == null ? new CachedCombo[0] : _comboRepository.GetAll(_merchantId);
            Combos.Clear();
            foreach (var combo in _cachedCombos)
            {
                Combos.Add(combo);
            }
            RebuildCategories();
            SearchCached();
        }

        /// <summary>
        /// Keeps the current top selection only if it still exists in the new list; otherwise it
        /// falls back to all. The flag shields the setter from writes made while the list is
        /// cleared and refilled, and the secondary list is then rebuilt for the kept selection.
        /// </summary>
        private void RebuildCategories()
        {
            var selected = SelectedTopCategoryId;
            var categories = CategoryFilterOption.Build(_cachedGoods, _cachedCombos.Count);
            _refreshingCategories = true;
            Categories.Clear();
            foreach (var category in categories)
            {
                Categories.Add(category);
            }
            _selectedTopCategoryId = string.IsNullOrEmpty(selected) || Categories.Any(option => option.Id == selected)
                ? selected
                : string.Empty;
            _refreshingCategories = false;
            RebuildSecondaryCategories();
            OnPropertyChanged(nameof(SelectedTopCategoryId));
            OnPropertyChanged(nameof(IsComboCategorySelected));
            OnPropertyChanged(nameof(IsAllCategoriesSelected));
        }

        /// <summary>
        /// Builds no secondary options for all or for the combo category. Otherwise the options
        /// come from the goods under the selected top category, and the previous secondary choice
        /// survives only if it is still among them.
        /// </summary>
        private void RebuildSecondaryCategories()
        {
            var selected = SelectedSecondaryCategoryId;
            SecondaryCategories.Clear();
            if (string.IsNullOrWhiteSpace(SelectedTopCategoryId) || IsComboCategorySelected)
            {
                _selectedSecondaryCategoryId = string.Empty;
                OnPropertyChanged(nameof(SelectedSecondaryCategoryId));
                OnPropertyChanged(nameof(HasSecondaryCategories));
                return;
            }
            foreach (var category in CategoryFilterOption.BuildSecondary(_cachedGoods, SelectedTopCategoryId))
            {
                SecondaryCategories.Add(category);
            }
            _selectedSecondaryCategoryId = !string.IsNullOrEmpty(selected) && SecondaryCategories.Any(option => option.Id == selected)
                ? selected
                : string.Empty;
            OnPropertyChanged(nameof(SelectedSecondaryCategoryId));
            OnPropertyChanged(nameof(HasSecondaryCategories));
        }

        private void Recalculate()
        {
            var lines = _cart.Lines;
            var quickSaleTotal = lines.Where(line => line.IsQuickSale).Sum(line => line.Gross.Amount);
            var ordinarySubtotal = lines.Where(line => !line.IsQuickSale).Sum(line => line.Gross.Amount);
            // Manual discount and round-off apply only to ordinary lines. The discount is capped
            // at their subtotal, and the round-off at what remains after it.
            _appliedDiscount = Math.Min(Math.Max(0m, Discount), ordinarySubtotal);
            var remainingAfterDiscount = Math.Max(0m, ordinarySubtotal - _appliedDiscount);
            _appliedRoundOff = Math.Min(Math.Max(0m, RoundOff), remainingAfterDiscount);
            var grossSubtotal = ordinarySubtotal;
            // The member discount is computed on the ordinary subtotal before manual adjustments,
            // rounded to cents with midpoints away from zero.
            var memberDiscount = _memberDiscountRate > 0m && _memberDiscountRate < 1m
                ? decimal.Round(grossSubtotal * (1m - _memberDiscountRate), 2, MidpointRounding.AwayFromZero)
                : 0m;
            GrossTotal = ordinarySubtotal + quickSaleTotal;
            MemberDiscount = Math.Max(0m, memberDiscount);
            // Clamped at zero, because the member discount is not reduced when discount and
            // round-off already use up the ordinary subtotal.
            NetTotal = Math.Max(0m, grossSubtotal - _appliedDiscount - _appliedRoundOff - MemberDiscount + quickSaleTotal);
            OnPropertyChanged(nameof(EffectiveDiscount));
            OnPropertyChanged(nameof(EffectiveRoundOff));
            NotifyOrderAdjustment();
        }

        /// <summary>
        /// Returns the candidate only when an option has exactly that id; a null or unmatched
        /// candidate gives an empty string, meaning no filter.
        /// </summary>
        private static string FindExistingCategoryId(IEnumerable<CategoryFilterOption> categories, string candidate)
        {
            var normalized = candidate ?? string.Empty;
            var exists = categories.Any(option => string.Equals(option.Id, normalized, StringComparison.Ordinal));
            return exists ? normalized : string.Empty;
        }
    }
}
