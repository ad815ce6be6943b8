/*
 * Shows a customer-facing mirror of the cashier's cart, plus a settings dialog for it.
 * CustomerDisplayWindow wraps the cashier view model in a CustomerDisplayViewModel that becomes
 * its DataContext. On load, the window moves itself maximized onto a non-primary screen and stores
 * which screen it used. The view model listens to the cashier's lines, the cashier's property
 * changes and the promo library's Changed event, and raises notifications so exactly one of cart,
 * promo image or welcome is visible. It also runs a timer that rotates promo images only while the
 * cart is empty; Dispose removes every subscription and runs when the window closes. The settings
 * dialog fills its controls from the store under a _loading guard, validates and saves them, opens
 * or closes the display through caller-supplied delegates, and can send a test amount over a
 * serial port.
 */
using DraviDex.Data;
using DraviDex.Hardware.Displays;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace DraviDex.Desktop;

public partial class CustomerDisplayWindow : Window, ICustomerDisplaySessionTarget
{
    /// <summary>
    /// Kept so OnLoaded can read the monitor preference again and write back the screen actually
    /// used; when null, nothing is persisted.
    /// </summary>
    private readonly CustomerDisplayPreferencesStore? _preferencesStore;

    public CustomerDisplayWindow(object? viewModel, CustomerDisplayPreferencesStore? preferencesStore = null, PromoSlideLibrary? promoLibrary = null)
    {
        InitializeComponent();
        // Construction fails immediately unless the object passed is a CashierViewModel, the only
        // type the display view model accepts.
        var cashier = viewModel as CashierViewModel ?? throw new ArgumentException("Customer display requires a cashier view model.", nameof(viewModel));
        // A missing store, or a null result from Load, falls back to default preferences; only the
        // display mode is used here.
        var preferences = preferencesStore?.Load() ?? new CustomerDisplayPreferences();
        DataContext = new CustomerDisplayViewModel(cashier, promoLibrary, preferences.DisplayMode == CustomerDisplayMode.AmountOnly);
        _preferencesStore = preferencesStore;
        if (DataContext is CustomerDisplayViewModel display)
        {
            // The view model subscribes to the long-lived cashier and promo library, which keeps
            // it reachable from them; disposing on Closed detaches it.
            Closed += (_, _) => display.Dispose();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var preferences = _preferencesStore?.Load() ?? new CustomerDisplayPreferences();
        // Picks a non-primary screen whose DeviceName equals the saved name, else the first
        // non-primary screen. Example: screens A (primary), B, C with C saved gives C; with A or a
        // blank name saved it gives B, because both lookups skip the primary.
        var target = Forms.Screen.AllScreens.FirstOrDefault(screen =>
            !screen.Primary
            && !string.IsNullOrWhiteSpace(preferences.MonitorDeviceName)
            && screen.DeviceName == preferences.MonitorDeviceName)
            ?? Forms.Screen.AllScreens.FirstOrDefault(screen => !screen.Primary);
        // Screen areas are in device pixels; the window is placed in device-independent units.
        var fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
        // With no second screen the window stays an ordinary window centred in the primary working
        // area; Math.Max stops it starting left of or above that area when it is larger.
        if (target is null)
        {
            var primary = Forms.Screen.PrimaryScreen;
            var primaryTopLeft = fromDevice.Transform(new Point(primary.WorkingArea.Left, primary.WorkingArea.Top));
            var primarySize = fromDevice.Transform(new Vector(primary.WorkingArea.Width, primary.WorkingArea.Height));
            Left = primaryTopLeft.X + Math.Max(0, (primarySize.X - Width) / 2);
            Top = primaryTopLeft.Y + Math.Max(0, (primarySize.Y - Height) / 2);
            return;
        }

        // Returned to Normal first so the bounds below are applied before Maximized is set again
        // on the target screen.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        var topLeft = fromDevice.Transform(new Point(target.WorkingArea.Left, target.WorkingArea.Top));
        var size = fromDevice.Transform(new Vector(target.WorkingArea.Width, target.WorkingArea.Height));
        Left = topLeft.X;
        Top = topLeft.Y;
        Width = size.X;
        Height = size.Y;
        WindowState = WindowState.Maximized;
        // Stores the screen actually used, so a fallback choice becomes the saved monitor from
        // then on.
        if (_preferencesStore is not null)
        {
            preferences.MonitorDeviceName = target.DeviceName;
            _preferencesStore.Save(preferences);
        }
    }
}

/// <summary>
/// Decides which panel the customer sees and exposes discount and round-off text, keeping every
/// derived property's notification in step with the cashier.
/// </summary>
public sealed class CustomerDisplayViewModel : ObservableObject, IDisposable
{
    private readonly CashierViewModel _cashier;
    private readonly PromoSlideLibrary? _promoLibrary;
    /// <summary>
    /// Rotates promo images; it runs only while the cart is empty and the library has files.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Position in the library's Files; RefreshPromoState clamps it when the list shrinks.
    /// </summary>
    private int _promoIndex;
    private string _currentPromoImage = string.Empty;

