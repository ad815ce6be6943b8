/*
 * Places the customer-facing window when it loads. It goes maximized onto a secondary monitor,
 * preferring the saved one, or is centered on the primary screen when there is none. The chosen
 * monitor is written back so the next start finds the same device.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace DraviDex.Desktop
{
    public partial class CustomerDisplayWindow : Window
    {
        private readonly CustomerDisplayPreferencesStore _preferencesStore;

        public CustomerDisplayWindow(CashierViewModel viewModel, CustomerDisplayPreferencesStore preferencesStore = null)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException("viewModel");
            _preferencesStore = preferencesStore;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var preferences = _preferencesStore == null ? new CustomerDisplayPreferences() : _preferencesStore.Load();
            // A saved name that matches the primary screen is ignored. Without a match, the first
            // non-primary screen is used.
            var target = Screen.AllScreens.FirstOrDefault(screen =>
                !screen.Primary && !string.IsNullOrWhiteSpace(preferences.MonitorDeviceName)
                && screen.DeviceName == preferences.MonitorDeviceName)
                ?? Screen.AllScreens.FirstOrDefault(screen => !screen.Primary);
            if (target != null)
            {
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // Screen work areas are in device pixels, while WPF positions are in
                // device-independent units; this transform scales by DPI, so at 150% a 1920-pixel
                // width becomes 1280 units.
                var fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
                var topLeft = fromDevice.Transform(new Point(target.WorkingArea.Left, target.WorkingArea.Top));
                var size = fromDevice.Transform(new Vector(target.WorkingArea.Width, target.WorkingArea.Height));
                Left = topLeft.X;
                Top = topLeft.Y;
                Width = size.X;
                Height = size.Y;
                // The window is positioned onto the target while in Normal state, then maximized
                // so it fills that monitor.
                WindowState = WindowState.Maximized;
                if (_preferencesStore != null)
                    _preferencesStore.Save(new CustomerDisplayPreferences
                    {
                        AutoOpen = preferences.AutoOpen,
                        MonitorDeviceName = target.DeviceName
                    });
            }
            else
            {
                var primary = Screen.PrimaryScreen;
                // Centering clamps to the left or top edge when the window is larger than the work
                // area.
                Left = primary.WorkingArea.Left + Math.Max(0, (primary.WorkingArea.Width - Width) / 2);
                Top = primary.WorkingArea.Top + Math.Max(0, (primary.WorkingArea.Height - Height) / 2);
            }
        }
    }
}
