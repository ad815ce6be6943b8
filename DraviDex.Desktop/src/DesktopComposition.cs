/*
 * The program's wiring, kept free of WPF types so that tests build the same graph: App calls it
 * and only opens the windows. The settings come from App.config (ApiBaseUrl, UpdateManifestUrl);
 * the data folder is LocalApplicationData\DRAVIDEX-Lite, where the code already keeps its files.
 * Initialize prepares the database; ResumeSavedSession hands back the session saved at the last
 * login; CreateLoginViewModel restores the saved identity; on login (or a resumed session),
 * StartSession builds every service, repository, store and printer of one signed-in session,
 * including the CashierViewModel, and holds what App hands to CashierWindow.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Data;
using DraviDex.Hardware.Printing;
using DraviDex.Hardware.Scales;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    /// <summary>
    /// The constructor only builds paths and store objects and creates no folder itself; the folder
    /// is created in Initialize. LanguageStore is available straight after construction, before
    /// Initialize runs.
    /// </summary>
    public sealed class DesktopComposition : IDisposable
    {
        public DesktopComposition(Uri apiBaseUri, Uri updateManifestUri, string dataDirectory, string installDirectory)
        {
            ApiBaseUri = apiBaseUri ?? throw new ArgumentNullException(nameof(apiBaseUri));
            UpdateManifestUri = updateManifestUri ?? throw new ArgumentNullException(nameof(updateManifestUri));
            DataDirectory = dataDirectory;
            InstallDirectory = installDirectory;
            // Every file path is relative to dataDirectory, which is not checked here.
            DatabasePath = Path.Combine(dataDirectory, "dravidex.db");
            SessionStore = new SessionStore(Path.Combine(dataDirectory, "session.bin"));
            LoginIdentityStore = new LoginIdentityStore(Path.Combine(dataDirectory, "login-identity.bin"));
            LanguageStore = new UiLanguageStore(Path.Combine(dataDirectory, "ui-language.txt"));
        }

        /// <summary>The settings of the installed program: App.config and the user's data folder.</summary>
        public static DesktopComposition FromSettings()
        {
            // A missing ApiBaseUrl or UpdateManifestUrl key gives new Uri a null string, which
            // throws; App catches that and reports a failed start.
            return new DesktopComposition(
                new Uri(ConfigurationManager.AppSettings["ApiBaseUrl"]),
                new Uri(ConfigurationManager.AppSettings["UpdateManifestUrl"]),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVIDEX-Lite"),
                AppDomain.CurrentDomain.BaseDirectory);
        }

        public Uri ApiBaseUri { get; }
        public Uri UpdateManifestUri { get; }
        public string DataDirectory { get; }
        public string InstallDirectory { get; }
        public string DatabasePath { get; }
        public SessionStore SessionStore { get; }
        public LoginIdentityStore LoginIdentityStore { get; }
        public UiLanguageStore LanguageStore { get; }
        /// <summary>
        /// Client stays null until Initialize runs, and ResumeSavedSession, CreateLoginViewModel
        /// and StartSession all use it, so Initialize has to come first; Dispose tolerates the
        /// null.
        /// </summary>
        public DraviDexHttpClient Client { get; private set; }

        public void Initialize()
        {
            // The folder is created before the database and device-id file are written in it; an
            // existing folder is left as it is.
            Directory.CreateDirectory(DataDirectory);
            SqliteBootstrapper.Initialize(DatabasePath);
            string deviceId = new DeviceIdentityStore(Path.Combine(DataDirectory, "device-id.txt")).GetOrCreate();
            // The device id read from device-id.txt is the client's third argument, with null as
            // the second.
            Client = new DraviDexHttpClient(new ApiOptions(ApiBaseUri), null, deviceId);
        }

        public UpdateViewModel CreateUpdateViewModel(Action shutdown)
        {
            // The shutdown action is handed on unchanged; App passes one that marshals Shutdown
            // onto the UI dispatcher.
            return new UpdateViewModel(UpdateManifestUri, new UpdateDownloadService(), InstallDirectory, shutdown);
        }

        /// <summary>The login, with the last merchant and phone filled in when they were saved.</summary>
        public LoginViewModel CreateLoginViewModel(UpdateViewModel update, Action<LoginSession> onSuccess)
        {
            var authentication = new AuthenticationService(Client);
            var saved = LoginIdentityStore.Load();
            // Passing SessionStore.Save lets a successful login be written to session.bin, which
            // ResumeSavedSession reads on the next start.
            var login = new LoginViewModel(authentication.LoginAsync, onSuccess, SessionStore.Save, update, LoginIdentityStore.Save, saved?.Phone);
            // With no saved identity, the phone passed above is null and no identity is restored.
            if (saved != null) login.RestoreSavedIdentity(saved.MerchantId, saved.Phone);
            return login;
        }

        /// <summary>The session saved at the last login, set on the client as AuthenticationService sets it; null when none.</summary>
        public LoginSession ResumeSavedSession()
        {
            var session = SessionStore.Load();
            // Only the stored access token is put on the client; nothing here checks it before the
            // cashier window opens.
            if (session != null) Client.SetSession(session.AccessToken);
            return session;
        }

        /// <summary>Logging out also clears the saved session, so that the next start shows the login.</summary>
        public CashierSession StartSession(LoginSession session, Action logout)
        {
            // The saved session is cleared before App's logout runs, so it is gone even if that
            // callback throws.
            return new CashierSession(this, session, () => { SessionStore.Clear(); logout(); });
        }

        public void Dispose() => Client?.Dispose();
    }

    /// <summary>Everything one signed-in session uses; App passes these to CashierWindow.</summary>
    public sealed class CashierSession : IDisposable
    {
        /// <summary>
        /// Every call this session makes passes CancellationToken.None, so none of them can be
        /// cancelled from here.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        public CashierSession(DesktopComposition composition, LoginSession session, Action logout)
        {
            string data = composition.DataDirectory, db = composition.DatabasePath, merchantId = session.MerchantId;
            // client is the composition's shared client, which carries the login token;
            // ManagementClient is a second client built with the base address only. TestMode
            // receives both.
            var client = composition.Client;
            ManagementClient = new DraviDexHttpClient(new ApiOptions(composition.ApiBaseUri));
            Session = session;
            Logout = logout;
            Access = PosFeatureAccess.FromSession(session);
            Goods = new GoodsCacheRepository(db);
            Combos = new ComboCacheRepository(db);
            HeldOrders = new HeldOrderRepository(db);
            SalesRepository = new LocalSalesRepository(db);
            OutboxStore = new SalesOutboxRepository(db);
            ShiftAuditStore = new ShiftAuditRepository(db);
            ReturnReceiptRepository = new ReturnReceiptRepository(db);
            PrinterStore = new PrinterPreferencesStore(Path.Combine(data, "printer-settings.xml"));
            ScaleStore = new ScalePreferencesStore(Path.Combine(data, "scale-settings.xml"));
            CustomerDisplayPreferences = new CustomerDisplayPreferencesStore(Path.Combine(data, "customer-display.xml"));
            UiPreferencesStore = new PosUiPreferencesStore(Path.Combine(data, "ui-preferences.xml"));
            ProfileStore = new MerchantProfileStore(Path.Combine(data, "merchant-profiles"));
            PromoSlideLibrary = new PromoSlideLibrary(data);

            Orders = new SalesOrderService(client);
            Returns = new SalesReturnService(client, Orders);
            ServerSalesHistory = new ServerSalesHistoryService(client);
            Shifts = new ShiftService(client);
            CreditRepayment = new CreditRepaymentService(client);
            QuickSaleReports = new QuickSaleReportService(client);
            MemberLookup = new MemberLookupService(client);
            PointsMall = new PointsMallService(client);
            PromoUploads = new PromoUploadService(client);
            WeChat = new WeChatPaymentService(client);
            // When the outbox syncs an order, the local sale is marked synced with the server's
            // order number and the current UTC time.
            Outbox = new SalesOutboxService(merchantId, OutboxStore, Orders,
                (clientOrderId, orderNumber) => SalesRepository.MarkSynced(merchantId, clientOrderId, orderNumber, DateTime.UtcNow));
            TestMode = new TestModeService(ManagementClient, client, session.IsBoss);
            TestMode.SetSession(session.AccessToken, session.IsBoss);
            // Customer searches go through a cache repository in the same database, keyed by this
            // merchant.
            WholesaleCustomers = new CachedWholesaleCustomerService(
                (keyword, token) => SearchWholesaleCustomersAsync(client, keyword, token), new WholesaleCustomerCacheRepository(db), merchantId);

            var goodsSync = new GoodsSyncService(client, Goods);
            var comboSync = new ComboSyncService(client, Combos);
            var scaleLabels = new ScaleBarcodeService(client);
            var printService = new EscPosPrintService();
            // The view model receives both a direct idempotent order create and an enqueue
            // delegate that only adds the request to the outbox and completes at once. Every
            // WeChat refund carries the same fixed reason. The last delegate reads
            // TestMode.Status.Active each time it is called, so a later change is seen.
            ViewModel = new CashierViewModel(
                merchantId, Goods, code => scaleLabels.ResolveAsync(code, None),
                () => goodsSync.SyncAllAsync(merchantId, None),
                async request => (await Orders.CreateIdempotentAsync(request, None)).Order,
                request => { Outbox.Enqueue(request); return Task.CompletedTask; },
                session.EmployeeId, session.EmployeeName, string.Empty, session.ShopName,
                receipt => PrintReceipt(printService, receipt),
                SalesRepository.Upsert,
                (authCode, amount, body, orderId) => WeChat.CodePayAsync(authCode, amount, body, orderId, None),
                outTradeNo => WeChat.QueryAsync(outTradeNo, None),
                (outTradeNo, amount) => WeChat.RefundAsync(outTradeNo, amount, "订单创建失败，原路退款", None),
                Access.CanUseCredit, Access, Combos,
                () => comboSync.SyncAllAsync(merchantId, null, None),
                HeldOrders, new MerchantProfileService(client), ProfileStore, ProfileStore.Load(merchantId),
                session.Subscription, () => TestMode.Status.Active);
        }

        public LoginSession Session { get; }
        public Action Logout { get; }
        public PosFeatureAccess Access { get; }
        public CashierViewModel ViewModel { get; }
        public DraviDexHttpClient ManagementClient { get; }
        public GoodsCacheRepository Goods { get; }
        public ComboCacheRepository Combos { get; }
        public HeldOrderRepository HeldOrders { get; }
        public LocalSalesRepository SalesRepository { get; }
        public SalesOutboxRepository OutboxStore { get; }
        public ShiftAuditRepository ShiftAuditStore { get; }
        public ReturnReceiptRepository ReturnReceiptRepository { get; }
        public PrinterPreferencesStore PrinterStore { get; }
        public ScalePreferencesStore ScaleStore { get; }
        public CustomerDisplayPreferencesStore CustomerDisplayPreferences { get; }
        public PosUiPreferencesStore UiPreferencesStore { get; }
        public MerchantProfileStore ProfileStore { get; }
        public PromoSlideLibrary PromoSlideLibrary { get; }
        public SalesOrderService Orders { get; }
        public SalesReturnService Returns { get; }
        public ServerSalesHistoryService ServerSalesHistory { get; }
        public ShiftService Shifts { get; }
        public CreditRepaymentService CreditRepayment { get; }
        public QuickSaleReportService QuickSaleReports { get; }
        public MemberLookupService MemberLookup { get; }
        public PointsMallService PointsMall { get; }
        public PromoUploadService PromoUploads { get; }
        public WeChatPaymentService WeChat { get; }
        public SalesOutboxService Outbox { get; }
        public TestModeService TestMode { get; }
        public CachedWholesaleCustomerService WholesaleCustomers { get; }

        // The delegates CashierWindow takes, bound to the services above.
        public Task<IReadOnlyList<WholesaleCustomer>> SearchCustomers(string keyword) => WholesaleCustomers.SearchAsync(keyword, 50, None);
        public Task<SalesReturnResult> ReturnOrder(string clientOrderId, string reason) => Returns.ReturnByClientOrderIdAsync(clientOrderId, reason, None);
        public Task<JObject> FindLocalSaleOrder(string clientOrderId) => Orders.FindByClientOrderIdAsync(clientOrderId, None);
        /// <summary>Without quantities (the return window's whole-order button) the whole order is returned.</summary>
        public Task<SalesReturnResult> ReturnServerOrder(string orderId, IReadOnlyDictionary<string, decimal> quantities, string reason) =>
            quantities == null
                ? Returns.ReturnByOrderIdAsync(orderId, reason, (IReadOnlyList<string>)null, None)
                : Returns.ReturnByOrderIdAsync(orderId, reason, quantities, None);
        public Task<ServerShiftSummary> LoadShift() => Shifts.GetCurrentAsync(None);
        public Task<ServerShiftCloseResult> CloseShift(string employeeName) => Shifts.CloseAsync(employeeName, None);
        public Task<int> DrainOutbox() => Outbox.DrainAsync(50, None);
        public Task<IReadOnlyList<ServerShiftHistoryItem>> LoadShiftHistory() => Shifts.GetHistoryAsync(1, 50, None);

        /// <summary>Prints with the saved preferences; when printing after checkout is off, nothing is sent.</summary>
        private RawPrinterResult PrintReceipt(EscPosPrintService printService, ReceiptPrintData receipt)
        {
            // Preferences are reloaded for each receipt, so a changed setting applies from the
            // next sale without restarting.
            var preferences = PrinterStore.Load();
            // When printing after checkout is off, a result built with true as its first argument
            // is returned, and no printer is contacted.
            return preferences.PrintAfterCashCheckout
                ? printService.Print(preferences, receipt)
                : new RawPrinterResult(true, 0, 0, string.Empty);
        }

        /// <summary>The wholesale-customer search: the customers route, filtered to wholesale customers.</summary>
        private static async Task<IReadOnlyList<WholesaleCustomer>> SearchWholesaleCustomersAsync(DraviDexHttpClient client, string keyword, CancellationToken cancellationToken)
        {
            // A keyword of " tea " adds "&keyword=tea", escaped after trimming; a blank or null
            // keyword adds no filter. The page and size stay fixed at 1 and 50.
            string path = "customers/?page=1&size=50&customer_type=wholesale" +
                          (string.IsNullOrWhiteSpace(keyword) ? string.Empty : "&keyword=" + Uri.EscapeDataString(keyword.Trim()));
            var response = await client.GetAsync(path, cancellationToken).ConfigureAwait(false);
            // Items that are not JSON objects are skipped, and missing string fields become null.
            return response.Items.OfType<JObject>().Select(item => new WholesaleCustomer(
                (string)item["id"], (string)item["name"], (string)item["phone"], (string)item["address"],
                Number(item["credit_balance"]), (string)item["customer_type"], Number(item["credit_limit"]),
                bool.TryParse((string)item["can_box_sale"], out bool canBoxSale) && canBoxSale)).ToList();
        }

        /// <summary>
        /// A JValue is formatted with the invariant culture, so 12.5 reads back as 12.5, and
        /// "1,234.50" parses to 1234.50 because thousands separators are allowed. A null token, or
        /// text that does not parse, gives 0.
        /// </summary>
        private static decimal Number(JToken token) =>
            decimal.TryParse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ? value : 0m;

        public void Dispose()
        {
            // Only these two are disposed. The shared Client belongs to DesktopComposition and
            // stays open for the next login.
            PromoUploads.Dispose();
            ManagementClient.Dispose();
        }
    }
}