    public CustomerDisplayViewModel(CashierViewModel cashier, PromoSlideLibrary? promoLibrary, bool amountOnly = false)
    {
        _cashier = cashier ?? throw new ArgumentNullException(nameof(cashier));
        _promoLibrary = promoLibrary;
        AmountOnly = amountOnly;
        if (_promoLibrary is not null)
        {
            _promoLibrary.Changed += OnPromoLibraryChanged;
        }
        _cashier.Lines.CollectionChanged += OnLinesChanged;
        _cashier.PropertyChanged += OnCashierPropertyChanged;
        _timer = new DispatcherTimer();
        // Interval and start are set only in RefreshPromoState, called just below.
        _timer.Tick += (_, _) => AdvancePromo();
        RefreshPromoState();
    }

    public CashierViewModel Cashier => _cashier;
    public bool AmountOnly { get; }
    public bool FullDetailsVisible => !AmountOnly;
    public bool AmountOnlyVisible => AmountOnly;
    /// <summary>
    /// The three panels are mutually exclusive: any cart line wins, a promo needs an empty cart and
    /// an image, and welcome covers the rest.
    /// </summary>
    public bool CartVisible => _cashier.Lines.Count > 0;
    public bool PromoVisible => !CartVisible && !string.IsNullOrWhiteSpace(CurrentPromoImage);
    public bool WelcomeVisible => !CartVisible && !PromoVisible;
    /// <summary>
    /// The two discounts are summed and floored at zero. For example, 5.00 plus -8.00 gives 0, so
    /// DiscountVisible is false and the row is hidden.
    /// </summary>
    public decimal TotalDiscountAmount => Math.Max(0m, _cashier.EffectiveDiscount + _cashier.MemberDiscount);
    public bool DiscountVisible => TotalDiscountAmount > 0m;
    /// <summary>
    /// Two decimals after the minus and yuan sign, e.g. 12.5 becomes "-￥12.50"; the separator
    /// follows the current culture.
    /// </summary>
    public string DiscountText => "-￥" + TotalDiscountAmount.ToString("0.00");
    public bool RoundOffVisible => _cashier.EffectiveRoundOff > 0m;
    public string RoundOffText => "-￥" + _cashier.EffectiveRoundOff.ToString("0.00");
    public string CurrentPromoImage
    {
        get => _currentPromoImage;
        private set
        {
            // Null is stored as empty so PromoVisible needs only its whitespace test; visibility
            // is re-raised only when the stored value actually changes.
            if (SetProperty(ref _currentPromoImage, value ?? string.Empty))
            {
                RaiseVisibility();
            }
        }
    }

    public string PromoStatus
    {
        get
        {
            var count = _promoLibrary?.Files.Count ?? 0;
            // The text is a plain literal whose {count} placeholder is filled by Replace, not by
            // interpolation; 3 files puts 3 in its place.
            return count == 0 ? "暂无宣传图片" : "{count} 张宣传图片".Replace("{count}", count.ToString());
        }
    }

    /// <summary>
    /// Brings the timer and current image back in line with the library; it runs from the
    /// constructor and on every library Changed event.
    /// </summary>
    public void RefreshPromoState()
    {
        if (_promoLibrary is null || _promoLibrary.Files.Count == 0)
        {
            _timer.Stop();
            _promoIndex = 0;
            CurrentPromoImage = string.Empty;
            RaiseVisibility();
            return;
        }

        // Keeps the index in range after the list shrinks: index 4 with 2 files left becomes 1.
        _promoIndex = Math.Max(0, Math.Min(_promoIndex, _promoLibrary.Files.Count - 1));
        CurrentPromoImage = _promoLibrary.Files[_promoIndex];
        // At least three seconds between slides: an interval of 0 or 1 gives 3 s, while 10 gives
        // 10 s.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(3, _promoLibrary.IntervalSeconds));
        // The image is still chosen while the cart has lines, but it stays hidden and does not
        // advance.
        if (!CartVisible)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
        RaiseVisibility();
        OnPropertyChanged(nameof(PromoStatus));
    }

