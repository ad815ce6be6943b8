/*
 * Runs the cashier screen. A PosCart holds the sale, and its lines are mirrored into the bindable
 * Lines collection together with gross and net totals. Goods enter the cart by ordinary barcode
 * scan, scale-label scan, a pick from the cached goods list, or a weighed entry. Each is priced by
 * GoodsPricingPolicy using the current price tier and box-sale mode, and most entry paths are
 * checked against cached stock. Cash, WeChat payment-code and cash-plus-credit checkouts all build
 * a SalesOrderCreateRequest whose client order id lasts until the cart or pricing changes, then
 * send it through injected delegates. On success they decrement cached stock, record the sale,
 * clear the cart and print a receipt; cash falls back to a local queue on connection failures, and
 * WeChat refunds when order creation fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Core;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scanning;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    /// <summary>
    /// Every cart mutation, pricing change and customer change goes through this class, so it also
    /// owns resetting the client order id and raising the derived-property notifications the view
    /// binds to.
    /// </summary>
    public sealed class CashierViewModel : ObservableObject
    {
        /// <summary>
        /// PushCustomerTimeline trims CustomerTimeline to this many entries, dropping the oldest
        /// first.
        /// </summary>
        private const int CustomerTimelineLimit = 6;
        private readonly string _merchantId;
        private readonly GoodsCacheRepository _repository;
        private readonly Func<string, Task<ScaleBarcodeResolution>> _scaleResolver;
        /// <summary>
        /// Product sync delegate; the constructor substitutes one that completes with 0 when none
        /// is supplied.
        /// </summary>
        private readonly Func<Task<int>> _syncProducts;
        /// <summary>
        /// When this is null every checkout path returns early and CashCheckoutCommand stays
        /// disabled.
        /// </summary>
        private readonly Func<SalesOrderCreateRequest, Task<JObject>> _createOrder;
        /// <summary>
        /// Used only by CheckoutCashAsync, to store a cash order locally when submission fails with
        /// a retryable connection error.
        /// </summary>
        private readonly Func<SalesOrderCreateRequest, Task> _enqueueOrder;
        private readonly Func<ReceiptPrintData, RawPrinterResult> _printReceipt;
        private readonly Action<LocalSaleRecord> _recordSale;
        /// <summary>
        /// Called with the payment code, the amount, a short goods description and the client order
        /// id.
        /// </summary>
        private readonly Func<string, decimal, string, string, Task<WeChatCodePayResult>> _wechatCodePay;
        private readonly Func<string, Task<WeChatCodePayResult>> _wechatQuery;
        private readonly Func<string, decimal, Task<bool>> _wechatRefund;
        private readonly PosFeatureAccess _access;
        /// <summary>
        /// Mirrors _access.CanUseCredit, so a supplied access object overrides the creditPermission
        /// constructor argument.
        /// </summary>
        private readonly bool _creditPermission;
        private readonly string _employeeId;
        private readonly string _employeeName;
        private readonly string _warehouseId;
        private readonly string _shopName;
        /// <summary>
        /// The cart is the source of truth for lines; Lines is rebuilt from it by RefreshLines
        /// after every change.
        /// </summary>
        private readonly PosCart _cart = new PosCart();
        private string _productSearchText = string.Empty;
        private string _scanText = string.Empty;
        private string _statusText = "等待扫码或输入条码";
        private decimal _discount;
        private decimal _roundOff;
        private bool _isBusy;
        private bool _isSyncing;
        private decimal _grossTotal;
        private decimal _netTotal;
        private bool _isBoxSaleMode;
        private int _priceTierIndex;
        private bool _isSubmitting;
        /// <summary>
        /// Null whenever the cart, discount, round-off, box mode, tier or customer changes;
        /// BuildOrderRequest creates it lazily, so a retried submission of an unchanged cart reuses
        /// the same id.
        /// </summary>
        private string _clientOrderId;
        private string _selectedCustomerId = string.Empty;
        private string _selectedCustomerName = string.Empty;
        private string _selectedCustomerPhone = string.Empty;
        private decimal _selectedCreditBalance;
        private decimal _selectedCreditLimit;
        /// <summary>
        /// Captured once when the view model is constructed and exposed through ShiftStartedAt.
        /// </summary>
        private readonly DateTime _shiftStartedAt = DateTime.Now;

        /// <summary>
        /// merchantId, repository and scaleResolver are required; every other delegate is optional
        /// and disables its feature when null, apart from syncProducts, which gets a no-op default.
        /// </summary>
        public CashierViewModel(string merchantId, GoodsCacheRepository repository, Func<string, Task<ScaleBarcodeResolution>> scaleResolver, Func<Task<int>> syncProducts = null, Func<SalesOrderCreateRequest, Task<JObject>> createOrder = null, Func<SalesOrderCreateRequest, Task> enqueueOrder = null, string employeeId = "", string employeeName = "", string warehouseId = "", string shopName = "", Func<ReceiptPrintData, RawPrinterResult> printReceipt = null, Action<LocalSaleRecord> recordSale = null, Func<string, decimal, string, string, Task<WeChatCodePayResult>> wechatCodePay = null, Func<string, Task<WeChatCodePayResult>> wechatQuery = null, Func<string, decimal, Task<bool>> wechatRefund = null, bool creditPermission = false, PosFeatureAccess access = null)
        {
            if (string.IsNullOrWhiteSpace(merchantId)) throw new ArgumentException("Merchant id is required.", nameof(merchantId));
            _merchantId = merchantId;
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _scaleResolver = scaleResolver ?? throw new ArgumentNullException(nameof(scaleResolver));
            _syncProducts = syncProducts ?? (() => Task.FromResult(0));
            _createOrder = createOrder;
            _enqueueOrder = enqueueOrder;
            _printReceipt = printReceipt;
            _recordSale = recordSale;
            _wechatCodePay = wechatCodePay;
            _wechatQuery = wechatQuery;
            _wechatRefund = wechatRefund;
            // Without an access object, one is built with every argument true except the one given
            // creditPermission.
            _access = access ?? new PosFeatureAccess(true, true, true, true, true, creditPermission, true, true, true);
            _creditPermission = _access.CanUseCredit;
            _employeeId = employeeId ?? string.Empty;
            _employeeName = employeeName ?? string.Empty;
            _warehouseId = warehouseId ?? string.Empty;
            _shopName = shopName ?? string.Empty;
            Lines = new ObservableCollection<CashierLineViewModel>();
            SearchResults = new ObservableCollection<CachedGoods>();
            CustomerTimeline = new ObservableCollection<CustomerTimelineEntry>();
            // Seeds the customer-facing timeline before any goods are added.
            PushCustomerTimeline("欢迎选购", "扫码或选择商品加入购物车");
            // The CanExecute lambdas read IsBusy, IsSyncing and IsSubmitting, whose setters call
            // RaiseCanExecuteChanged so buttons re-enable when an operation ends.
            ScanCommand = new AsyncRelayCommand(SubmitScanAsync, () => !IsBusy);
            SyncCommand = new AsyncRelayCommand(SyncProductsAsync, () => !IsSyncing);
            ClearCommand = new RelayCommand(ClearCart);
            // Unlike CanCheckout, this CanExecute does not include CanUseCash; CheckoutCashAsync
            // checks it itself and reports a status message.
            CashCheckoutCommand = new AsyncRelayCommand(CheckoutCashAsync, () => !IsSubmitting && _createOrder != null && Lines.Count > 0);
            // Fills SearchResults from the cache straight away, with an empty search text.
            SearchCached();
        }

        public ObservableCollection<CashierLineViewModel> Lines { get; }
        public ObservableCollection<CachedGoods> SearchResults { get; }
        public ObservableCollection<CustomerTimelineEntry> CustomerTimeline { get; }
        /// <summary>
        /// Newest entry goes to index 0; with the limit of 6, the seventh push removes the entry at
        /// the end.
        /// </summary>
        public void PushCustomerTimeline(string title, string detail, decimal? amount = null)
        {
            CustomerTimeline.Insert(0, new CustomerTimelineEntry(title, detail, amount));
            while (CustomerTimeline.Count > CustomerTimelineLimit) CustomerTimeline.RemoveAt(CustomerTimeline.Count - 1);
        }

        /// <summary>
        /// SearchCached runs only when the text actually changes, because SetProperty returns false
        /// for an equal value.
        /// </summary>
        public string ProductSearchText { get { return _productSearchText; } set { if (SetProperty(ref _productSearchText, value)) SearchCached(); } }
        public string ScanText { get { return _scanText; } set { SetProperty(ref _scanText, value); } }
        public string StatusText { get { return _statusText; } private set { SetProperty(ref _statusText, value); } }
        public bool IsBusy { get { return _isBusy; } private set { if (SetProperty(ref _isBusy, value)) ((AsyncRelayCommand)ScanCommand).RaiseCanExecuteChanged(); } }
        public bool IsSyncing { get { return _isSyncing; } private set { if (SetProperty(ref _isSyncing, value)) ((AsyncRelayCommand)SyncCommand).RaiseCanExecuteChanged(); } }
        /// <summary>
        /// Values are forced to 0 when discounts are not permitted or the input is not positive,
        /// e.g. -5 or 3 without permission both store 0; a real change clears the client order id
        /// and recomputes totals.
        /// </summary>
        public decimal Discount { get { return _discount; } set { var normalized = CanUseDiscount && value > 0m ? value : 0m; if (SetProperty(ref _discount, normalized)) { _clientOrderId = null; Recalculate(); } } }
        /// <summary>
        /// Same normalization as Discount, so a negative round-off is stored as 0.
        /// </summary>
        public decimal RoundOff { get { return _roundOff; } set { var normalized = CanUseDiscount && value > 0m ? value : 0m; if (SetProperty(ref _roundOff, normalized)) { _clientOrderId = null; Recalculate(); } } }
        public decimal GrossTotal { get { return _grossTotal; } private set { SetProperty(ref _grossTotal, value); } }
        public decimal NetTotal { get { return _netTotal; } private set { SetProperty(ref _netTotal, value); } }

        /// <summary>
        /// Switching on without box-sale permission is turned back to false. The mode affects only
        /// goods added later, because existing lines keep the price quoted when they were added.
        /// </summary>
        public bool IsBoxSaleMode { get { return _isBoxSaleMode; } set { if (value && !CanUseBoxSale) value = false; if (SetProperty(ref _isBoxSaleMode, value)) { _clientOrderId = null; StatusText = value ? "箱售模式已开启" : "箱售模式已关闭"; } } }

        /// <summary>0=零售价，1=会员价，2=批发价</summary>
        public int PriceTierIndex { get { return _priceTierIndex; } set { var normalized = value < 0 || value > 2 ? 0 : value; if (normalized == 2 && !CanUseWholesale) normalized = 0; if (SetProperty(ref _priceTierIndex, normalized)) { if (normalized != 2 && (!string.IsNullOrEmpty(_selectedCustomerId) || !string.IsNullOrEmpty(_selectedCustomerName))) { _selectedCustomerId = string.Empty; _selectedCustomerName = string.Empty; _selectedCustomerPhone = string.Empty; _selectedCreditBalance = 0m; _selectedCreditLimit = 0m; OnPropertyChanged(nameof(SelectedCustomerId)); OnPropertyChanged(nameof(SelectedCustomerName)); OnPropertyChanged(nameof(SelectedCustomerPhone)); OnPropertyChanged(nameof(CustomerLabel)); OnPropertyChanged(nameof(SelectedCreditBalance)); OnPropertyChanged(nameof(SelectedCreditLimit)); OnPropertyChanged(nameof(CanOfferCredit)); OnPropertyChanged(nameof(CreditLabel)); NotifyCreditState(); } _clientOrderId = null; StatusText = "价格类型：" + PriceTierName; } } }

        /// <summary>当前价格类型的中文名称</summary>
        public string PriceTierName { get { return PriceTierIndex == 1 ? "会员客户" : PriceTierIndex == 2 ? "批发客户" : "零售客户"; } }

        /// <summary>
        /// The receipt header in BuildReceipt uses the same fallback name.
        /// </summary>
        public string ShopName { get { return string.IsNullOrWhiteSpace(_shopName) ? "DRAVIDEX" : _shopName; } }
        public DateTime ShiftStartedAt { get { return _shiftStartedAt; } }
        public string SelectedCustomerId { get { return _selectedCustomerId; } }
        public string SelectedCustomerName { get { return _selectedCustomerName; } }
        public string SelectedCustomerPhone { get { return _selectedCustomerPhone; } }
        /// <summary>
        /// Whether the label shows retail or a customer depends on the id alone; the phone is
        /// appended only when present.
        /// </summary>
        public string CustomerLabel { get { return string.IsNullOrWhiteSpace(SelectedCustomerId) ? "客户：零售" : "客户：" + SelectedCustomerName + (string.IsNullOrWhiteSpace(SelectedCustomerPhone) ? string.Empty : "  " + SelectedCustomerPhone); } }
        public decimal SelectedCreditBalance { get { return _selectedCreditBalance; } }
        public decimal SelectedCreditLimit { get { return _selectedCreditLimit; } }
        /// <summary>
        /// SelectedCreditBalance is the customer's remaining available credit, so credit can be
        /// offered only while it is above zero.
        /// </summary>
        public bool CanOfferCredit { get { return _creditPermission && !string.IsNullOrWhiteSpace(SelectedCustomerId) && SelectedCreditBalance > 0m; } }
        public string CreditLabel { get { return CanOfferCredit ? "可赊账：￥" + SelectedCreditBalance.ToString("0.00") + " / 额度 ￥" + SelectedCreditLimit.ToString("0.00") : "未选择可赊账的批发客户"; } }

        /// <summary>
        /// Amount already owed: limit minus available balance, floored at 0; e.g. limit 1000 and
        /// balance 350 give 650.
        /// </summary>
        public decimal OutstandingCredit { get { return Math.Max(0m, SelectedCreditLimit - SelectedCreditBalance); } }
        public bool CanRepayCredit { get { return _creditPermission && !string.IsNullOrWhiteSpace(SelectedCustomerId) && OutstandingCredit > 0m; } }
        public string OutstandingCreditLabel { get { return "欠款：￥" + OutstandingCredit.ToString("0.00"); } }

        /// <summary>
        /// These flags read straight from _access and never change for the lifetime of the view
        /// model.
        /// </summary>
        public bool CanUseCash { get { return _access.CanUseCash; } }
        public bool CanUseWholesale { get { return _access.CanWholesale; } }
        public bool CanUseBoxSale { get { return _access.CanBoxSale; } }
        public bool CanUseDiscount { get { return _access.CanDiscount; } }
        public bool CanUseWechatPay { get { return _access.CanUseWechatPay; } }
        public bool CanManagePrinter { get { return _access.CanManagePrinter; } }
        public bool CanManageScale { get { return _access.CanManageScale; } }
        public bool CanProcessReturns { get { return _access.CanProcessReturns; } }

        public ICommand ScanCommand { get; }
        public ICommand SyncCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand CashCheckoutCommand { get; }
        /// <summary>
        /// Changing the flag refreshes both the cash command and CanCheckout, since both depend on
        /// it.
        /// </summary>
        public bool IsSubmitting { get { return _isSubmitting; } private set { if (SetProperty(ref _isSubmitting, value)) { ((AsyncRelayCommand)CashCheckoutCommand).RaiseCanExecuteChanged(); OnPropertyChanged(nameof(CanCheckout)); } } }
        /// <summary>
        /// Combines the cash permission with the same conditions as CashCheckoutCommand's
        /// CanExecute.
        /// </summary>
        public bool CanCheckout { get { return CanUseCash && !IsSubmitting && _createOrder != null && Lines.Count > 0; } }

        /// <summary>
        /// Case-insensitive substring match on name or barcode; an empty search lists the whole
        /// cache. Only the first 100 matches are shown, in repository order.
        /// </summary>
        public void SearchCached()
        {
            var search = (ProductSearchText ?? string.Empty).Trim();
            var items = _repository.GetAll(_merchantId);
            if (!string.IsNullOrEmpty(search)) items = items.Where(item => item.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || item.Barcode.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            SearchResults.Clear();
            foreach (var item in items.Take(100)) SearchResults.Add(item);
        }

        /// <summary>
        /// A second call while a sync is running returns immediately; on failure the existing cache
        /// stays in use and only the status text reports the error.
        /// </summary>
        public async Task SyncProductsAsync()
        {
            if (IsSyncing) return;
            IsSyncing = true; StatusText = "正在同步商品...";
            try
            {
                var count = await _syncProducts();
                // Re-runs the current search so results reflect the freshly synced cache.
                SearchCached(); StatusText = "商品同步完成，共 " + count + " 个。";
            }
            catch (Exception exception) { StatusText = "商品同步失败，继续使用本地缓存：" + exception.Message; }
            finally { IsSyncing = false; }
        }

        /// <summary>
        /// Adds one unit, or one box in box mode, priced by the current tier; when stock is short,
        /// CanAddWithinStock has already set the status and nothing is added.
        /// </summary>
        public void AddCachedGoods(CachedGoods goods)
        {
            if (goods == null) throw new ArgumentNullException(nameof(goods));
            var quote = QuoteFor(goods);
            if (!CanAddWithinStock(goods, quote.IsBoxSale, quote.BoxQty, 1m)) return;
            AddLine(goods.GoodsId, goods.Name, 1m, quote.UnitPrice.Amount, quote.IsBoxSale, quote.BoxQty);
            StatusText = goods.Name + (quote.IsBoxSale ? "（箱）" : string.Empty) + " 已加入购物车";
        }

        /// <summary>根据当前价格种类和箱售模式返回实际单价。</summary>
        public decimal EffectiveUnitPrice(CachedGoods goods)
        {
            // Uses the same quote as AddCachedGoods, so the displayed price matches what would be
            // added.
            if (goods == null) throw new ArgumentNullException(nameof(goods));
            return QuoteFor(goods).UnitPrice.Amount;
        }

        /// <summary>称重结果必须以大于零且不超过库存的数量写入购物车。</summary>
        public bool AddWeighedGoods(CachedGoods goods, decimal weight)
        {
            if (goods == null) throw new ArgumentNullException(nameof(goods));
            // Zero or negative weights are rejected with a status message and a false result.
            if (weight <= 0m) { StatusText = "称重重量必须大于 0。"; return false; }
            // The weight is compared with the goods' cached stock, shown with up to three decimals
            // in the goods' own unit.
            if (weight > goods.Stock) { StatusText = "库存不足：" + goods.Name + "，最多可售 " + goods.Stock.ToString("0.###") + " " + goods.Unit; return false; }
            // Box mode is passed as false, so a weighed line is always a per-unit line with BoxQty
            // 1 whatever IsBoxSaleMode says.
            var quote = GoodsPricingPolicy.Select(new GoodsPricingInput { SellingPrice = goods.SellingPrice, MemberPrice = goods.MemberPrice, WholesalePrice = goods.WholesalePrice, BoxPrice = goods.BoxPrice, IsBoxable = goods.IsBoxable, BoxQty = goods.BoxQty }, (GoodsPriceTier)PriceTierIndex, false);
            AddLine(goods.GoodsId, goods.Name, weight, quote.UnitPrice.Amount, false, 1);
            StatusText = goods.Name + " " + weight.ToString("0.###") + " " + goods.Unit + " 已加入购物车";
            return true;
        }

        /// <summary>
        /// Handles one scan from ScanText. IsBusy blocks re-entry and is reset in finally, even on
        /// the early returns inside the try.
        /// </summary>
        public async Task SubmitScanAsync()
        {
            if (IsBusy) return;
            // Text the classifier cannot recognise is rejected before IsBusy is set, so nothing is
            // awaited.
            var scan = BarcodeClassifier.Classify(ScanText);
            if (scan.Kind == ScanKind.Unknown) { StatusText = "请输入或扫描有效条码。"; return; }
            IsBusy = true;
            try
            {
                // Scale labels carry a weight; the resolver supplies goods details, the quantity
                // in kg and per-kg prices. No stock check is made on this path.
                if (scan.Kind == ScanKind.ScaleLabel)
                {
                    var scale = await _scaleResolver(scan.Value);
                    // Returns without clearing ScanText, so the unresolved code stays visible for
                    // correction.
                    if (scale == null || !scale.Found) { StatusText = "未找到称重标签商品：" + scan.Value; return; }
                    // Per-kg price by tier, falling back to the selling price.
                    var weighedPrice = ScalePriceFor(scale);
                    AddLine(scale.GoodsId, scale.Name, scale.QuantityKg, weighedPrice, false, 1);
                    // Amount shown is price times weight, e.g. 12.50 per kg times 0.456 kg gives
                    // 5.70.
                    StatusText = scale.Name + " " + scale.QuantityKg.ToString("0.###") + "kg，金额 " + (weighedPrice * scale.QuantityKg).ToString("0.00");
                }
                else
                {
                    // Ordinary barcodes are looked up only in the local cache, never over the
                    // network.
                    var goods = _repository.GetByBarcode(_merchantId, scan.Value);
                    if (goods == null) { StatusText = "未找到条码：" + scan.Value; return; }
                    var quote = QuoteFor(goods);
                    // A stock shortfall clears the scan field, unlike the not-found case, so the
                    // next scan can start at once.
                    if (!CanAddWithinStock(goods, quote.IsBoxSale, quote.BoxQty, 1m)) { ScanText = string.Empty; return; }
                    AddLine(goods.GoodsId, goods.Name, 1m, quote.UnitPrice.Amount, quote.IsBoxSale, quote.BoxQty);
                    StatusText = goods.Name + (quote.IsBoxSale ? "（箱）" : string.Empty) + " 已加入购物车";
                }
                ScanText = string.Empty;
            }
            catch (Exception exception) { StatusText = "扫码处理失败：" + exception.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Box lines are limited in whole boxes, e.g. stock 50 with BoxQty 12 allows floor(4.17) =
        /// 4 boxes. The limit is skipped for quantities of 0 or less and for goods missing from the
        /// cache, and cart errors are shown as status text.
        /// </summary>
        public void ChangeQuantity(CashierLineViewModel line, decimal quantity)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));
            try
            {
                var goods = _repository.GetById(_merchantId, line.GoodsId);
                if (goods != null && quantity > 0m)
                {
                    var limit = line.IsBoxSale && line.BoxQty > 1 ? Math.Floor(goods.Stock / line.BoxQty) : goods.Stock;
                    if (quantity > limit) { StatusText = "库存不足：" + goods.Name + "，最多可售 " + Math.Max(0m, limit).ToString("0.###") + (line.IsBoxSale ? " 箱" : " " + goods.Unit); return; }
                }
                // A successful change invalidates the client order id, because the order contents
                // are now different.
                _cart.SetQuantity(line.Key, quantity); _clientOrderId = null; RefreshLines();
            }
            catch (Exception exception) { StatusText = exception.Message; }
        }

        /// <summary>
        /// Also discards the client order id, so the next sale gets a new one.
        /// </summary>
        public void ClearCart()
        {
            _cart.Clear();
            _clientOrderId = null;
            RefreshLines();
            StatusText = "购物车已清空";
        }

        /// <summary>
        /// Stores the customer, switches to the wholesale tier and raises every customer and credit
        /// notification; without wholesale permission it only sets a status.
        /// </summary>
        public void SetWholesaleCustomer(WholesaleCustomer customer)
        {
            if (customer == null) throw new ArgumentNullException(nameof(customer));
            if (!CanUseWholesale) { StatusText = "当前账号没有批发客户权限。"; return; }
            _selectedCustomerId = customer.Id;
            _selectedCustomerName = customer.Name;
            _selectedCustomerPhone = customer.Phone;
            _selectedCreditBalance = customer.CreditBalance;
            _selectedCreditLimit = customer.CreditLimit;
            // Fields are filled before this assignment; the tier setter clears the customer only
            // for tiers other than 2, so the new customer survives.
            PriceTierIndex = 2;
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
            // Set last so it replaces the status text written by the tier setter.
            StatusText = "已选择批发客户：" + customer.Name + "，后续商品按批发价加购。";
        }

        /// <summary>
        /// Resets to a retail sale with no customer and no credit.
        /// </summary>
        public void ClearWholesaleCustomer()
        {
            _selectedCustomerId = string.Empty;
            _selectedCustomerName = string.Empty;
            _selectedCustomerPhone = string.Empty;
            _selectedCreditBalance = 0m;
            _selectedCreditLimit = 0m;
            // Customer fields are already empty here, so the tier setter's own clearing branch is
            // skipped and this method raises the notifications itself.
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
        /// Negative balances are clamped to 0.
        /// </summary>
        public void UpdateSelectedCreditBalance(decimal balance)
        {
            _selectedCreditBalance = Math.Max(0m, balance);
            OnPropertyChanged(nameof(SelectedCreditBalance));
            OnPropertyChanged(nameof(CreditLabel));
            NotifyCreditState();
        }

        /// <summary>
        /// Raises the properties derived from limit and balance, which have no fields of their own.
        /// </summary>
        private void NotifyCreditState()
        {
            OnPropertyChanged(nameof(OutstandingCredit));
            OnPropertyChanged(nameof(CanRepayCredit));
            OnPropertyChanged(nameof(OutstandingCreditLabel));
        }

        /// <summary>
        /// Submits the cart as a cash order. On success, and on the queued offline path, the order
        /// is finalized in a fixed order: receipt, stock, sale record, then the cart is cleared and
        /// the receipt printed.
        /// </summary>
        public async Task CheckoutCashAsync()
        {
            if (!CanUseCash) { StatusText = "当前商户未启用现金收款。"; return; }
            if (_createOrder == null || Lines.Count == 0 || IsSubmitting) return;
            IsSubmitting = true;
            StatusText = "正在提交现金订单...";
            // Declared outside the try so the catch can queue the very request that failed, with
            // the same client order id.
            SalesOrderCreateRequest request = null;
            try
            {
                request = BuildCashOrderRequest();
                var order = await _createOrder(request).ConfigureAwait(true);
                var orderNumber = OrderNumber(order);
                // Built before the cart is cleared because BuildReceipt reads Lines, the totals
                // and, as a fallback, _clientOrderId.
                var receipt = BuildReceipt(orderNumber, "现金");
                // Stock and sale record also read Lines and NetTotal, so both must run before
                // _cart.Clear.
                CommitLocalStock();
                RecordSale(request.ClientOrderId, orderNumber, "synced", "现金");
                _cart.Clear();
                _clientOrderId = null;
                RefreshLines();
                StatusText = "收款成功，订单 " + (string.IsNullOrWhiteSpace(orderNumber) ? "已创建" : orderNumber);
                PushCustomerTimeline("已付款", "现金 · 订单 " + (string.IsNullOrWhiteSpace(orderNumber) ? "已创建" : orderNumber), request.PayableAmount);
                // Printing runs last because it appends its result to the success status.
                PrintAfterCheckout(receipt);
            }
            catch (Exception exception)
            {
                // Only connection-type failures with a queue available are stored locally;
                // anything else keeps the cart for manual handling.
                if (request != null && _enqueueOrder != null && IsRetryableConnectionFailure(exception))
                {
                    try
                    {
                        await _enqueueOrder(request).ConfigureAwait(true);
                        // No server order number exists yet, so the receipt shows the client order
                        // id.
                        var receipt = BuildReceipt(request.ClientOrderId, "现金（待同步）");
                        CommitLocalStock();
                        RecordSale(request.ClientOrderId, string.Empty, "pending", "现金");
                        _cart.Clear();
                        _clientOrderId = null;
                        RefreshLines();
                        StatusText = "网络不可用，现金订单已保存在本机，联网后自动补传。";
                        PushCustomerTimeline("现金已收，待同步", "网络恢复后自动上传订单", request.PayableAmount);
                        PrintAfterCheckout(receipt);
                        return;
                    }
                    catch (Exception queueException) { StatusText = "订单和本地暂存均失败，购物车已保留：" + queueException.Message; return; }
                }
                // The cart and the client order id both stay unchanged, so retrying submits the
                // same id.
                StatusText = "订单提交失败，购物车已保留：" + exception.Message;
            }
            finally { IsSubmitting = false; }
        }

        /// <summary>
        /// 扫描顾客的微信付款码收款。
        /// 支付成功后复用同一客户端订单号创建订单；若订单创建失败，
        /// 立即执行微信原路退款，防止“微信已扣款但后台没有订单”的状态。
        /// </summary>
        public async Task<bool> CheckoutWeChatAsync(string authCode)
        {
            // Missing permission, delegates, goods or a running submission returns false silently;
            // a refund delegate is required before any charge is attempted.
            if (!CanUseWechatPay || _createOrder == null || _wechatCodePay == null || _wechatRefund == null || Lines.Count == 0 || IsSubmitting) return false;
            if (string.IsNullOrWhiteSpace(authCode)) { StatusText = "请扫描顾客微信付款码。"; return false; }
            IsSubmitting = true; StatusText = "正在向微信发起收款...";
            try
            {
                // Built before charging so the client order id can be passed to the payment call
                // and compared after it.
                var request = BuildOrderRequest("wechat_scan");
                // Payment description is the names of at most the first three lines, joined.
                var description = string.Join("、", Lines.Select(line => line.Name).Take(3));
                // NetTotal equals request.PayableAmount here, because the request was just built
                // from the current totals.
                var payment = await _wechatCodePay(authCode, NetTotal, description, request.ClientOrderId).ConfigureAwait(true);

                // 顾客需要输入密码时，按同一商户订单号轮询支付结果。
                payment = await WaitForWeChatPaymentAsync(payment).ConfigureAwait(true);
                // Any outcome that is not a success, including a null result, ends with false and
                // leaves the cart as it is.
                if (payment == null || !payment.IsSuccess)
                {
                    var state = payment == null ? "UNKNOWN" : payment.TradeState;
                    StatusText = "微信支付未成功：" + (string.IsNullOrWhiteSpace(state) ? "状态未知" : state);
                    return false;
                }

                // The WeChat transaction id is stored on the request and on its single payment
                // entry, which covers the full payable amount.
                request.PaymentTransactionId = payment.TransactionId;
                request.Payments = new System.Collections.Generic.List<SalesOrderPaymentRequest> { new SalesOrderPaymentRequest { Method = "wechat_scan", Amount = request.PayableAmount, TransactionId = payment.TransactionId } };
                try
                {
                    // Any cart edit during the payment wait nulls or replaces _clientOrderId; e.g.
                    // scanning another item while the customer enters a password leads here, and
                    // the charged amount is refunded.
                    if (!string.Equals(_clientOrderId, request.ClientOrderId, StringComparison.Ordinal)) throw new InvalidOperationException("收款期间购物车已变更，订单未创建。");
                    var order = await _createOrder(request).ConfigureAwait(true);
                    var number = OrderNumber(order); var receipt = BuildReceipt(number, "微信"); CommitLocalStock(); RecordSale(request.ClientOrderId, number, "synced", "微信"); _cart.Clear(); _clientOrderId = null; RefreshLines();
                    StatusText = "微信收款成功，订单 " + (string.IsNullOrWhiteSpace(number) ? "已创建" : number); PushCustomerTimeline("微信已付款", "订单 " + (string.IsNullOrWhiteSpace(number) ? "已创建" : number), request.PayableAmount); PrintAfterCheckout(receipt); return true;
                }
                catch (Exception orderError)
                {
                    // A refund that throws counts as not refunded, and in both outcomes the cart
                    // is kept.
                    var refunded = false;
                    // The refund targets the OutTradeNo from WeChat and uses the payable amount of
                    // the request that was charged.
                    try { refunded = await _wechatRefund(payment.OutTradeNo, request.PayableAmount).ConfigureAwait(true); }
                    catch { refunded = false; }
                    StatusText = refunded ? "微信已扣款但订单创建失败，已发起原路退款。购物车已保留。" : "严重：微信已扣款但订单创建失败，自动退款也失败，请立即处理。 原因：" + orderError.Message;
                    return false;
                }
            }
            catch (Exception exception) { StatusText = "微信扫码收款失败：" + exception.Message; return false; }
            finally { IsSubmitting = false; }
        }

        /// <summary>
        /// When WeChat reports the customer is still confirming, polls by OutTradeNo every 2
        /// seconds for up to 15 attempts (about 30 seconds) and returns the first result that is no
        /// longer in progress. If none arrives, it returns a TIMEOUT result; without a query
        /// delegate the first result is returned as is.
        /// </summary>
        private async Task<WeChatCodePayResult> WaitForWeChatPaymentAsync(WeChatCodePayResult payment)
        {
            if (payment == null || !payment.IsUserPaying || _wechatQuery == null) return payment;
            var outTradeNo = payment.OutTradeNo;
            for (var attempt = 0; attempt < 15; attempt++)
            {
                StatusText = "等待顾客输入密码... " + (attempt + 1) + "/15";
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
                payment = await _wechatQuery(outTradeNo).ConfigureAwait(true);
                if (payment == null || !payment.IsUserPaying) return payment;
            }
            return new WeChatCodePayResult { TradeState = "TIMEOUT", OutTradeNo = outTradeNo };
        }
        /// <summary>
        /// Splits payment into cash and credit for the selected customer, with no offline fallback;
        /// any failure leaves the cart for another attempt.
        /// </summary>
        public async Task<bool> CheckoutCombinedAsync(decimal cashAmount, decimal creditAmount)
        {
            if (_createOrder == null || Lines.Count == 0 || IsSubmitting) return false;
            if (!CanOfferCredit) { StatusText = "当前客户没有可用的赊账额度或权限。"; return false; }
            // Amounts must sum exactly to NetTotal, e.g. NetTotal 120.00 accepts 20.00 cash plus
            // 100.00 credit but rejects 20.00 plus 99.99; the credit part must be above zero.
            if (cashAmount < 0m || creditAmount <= 0m || cashAmount + creditAmount != NetTotal) { StatusText = "现金与赊账金额必须正好等于应收金额。"; return false; }
            // Credit cannot exceed the customer's available balance.
            if (creditAmount > SelectedCreditBalance) { StatusText = "赊账金额超过客户可用额度。"; return false; }
            IsSubmitting = true;
            StatusText = "正在提交现金 + 赊账订单...";
            try
            {
                var request = BuildOrderRequest("combined");
                // Two payment entries replace whatever payment list the request had, one per
                // method.
                request.Payments = new System.Collections.Generic.List<SalesOrderPaymentRequest> { new SalesOrderPaymentRequest { Method = "cash", Amount = cashAmount }, new SalesOrderPaymentRequest { Method = "credit", Amount = creditAmount } };
                var order = await _createOrder(request).ConfigureAwait(true);
                var number = OrderNumber(order);
                var receipt = BuildReceipt(number, "现金+赊账");
                CommitLocalStock();
                RecordSale(request.ClientOrderId, number, "synced", "现金+赊账");
                _cart.Clear(); _clientOrderId = null; RefreshLines();
                StatusText = "组合收款成功，现金 ￥" + cashAmount.ToString("0.00") + "，赊账 ￥" + creditAmount.ToString("0.00");
                PushCustomerTimeline("已付款", "现金 ￥" + cashAmount.ToString("0.00") + " + 赊账 ￥" + creditAmount.ToString("0.00"), cashAmount + creditAmount);
                PrintAfterCheckout(receipt);
                return true;
            }
            catch (Exception exception) { StatusText = "组合收款失败，购物车已保留：" + exception.Message; return false; }
            finally { IsSubmitting = false; }
        }

        /// <summary>
        /// Shorthand for a cash request, used by CheckoutCashAsync.
        /// </summary>
        public SalesOrderCreateRequest BuildCashOrderRequest() { return BuildOrderRequest("cash"); }

        /// <summary>
        /// Builds the order from the current cart. Order type follows the current box mode,
        /// customer type follows the tier, and blank customer, employee and warehouse values become
        /// null; the request is returned after Validate().
        /// </summary>
        public SalesOrderCreateRequest BuildOrderRequest(string paymentMethod)
        {
            if (Lines.Count == 0) throw new InvalidOperationException("购物车为空，无法提交订单。");
            // 客户端订单号在购物车变更前保持不变，重试提交时复用同一编号。
            if (string.IsNullOrWhiteSpace(_clientOrderId)) _clientOrderId = Guid.NewGuid().ToString("N");
            return new SalesOrderCreateRequest
            {
                ClientOrderId = _clientOrderId,
                PaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? "cash" : paymentMethod,
                TotalAmount = GrossTotal,
                PayableAmount = NetTotal,
                Discount = Discount,
                RoundOff = RoundOff,
                Source = "pos",
                OrderType = IsBoxSaleMode ? "wholesale_box" : "retail",
                CustomerType = PriceTierIndex == 2 ? "wholesale" : PriceTierIndex == 1 ? "member" : "retail",
                CustomerId = EmptyToNull(SelectedCustomerId),
                CustomerName = EmptyToNull(SelectedCustomerName),
                CustomerPhone = EmptyToNull(SelectedCustomerPhone),
                EmployeeId = EmptyToNull(_employeeId),
                EmployeeName = EmptyToNull(_employeeName),
                WarehouseId = EmptyToNull(_warehouseId),
                Items = Lines.Select(line => new SalesOrderItemRequest { GoodsId = line.GoodsId, Name = line.Name, Quantity = line.Quantity, UnitPrice = line.UnitPrice, Subtotal = line.Subtotal, IsBoxSale = line.IsBoxSale, BoxQty = line.BoxQty }).ToList()
            }.Validate();
        }

        /// <summary>
        /// Single place where cached goods are priced for the current tier and box mode; weighed
        /// goods price separately with box mode off.
        /// </summary>
        private GoodsPriceQuote QuoteFor(CachedGoods goods)
        {
            return GoodsPricingPolicy.Select(new GoodsPricingInput { SellingPrice = goods.SellingPrice, MemberPrice = goods.MemberPrice, WholesalePrice = goods.WholesalePrice, BoxPrice = goods.BoxPrice, IsBoxable = goods.IsBoxable, BoxQty = goods.BoxQty }, (GoodsPriceTier)PriceTierIndex, IsBoxSaleMode);
        }

        /// <summary>
        /// Counts only an existing line with the same goods, the same box flag and, for box lines,
        /// the same box size, so loose and boxed lines of one product are checked separately. On a
        /// shortfall it sets the status text.
        /// </summary>
        private bool CanAddWithinStock(CachedGoods goods, bool isBoxSale, int boxQty, decimal requestedQuantity)
        {
            var existing = _cart.Lines.FirstOrDefault(line => string.Equals(line.GoodsId, goods.GoodsId, StringComparison.Ordinal) && line.IsBoxSale == isBoxSale && (!isBoxSale || line.BoxQty == boxQty));
            var alreadyInCart = existing == null ? 0m : existing.Quantity;
            // Box availability is whole boxes, e.g. stock 30 with BoxQty 12 gives floor(2.5) = 2;
            // with 2 boxes already in the cart, one more is refused and 0 is shown as available. A
            // box size of 1 or less allows no boxes.
            var availableQuantity = isBoxSale ? (boxQty > 1 ? Math.Floor(goods.Stock / boxQty) : 0m) : goods.Stock;
            if (alreadyInCart + requestedQuantity <= availableQuantity) return true;
            StatusText = "库存不足：" + goods.Name + "，当前可售 " + Math.Max(0m, availableQuantity - alreadyInCart).ToString("0.###") + (isBoxSale ? " 箱" : " " + goods.Unit);
            return false;
        }

        /// <summary>条码秤金额为每公斤价格；客户档位优先匹配，新档位缺失时回退既有售价，避免旧商品被误清零。</summary>
        private decimal ScalePriceFor(ScaleBarcodeResolution scale)
        {
            if (PriceTierIndex == 1 && scale.MemberPrice > 0m) return scale.MemberPrice;
            if (PriceTierIndex == 2 && scale.WholesalePrice > 0m) return scale.WholesalePrice;
            // Retail tier, and any tier without its own positive price, uses the selling price.
            return scale.SellingPrice;
        }

        /// <summary>
        /// Every addition goes through here, so each one invalidates the client order id and
        /// refreshes Lines and totals.
        /// </summary>
        private void AddLine(string goodsId, string name, decimal quantity, decimal unitPrice, bool isBoxSale, int boxQty)
        {
            _cart.Add(new CartAddRequest(goodsId, name, quantity, Money.FromDecimal(unitPrice), isBoxSale, boxQty));
            _clientOrderId = null;
            RefreshLines();
        }

        /// <summary>
        /// Rebuilds every line wrapper from the cart, then re-evaluates checkout availability and
        /// totals.
        /// </summary>
        private void RefreshLines()
        {
            Lines.Clear();
            foreach (var line in _cart.Lines) Lines.Add(new CashierLineViewModel(line));
            ((AsyncRelayCommand)CashCheckoutCommand).RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanCheckout));
            Recalculate();
        }

        /// <summary>
        /// Trims non-blank values so request fields carry no surrounding spaces.
        /// </summary>
        private static string EmptyToNull(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }

        /// <summary>
        /// Returns the first non-blank value among order_no, order_number and id; with none, it
        /// returns an empty string and callers show generic text or the client order id.
        /// </summary>
        private static string OrderNumber(JObject order)
        {
            if (order == null) return string.Empty;
            foreach (var key in new[] { "order_no", "order_number", "id" })
            {
                var token = order[key];
                if (token != null && token.Type != JTokenType.Null)
                {
                    var value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            return string.Empty;
        }

        /// <summary>只把连接/超时/5xx 错误视为可补传；业务验证错误必须留在购物车中等待人工处理。</summary>
        private static bool IsRetryableConnectionFailure(Exception error)
        {
            if (error == null) return false;
            // Transport errors, including TaskCanceledException from timeouts, are treated as
            // retryable.
            if (error is HttpRequestException || error is TaskCanceledException || error is WebException) return true;
            var api = error as DraviDexApiException;
            // API errors qualify only for status codes 500 and above; 4xx validation errors keep
            // the cart.
            if (api != null) return (int)api.StatusCode >= 500;
            var aggregate = error as AggregateException;
            // An aggregate counts only when it has inner errors and every one of them is
            // retryable.
            if (aggregate != null) return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsRetryableConnectionFailure);
            // Otherwise the inner exception chain is unwrapped recursively.
            return error.InnerException != null && IsRetryableConnectionFailure(error.InnerException);
        }

        /// <summary>
        /// Falls back to _clientOrderId for the order number, so it must run before that id is
        /// reset. The customer line shows the tier name, not the selected customer's name.
        /// </summary>
        private ReceiptPrintData BuildReceipt(string orderNumber, string paymentMethod)
        {
            return new ReceiptPrintData { CompanyName = string.IsNullOrWhiteSpace(_shopName) ? "DRAVIDEX" : _shopName, OrderNumber = string.IsNullOrWhiteSpace(orderNumber) ? _clientOrderId : orderNumber, DateTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), CustomerName = PriceTierName, PaymentMethod = paymentMethod, Subtotal = GrossTotal, Discount = Discount, RoundOff = RoundOff, Total = NetTotal, Items = Lines.Select(line => new ReceiptPrintLine(line.Name, line.Quantity.ToString("0.###") + (line.IsBoxSale ? "箱" : string.Empty), line.UnitPrice, line.Subtotal)).ToList() };
        }

        /// <summary>
        /// Appends the print outcome to the existing status text; a failed print never undoes the
        /// completed sale.
        /// </summary>
        private void PrintAfterCheckout(ReceiptPrintData receipt)
        {
            if (_printReceipt == null) return;
            try
            {
                var printResult = _printReceipt(receipt);
                if (printResult == null || !printResult.Success) StatusText += "；订单已完成，但小票未打印：" + (printResult == null ? "打印服务不可用" : printResult.Error);
                else if (printResult.BytesWritten > 0) StatusText += "；小票已发送打印";
            }
            catch (Exception error) { StatusText += "；订单已完成，但小票打印异常：" + error.Message; }
        }

        /// <summary>
        /// Reads NetTotal and Lines.Count, so it must run before the cart is cleared.
        /// </summary>
        private void RecordSale(string clientOrderId, string orderNumber, string status, string paymentMethod)
        {
            if (_recordSale == null) return;
            _recordSale(new LocalSaleRecord(_merchantId, clientOrderId, orderNumber, DateTime.Now, NetTotal, Discount, RoundOff, paymentMethod, status, Lines.Count));
        }

        /// <summary>
        /// Decreases cached stock by quantity times BoxQty, e.g. 3 boxes of 12 remove 36 units, and
        /// a weighed line removes its weight because BoxQty is 1. Iterates over a snapshot of
        /// Lines, and a failure on one line does not stop the rest.
        /// </summary>
        private void CommitLocalStock()
        {
            foreach (var line in Lines.ToList())
            {
                try { _repository.DecreaseStock(_merchantId, line.GoodsId, line.Quantity * line.BoxQty); }
                catch { }
            }
            // Refreshes the search results so they show the reduced stock.
            try { SearchCached(); }
            catch { }
        }

        /// <summary>
        /// If the cart's calculation throws, both totals fall back to the plain sum of line gross
        /// amounts, ignoring discount and round-off.
        /// </summary>
        private void Recalculate()
        {
            try { var totals = _cart.Calculate(Money.FromDecimal(Discount), Money.FromDecimal(RoundOff)); GrossTotal = totals.Gross.Amount; NetTotal = totals.Net.Amount; }
            catch { GrossTotal = _cart.Lines.Sum(line => line.Gross.Amount); NetTotal = GrossTotal; }
        }
    }
}
