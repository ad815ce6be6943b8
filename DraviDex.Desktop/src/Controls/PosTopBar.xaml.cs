/*
 * Top bar that forwards its button clicks to the host as parameterless events and keeps its own
 * labels in step with the app's localization service. It subscribes to LanguageChanged on Loaded
 * and unsubscribes on Unloaded, and each language change reruns the text refresh and the
 * width-based layout. The sales-mode caption lives inside the toggle's template, so it is found by
 * name at run time. Voice state is held locally and mirrored in the icon and tooltip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DraviDex.Desktop.Controls
{
    public partial class PosTopBar : UserControl
    {
        /// <summary>
        /// Taken from App on Loaded and cleared on Unloaded; while it is null, every Uyghur check
        /// is false and the Chinese texts are used.
        /// </summary>
        private UiLocalizationService _localization;

        public event EventHandler BarcodeRequested;
        public event EventHandler HoldRequested;
        public event EventHandler ResumeRequested;
        public event EventHandler HistoryRequested;
        public event EventHandler LanguageRequested;
        public event EventHandler VoiceToggleRequested;
        public event EventHandler MinimizeRequested;
        public event EventHandler MaximizeRequested;
        public event EventHandler CloseRequested;
        /// <summary>
        /// Starts true to match the VolumeHigh icon set in the markup.
        /// </summary>
        private bool _voiceEnabled = true;

        public PosTopBar()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            SizeChanged += OnSizeChanged;
            // Runs before Loaded, while _localization is still null, so the first weekday text is
            // always the zh-CN one.
            RefreshDateText();
        }

        private void OnBarcodeRequested(object sender, RoutedEventArgs e) => Raise(BarcodeRequested);

        private void OnHoldRequested(object sender, RoutedEventArgs e) => Raise(HoldRequested);

        private void OnResumeRequested(object sender, RoutedEventArgs e) => Raise(ResumeRequested);

        private void OnHistoryRequested(object sender, RoutedEventArgs e) => Raise(HistoryRequested);

        private void OnLanguageRequested(object sender, RoutedEventArgs e) => Raise(LanguageRequested);

        /// <summary>
        /// The state and icon change before the event is raised; the event carries no value, and
        /// the host can call SetVoiceEnabled to set the state explicitly.
        /// </summary>
        private void OnVoiceRequested(object sender, RoutedEventArgs e)
        {
            _voiceEnabled = !_voiceEnabled;
            SetVoiceEnabled(_voiceEnabled);
            Raise(VoiceToggleRequested);
        }

        public void SetVoiceEnabled(bool enabled)
        {
            _voiceEnabled = enabled;
            if (VoiceIcon != null)
            {
                VoiceIcon.Kind = enabled
                    ? MaterialDesignThemes.Wpf.PackIconKind.VolumeHigh
                    : MaterialDesignThemes.Wpf.PackIconKind.VolumeOff;
            }

            if (VoiceButton != null)
            {
                VoiceButton.ToolTip = UiLocalizationService.TranslateCurrent(enabled
                    ? "关闭语音播报"
                    : "开启语音播报");
            }
        }

        public void SetLanguageLabel(string chineseLabel)
        {
            UiLocalizationService.SetText(LanguageText, chineseLabel);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _localization = (Application.Current as App)?.Localization;
            if (_localization != null)
            {
                // Removing first keeps a control that is loaded more than once from subscribing
                // twice.
                _localization.LanguageChanged -= OnLanguageChanged;
                _localization.LanguageChanged += OnLanguageChanged;
            }

            // Queued at Loaded priority so the template lookup and the width reading happen after
            // pending layout work.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshLocalizedTemplateText();
                UpdateResponsiveLayout();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_localization != null)
            {
                _localization.LanguageChanged -= OnLanguageChanged;
                _localization = null;
            }
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            RefreshLocalizedTemplateText();
            UpdateResponsiveLayout();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateResponsiveLayout();
        }

        /// <summary>
        /// Handles both Checked and Unchecked and is also called directly to refresh the caption;
        /// before the template is applied the lookup returns null and nothing changes.
        /// </summary>
        private void OnSalesModeChanged(object sender, RoutedEventArgs e)
        {
            var modeText = FindTemplateText(SalesModeToggle, "ModeText");
            if (modeText != null)
            {
                UiLocalizationService.SetText(modeText, SalesModeToggle.IsChecked == true ? "箱售模式" : "零售模式");
            }
        }

        private void RefreshLocalizedTemplateText()
        {
            var uyghur = _localization != null && _localization.Current == UiLanguage.Uyghur;
            SetLanguageLabel(uyghur ? "中文" : "维吾尔语");
            OnSalesModeChanged(SalesModeToggle, new RoutedEventArgs());
            SetVoiceEnabled(_voiceEnabled);
            RefreshDateText();
        }

        /// <summary>
        /// At a width of 1100 the date is hidden (below 1180), the night-mode button stays (at
        /// least 1060), the shop name is capped at 130 and the barcode button is 156 wide (between
        /// 1080 and 1240). The sales-mode toggle widens to 132 only in Uyghur.
        /// </summary>
        private void UpdateResponsiveLayout()
        {
            if (CenterActions == null)
            {
                return;
            }

            var uyghur = _localization != null && _localization.Current == UiLanguage.Uyghur;
            var width = ActualWidth;

            if (DateText != null)
            {
                DateText.Visibility = width >= 1180 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (NightModeButton != null)
            {
                NightModeButton.Visibility = width >= 1060 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (ShopNameText != null)
            {
                ShopNameText.MaxWidth = width < 1120 ? 130 : 220;
            }

            if (BarcodeButton != null)
            {
                BarcodeButton.Width = width < 1080 ? 132 : width < 1240 ? 156 : 180;
            }

            if (SalesModeToggle != null)
            {
                SalesModeToggle.Width = uyghur ? 132 : 104;
            }
        }

        /// <summary>
        /// Only construction and RefreshLocalizedTemplateText call this, so the shown date is not
        /// advanced on its own while the bar stays loaded.
        /// </summary>
        private void RefreshDateText()
        {
            if (DateText == null)
            {
                return;
            }

            // The weekday follows the UI language, and the date part uses the same yyyy-MM-dd
            // pattern for both.
            var weekday = _localization != null && _localization.Current == UiLanguage.Uyghur
                ? UyghurWeekday(DateTime.Now.DayOfWeek)
                : DateTime.Now.ToString("dddd", CultureInfo.GetCultureInfo("zh-CN"));
            DateText.Text = DateTime.Now.ToString("yyyy-MM-dd") + " " + weekday;
        }

        /// <summary>
        /// Fixed Uyghur-script name for each DayOfWeek; Sunday is the default branch.
        /// </summary>
        private static string UyghurWeekday(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Monday:
                    return "دۈشەنبە";
                case DayOfWeek.Tuesday:
                    return "سەيشەنبە";
                case DayOfWeek.Wednesday:
                    return "چارشەنبە";
                case DayOfWeek.Thursday:
                    return "پەيشەنبە";
                case DayOfWeek.Friday:
                    return "جۈمە";
                case DayOfWeek.Saturday:
                    return "شەنبە";
                default:
                    return "يەكشەنبە";
            }
        }

        /// <summary>
        /// Returns null when the control or its template is missing, or when the named part is not
        /// a TextBlock.
        /// </summary>
        private static TextBlock FindTemplateText(Control control, string name)
        {
            return control?.Template?.FindName(name, control) as TextBlock;
        }

        private void OnMinimizeRequested(object sender, RoutedEventArgs e) => Raise(MinimizeRequested);

        private void OnMaximizeRequested(object sender, RoutedEventArgs e) => Raise(MaximizeRequested);

        private void OnCloseRequested(object sender, RoutedEventArgs e) => Raise(CloseRequested);

        /// <summary>
        /// The sender is always null, so handlers can't tell which bar raised the event; with no
        /// subscribers nothing happens.
        /// </summary>
        private static void Raise(EventHandler handler)
        {
            handler?.Invoke(null, EventArgs.Empty);
        }
    }
}