    /// <summary>
    /// Undoes every subscription the constructor made and stops the timer.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _cashier.Lines.CollectionChanged -= OnLinesChanged;
        _cashier.PropertyChanged -= OnCashierPropertyChanged;
        if (_promoLibrary is not null)
        {
            _promoLibrary.Changed -= OnPromoLibraryChanged;
        }
    }

    /// <summary>
    /// Fires on any add, remove or clear. A non-empty cart stops rotation, an emptied one restarts
    /// it if files exist, and the discount properties are re-read as well.
    /// </summary>
    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (CartVisible)
        {
            _timer.Stop();
        }
        else if (_promoLibrary?.Files.Count > 0)
        {
            _timer.Start();
        }
        RaiseVisibility();
        RaiseDiscountState();
    }

    private void OnCashierPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four cashier properties re-raise the discount group; other cashier changes
        // are ignored here.
        if (string.Equals(e.PropertyName, nameof(CashierViewModel.Discount), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(CashierViewModel.MemberDiscount), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(CashierViewModel.EffectiveDiscount), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(CashierViewModel.EffectiveRoundOff), StringComparison.Ordinal))
        {
            RaiseDiscountState();
        }
    }

    private void OnPromoLibraryChanged(object? sender, EventArgs e)
    {
        RefreshPromoState();
    }

    /// <summary>
    /// Runs on each timer tick. If the cart filled or the library emptied since the last tick, the
    /// timer stops instead. Wrap example: with 3 files, index 2 advances to 0.
    /// </summary>
    private void AdvancePromo()
    {
        if (CartVisible || _promoLibrary is null || _promoLibrary.Files.Count == 0)
        {
            _timer.Stop();
            return;
        }

        _promoIndex = (_promoIndex + 1) % _promoLibrary.Files.Count;
        CurrentPromoImage = _promoLibrary.Files[_promoIndex];
    }

    /// <summary>
    /// Raised together because each of the three flags depends on the others.
    /// </summary>
    private void RaiseVisibility()
    {
        OnPropertyChanged(nameof(CartVisible));
        OnPropertyChanged(nameof(PromoVisible));
        OnPropertyChanged(nameof(WelcomeVisible));
    }

    /// <summary>
    /// All five discount and round-off values derive from the same cashier fields, so they are
    /// raised as a group.
    /// </summary>
    private void RaiseDiscountState()
    {
        OnPropertyChanged(nameof(TotalDiscountAmount));
        OnPropertyChanged(nameof(DiscountVisible));
        OnPropertyChanged(nameof(DiscountText));
        OnPropertyChanged(nameof(RoundOffVisible));
        OnPropertyChanged(nameof(RoundOffText));
    }
}

public partial class CustomerDisplaySettingsWindow : Window
{
    private readonly CustomerDisplayPreferencesStore _store;
    /// <summary>
    /// The delegates let the dialog query, open and close the display without holding the display
    /// window itself.
    /// </summary>
    private readonly Func<bool> _isDisplayOpen;
    private readonly Action _openDisplay;
    private readonly Action _closeDisplay;
    /// <summary>
    /// True while Load fills the controls, so change handlers triggered by those assignments do
    /// nothing.
    /// </summary>
    private bool _loading;

    public CustomerDisplaySettingsWindow(
        CustomerDisplayPreferencesStore store,
        Func<bool> isDisplayOpen,
        Action openDisplay,
        Action closeDisplay)
    {
        InitializeComponent();
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _isDisplayOpen = isDisplayOpen ?? throw new ArgumentNullException(nameof(isDisplayOpen));
        _openDisplay = openDisplay ?? throw new ArgumentNullException(nameof(openDisplay));
        _closeDisplay = closeDisplay ?? throw new ArgumentNullException(nameof(closeDisplay));
        // Runs after InitializeComponent, since it writes to the named controls.
        Load();
    }

