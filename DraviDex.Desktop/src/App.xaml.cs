/*
 * The program's entry point. OnStartup takes the single-instance guard, restores the UI language
 * (applied to every window as it loads), shows the environment check (MainWindow) when the machine
 * is not ready, prepares the data folder and database through DesktopComposition, and opens the
 * cashier window for the session saved at the last login, or else the login. A successful login
 * opens the cashier window for that session; logging out after the shift handover closes it,
 * clears the saved session and returns to the login. App only opens and closes windows:
 * DesktopComposition does the wiring.
 */
using System;
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class App : Application
    {
        private SingleInstanceGuard _guard;
        private DesktopComposition _composition;
        private CashierSession _session;
        private LoginWindow _loginWindow;
        private UpdateViewModel _update;

        public UiLocalizationService Localization { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!SingleInstanceGuard.TryAcquire(SingleInstanceGuard.DefaultName, out _guard))
            {
                MessageBox.Show("DRAVIDEX 已在运行。", "DRAVIDEX", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            try
            {
                _composition = DesktopComposition.FromSettings();
                Localization = new UiLocalizationService(_composition.LanguageStore);
                EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((window, _) => Localization.Apply((Window)window)));
                // TLS 1.2 is switched on before the check, which asks for it.
                DraviDex.Core.Platform.Tls12Enabler.Enable();
                var environment = new StartupViewModel();
                environment.Refresh();
                if (!environment.IsReady)
                {
                    new MainWindow { DataContext = environment }.ShowDialog();
                    if (!environment.IsReady)
                    {
                        Shutdown();
                        return;
                    }
                }
                _composition.Initialize();
                // One update view model: the login's check shows its result on the system page's update tab.
                _update = _composition.CreateUpdateViewModel(() => Dispatcher.Invoke(() => Shutdown()));
                var saved = _composition.ResumeSavedSession();
                if (saved != null) OnLoggedIn(saved); else ShowLogin();
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：" + ex.Message, "DRAVIDEX", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void ShowLogin()
        {
            _loginWindow = new LoginWindow(_composition.CreateLoginViewModel(_update, OnLoggedIn));
            _loginWindow.Closed += (_, _) => { if (_session == null) Shutdown(); };
            _loginWindow.Show();
        }

        private void OnLoggedIn(DraviDex.Api.LoginSession login)
        {
            CashierWindow cashier = null;
            _session = _composition.StartSession(login, () =>
            {
                cashier.Close();
                _session.Dispose();
                _session = null;
                ShowLogin();
            });
            var s = _session;
            cashier = new CashierWindow(
                s.ViewModel, s.PrinterStore, s.SalesRepository, login.MerchantId, s.SearchCustomers, s.ReturnOrder, s.ScaleStore,
                s.ServerSalesHistory, s.FindLocalSaleOrder, s.ReturnServerOrder, s.LoadShift, s.CloseShift, s.Logout, login.EmployeeName,
                s.CreditRepayment, s.OutboxStore, s.DrainOutbox, login.IsBoss, s.ShiftAuditStore, s.ReturnReceiptRepository,
                s.CustomerDisplayPreferences, s.QuickSaleReports, s.MemberLookup, s.PromoSlideLibrary, s.PromoUploads,
                _update, s.UiPreferencesStore, s.PointsMall,
                s.LoadShiftHistory, s.TestMode, new PaymentAnnouncementService());
            MainWindow = cashier;
            cashier.Show();
            _loginWindow?.Close();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _session?.Dispose();
            _composition?.Dispose();
            _guard?.Dispose();
            base.OnExit(e);
        }
    }
}