    private void Load()
    {
        _loading = true;
        try
        {
            var preferences = _store.Load();
            AutoOpenCheckBox.IsChecked = preferences.AutoOpen;
            // Index 1 means amount only and anything else means full details; SavePreferences and
            // BuildPreferences use the same mapping.
            DisplayModeComboBox.SelectedIndex = preferences.DisplayMode == CustomerDisplayMode.AmountOnly ? 1 : 0;
            AmountDisplayEnabledCheckBox.IsChecked = preferences.AmountDisplayEnabled;
            // A blank stored template is shown as the "{amount}" default.
            AmountDisplayTemplateTextBox.Text = string.IsNullOrWhiteSpace(preferences.AmountDisplayTemplate)
                ? "{amount}"
                : preferences.AmountDisplayTemplate;
            LoadMonitors(preferences.MonitorDeviceName);
            LoadSerialPorts(preferences.AmountDisplayPortName);
            SelectComboItem(AmountDisplayBaudRateComboBox, preferences.AmountDisplayBaudRate.ToString());
            SelectComboItem(AmountDisplayProtocolComboBox, preferences.AmountDisplayProtocol.ToString());
            // Called explicitly because the protocol handler is skipped while _loading is set.
            UpdateProtocolTemplateState();
            RefreshDisplayState();
        }
        finally
        {
            // Cleared in finally so the handlers work again even if loading throws.
            _loading = false;
        }
    }

    /// <summary>
    /// With several screens only non-primary ones are listed; a lone screen is listed even though
    /// it is primary, so the list is not empty. Items are appended, not cleared first.
    /// </summary>
    private void LoadMonitors(string? preferredDeviceName)
    {
        var screens = Forms.Screen.AllScreens;
        foreach (var screen in screens)
        {
            if (screen.Primary && screens.Length > 1)
            {
                continue;
            }

            MonitorComboBox.Items.Add(new MonitorOption
            {
                DeviceName = screen.DeviceName,
                IsPrimary = screen.Primary,
                DisplayName = UiLocalizationService.TranslateCurrent($"{screen.DeviceName}{(screen.Primary ? "（主显示器）" : "（第二显示器）")} {screen.Bounds.Width}×{screen.Bounds.Height}")
            });
        }

        // Selection order: the saved device name, then the first non-primary item, then the first
        // item, else nothing.
        MonitorComboBox.SelectedItem =
            MonitorComboBox.Items.OfType<MonitorOption>().FirstOrDefault(item => string.Equals(item.DeviceName, preferredDeviceName, StringComparison.Ordinal))
            ?? MonitorComboBox.Items.OfType<MonitorOption>().FirstOrDefault(item => !item.IsPrimary)
            ?? MonitorComboBox.Items.OfType<MonitorOption>().FirstOrDefault();
        UiLocalizationService.SetText(StatusText, screens.Length >= 2 ? $"已检测到 {screens.Length} 个显示器。" : "当前只检测到 1 个显示器；可使用串口金额屏，或连接第二显示器。");
    }

    private void LoadSerialPorts(string? preferredPort)
    {
        string[] portNames;
        try
        {
            // Sorted case-insensitively; any exception while listing ports just leaves the list
            // empty.
            portNames = SerialPort.GetPortNames()
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            portNames = [];
        }

        AmountDisplayPortComboBox.Items.Clear();
        foreach (var portName in portNames)
        {
            AmountDisplayPortComboBox.Items.Add(portName);
        }

        // A saved port goes into Text even when it was not detected, so a manually typed COM name
        // is kept; otherwise the first detected port or blank is used.
        var selected = !string.IsNullOrWhiteSpace(preferredPort)
            ? preferredPort
            : portNames.FirstOrDefault();
        AmountDisplayPortComboBox.Text = selected ?? string.Empty;
    }

    /// <summary>
    /// On a validation failure the message appears in red and the dialog stays open; on success it
    /// saves and closes with true.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        var validationError = ValidatePreferences();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            UiLocalizationService.SetText(AmountDisplayTestStatusText, validationError);
            AmountDisplayTestStatusText.Foreground = Brushes.Firebrick;
            return;
        }

        SavePreferences();
        DialogResult = true;
    }

    private void OnOpenDisplay(object sender, RoutedEventArgs e)
    {
        // Saves first, so a display that reads the store while opening sees the current choices.
        SavePreferences();
        _openDisplay();
        RefreshDisplayState();
    }

    private void OnCloseDisplay(object sender, RoutedEventArgs e)
    {
        _closeDisplay();
        RefreshDisplayState();
    }

    /// <summary>
    /// Returns empty when valid, otherwise the message to show. Rules apply only when the serial
    /// display is enabled: the port must be non-blank, and the Template protocol needs a non-blank
    /// template.
    /// </summary>
    private string ValidatePreferences()
    {
        if (AmountDisplayEnabledCheckBox.IsChecked == true
            && string.IsNullOrWhiteSpace(AmountDisplayPortComboBox.Text))
        {
            return "启用串口金额屏时必须选择或填写 COM 串口。";
        }
        if (AmountDisplayEnabledCheckBox.IsChecked == true
            && AmountDisplayProtocolComboBox.SelectedItem is ComboBoxItem
            && string.Equals(SelectedProtocol().ToString(), AmountDisplayProtocol.Template.ToString(), StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(AmountDisplayTemplateTextBox.Text))
        {
            return "自定义金额格式不能为空。";
        }
        return string.Empty;
    }

    /// <summary>
    /// Writes the controls to the store: the port is trimmed, the baud and protocol use their
    /// fallbacks, and a blank template is saved as "{amount}".
    /// </summary>
    private void SavePreferences()
    {
        var selectedMonitor = MonitorComboBox.SelectedItem as MonitorOption;
        _store.Save(new CustomerDisplayPreferences
        {
            AutoOpen = AutoOpenCheckBox.IsChecked == true,
            MonitorDeviceName = selectedMonitor?.DeviceName ?? string.Empty,
            DisplayMode = DisplayModeComboBox.SelectedIndex == 1 ? CustomerDisplayMode.AmountOnly : CustomerDisplayMode.FullDetails,
            AmountDisplayEnabled = AmountDisplayEnabledCheckBox.IsChecked == true,
            AmountDisplayPortName = (AmountDisplayPortComboBox.Text ?? string.Empty).Trim(),
            AmountDisplayBaudRate = SelectedBaudRate(),
            AmountDisplayProtocol = SelectedProtocol(),
            AmountDisplayTemplate = string.IsNullOrWhiteSpace(AmountDisplayTemplateTextBox.Text)
                ? "{amount}"
                : AmountDisplayTemplateTextBox.Text.Trim()
        });
    }

    /// <summary>
    /// Tests the values currently in the controls without saving them, using a one-off service that
    /// sends 88.88. The result shows in green when sent and red otherwise.
    /// </summary>
    private void OnTestAmountDisplay(object sender, RoutedEventArgs e)
    {
        var preferences = BuildPreferences();
        if (!preferences.AmountDisplayEnabled || string.IsNullOrWhiteSpace(preferences.AmountDisplayPortName))
        {
            UiLocalizationService.SetText(AmountDisplayTestStatusText, "请先启用串口金额屏并选择 COM 串口。");
            AmountDisplayTestStatusText.Foreground = Brushes.Firebrick;
            return;
        }

        AmountDisplayTestStatusText.Foreground = Brushes.SteelBlue;
        UiLocalizationService.SetText(AmountDisplayTestStatusText, "正在发送测试金额...");
        // The lambda closes over this local snapshot, so the service sees exactly the values under
        // test.
        var service = new SerialAmountDisplayService(() => preferences.ToAmountDisplaySettings());
        try
        {
            var sent = service.SendTest(88.88m);
            UiLocalizationService.SetText(AmountDisplayTestStatusText, service.StatusText);
            AmountDisplayTestStatusText.Foreground = sent ? Brushes.SeaGreen : Brushes.Firebrick;
        }
        finally
        {
            // Disposed even when SendTest throws.
            service.Dispose();
        }
    }

    private CustomerDisplayPreferences BuildPreferences()
    {
        var selectedMonitor = MonitorComboBox.SelectedItem as MonitorOption;
        return new CustomerDisplayPreferences
        {
            AutoOpen = AutoOpenCheckBox.IsChecked == true,
            MonitorDeviceName = selectedMonitor?.DeviceName ?? string.Empty,
            DisplayMode = DisplayModeComboBox.SelectedIndex == 1 ? CustomerDisplayMode.AmountOnly : CustomerDisplayMode.FullDetails,
            AmountDisplayEnabled = AmountDisplayEnabledCheckBox.IsChecked == true,
            AmountDisplayPortName = (AmountDisplayPortComboBox.Text ?? string.Empty).Trim(),
            AmountDisplayBaudRate = SelectedBaudRate(),
            AmountDisplayProtocol = SelectedProtocol(),
            AmountDisplayTemplate = string.IsNullOrWhiteSpace(AmountDisplayTemplateTextBox.Text)
                ? "{amount}"
                : AmountDisplayTemplateTextBox.Text.Trim()
        };
    }

    /// <summary>
    /// Reads the baud rate from the selected item's Tag; a missing, non-numeric or non-positive Tag
    /// gives 9600, e.g. "abc" gives 9600.
    /// </summary>
    private int SelectedBaudRate()
    {
        return AmountDisplayBaudRateComboBox.SelectedItem is ComboBoxItem { Tag: string tag }
            && int.TryParse(tag, out var parsed)
            && parsed > 0
            ? parsed
            : 9600;
    }

    /// <summary>
    /// The Tag must parse as an AmountDisplayProtocol; otherwise EscPos is used.
    /// </summary>
    private AmountDisplayProtocol SelectedProtocol()
    {
        return AmountDisplayProtocolComboBox.SelectedItem is ComboBoxItem { Tag: string value }
            && Enum.TryParse<AmountDisplayProtocol>(value, out var protocol)
                ? protocol
                : AmountDisplayProtocol.EscPos;
    }

    /// <summary>
    /// Matches Tags by exact text, falling back to the first item, or null when the combo is empty.
    /// Load passes int and enum ToString results, so Tags must match those strings.
    /// </summary>
    private static void SelectComboItem(ComboBox combo, string tag)
    {
        var selected = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, tag, StringComparison.Ordinal));
        combo.SelectedItem = selected ?? (combo.Items.Count > 0 ? combo.Items[0] : null);
    }

    /// <summary>
    /// Only resets the hint text; events raised during Load are ignored.
    /// </summary>
    private void OnAmountDisplaySettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        AmountDisplayTestStatusText.Foreground = Brushes.SlateGray;
        UiLocalizationService.SetText(
            AmountDisplayTestStatusText,
            AmountDisplayEnabledCheckBox.IsChecked == true ? "可先点击“测试金额屏”验证硬件。" : "串口金额屏已关闭。");
    }

    private void OnAmountDisplayProtocolChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading)
        {
            UpdateProtocolTemplateState();
        }
    }

    private void UpdateProtocolTemplateState()
    {
        // Returns quietly if the template box has not been assigned yet when this runs.
        if (AmountDisplayTemplateTextBox is null)
        {
            return;
        }
        // The template can be edited only for the Template protocol; otherwise it is dimmed to 0.55
        // opacity but its text is kept.
        var customSelected = AmountDisplayProtocolComboBox.SelectedItem is ComboBoxItem
            && string.Equals(SelectedProtocol().ToString(), AmountDisplayProtocol.Template.ToString(), StringComparison.Ordinal);
        AmountDisplayTemplateTextBox.IsEnabled = customSelected;
        AmountDisplayTemplateTextBox.Opacity = customSelected ? 1.0 : 0.55;
    }

    /// <summary>
    /// Reads the live state through the delegate, so exactly one of the Open and Close buttons is
    /// enabled.
    /// </summary>
    private void RefreshDisplayState()
    {
        var open = _isDisplayOpen();
        UiLocalizationService.SetText(DisplayStatusText, open ? "顾客屏已打开" : "顾客屏已关闭");
        DisplayStatusText.Foreground = open ? Brushes.SeaGreen : Brushes.SlateGray;
        OpenDisplayButton.IsEnabled = !open;
        CloseDisplayButton.IsEnabled = open;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Closes without saving; anything already saved by OnOpenDisplay stays in the store.
        DialogResult = false;
    }

    /// <summary>
    /// Combo entry carrying the device name that is saved; IsPrimary drives the fallback selection.
    /// </summary>
    private sealed class MonitorOption
    {
        public string DeviceName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool IsPrimary { get; set; }
    }
}
