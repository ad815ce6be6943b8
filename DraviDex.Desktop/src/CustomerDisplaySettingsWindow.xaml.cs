/*
 * Stores and edits the customer display's preferences: whether it opens automatically and which
 * monitor it uses. CustomerDisplayPreferencesStore reads and writes them as XML at one path. The
 * settings window loads them into a checkbox and a monitor list built from the connected screens,
 * then saves the user's choice back through the same store.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace DraviDex.Desktop
{
    public sealed class CustomerDisplayPreferences
    {
        /// <summary>
        /// These defaults apply when no file exists or it cannot be read.
        /// </summary>
        public bool AutoOpen { get; set; } = true;
        public string MonitorDeviceName { get; set; } = string.Empty;
    }

    public sealed class CustomerDisplayPreferencesStore
    {
        private readonly string _path;

        public CustomerDisplayPreferencesStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Customer display settings path is required.", "path");
            _path = path;
        }

        /// <summary>
        /// A missing file, or any read or parse error, yields default preferences instead of an
        /// exception.
        /// </summary>
        public CustomerDisplayPreferences Load()
        {
            try
            {
                if (!System.IO.File.Exists(_path)) return new CustomerDisplayPreferences();
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(CustomerDisplayPreferences));
                using (var input = System.IO.File.OpenRead(_path))
                    return (CustomerDisplayPreferences)serializer.Deserialize(input) ?? new CustomerDisplayPreferences();
            }
            catch
            {
                return new CustomerDisplayPreferences();
            }
        }

        public void Save(CustomerDisplayPreferences preferences)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path));
            if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
            // Serializing to a sibling temp file first means an interrupted write leaves the
            // previous settings file untouched.
            var temp = _path + ".tmp";
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(CustomerDisplayPreferences));
            using (var output = System.IO.File.Create(temp))
                serializer.Serialize(output, preferences);
            // File.Replace needs the target to exist, so the first save moves the temp file into
            // place instead.
            if (System.IO.File.Exists(_path)) System.IO.File.Replace(temp, _path, null);
            else System.IO.File.Move(temp, _path);
        }
    }

    public partial class CustomerDisplaySettingsWindow : Window
    {
        private readonly CustomerDisplayPreferencesStore _store;

        public CustomerDisplaySettingsWindow(CustomerDisplayPreferencesStore store)
        {
            InitializeComponent();
            _store = store;
            Load();
        }

        private void Load()
        {
            var preferences = _store.Load();
            AutoOpenCheckBox.IsChecked = preferences.AutoOpen;
            var screens = Screen.AllScreens;
            foreach (var screen in screens)
            {
                var primary = screen.Primary;
                // The primary screen is listed only when it is the sole screen, so with two or
                // more monitors only secondary ones can be chosen.
                if (!primary || screens.Length <= 1)
                    MonitorComboBox.Items.Add(new MonitorOption
                    {
                        DeviceName = screen.DeviceName,
                        DisplayName = UiLocalizationService.TranslateCurrent(screen.DeviceName
                            + (primary ? "（主显示器）" : "（第二显示器）") + " " + screen.Bounds.Width + "×" + screen.Bounds.Height)
                    });
            }
            // Selection falls back in order: the saved device name, then the first non-primary
            // screen, then the first item. With a single monitor, that last fallback is the
            // primary screen.
            MonitorComboBox.SelectedItem = MonitorComboBox.Items.OfType<MonitorOption>()
                .FirstOrDefault(item => item.DeviceName == preferences.MonitorDeviceName)
                ?? MonitorComboBox.Items.OfType<MonitorOption>().FirstOrDefault(
                    item => !screens.First(screen => screen.DeviceName == item.DeviceName).Primary)
                ?? MonitorComboBox.Items.OfType<MonitorOption>().FirstOrDefault();
            UiLocalizationService.SetText(StatusText,
                screens.Length >= 2 ? "已检测到 " + screens.Length + " 个显示器。"
                : "当前只检测到 1 个显示器；连接第二显示器后重新打开本设置。");
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var selected = MonitorComboBox.SelectedItem as MonitorOption;
            _store.Save(new CustomerDisplayPreferences
            {
                AutoOpen = AutoOpenCheckBox.IsChecked == true,
                MonitorDeviceName = selected == null ? string.Empty : selected.DeviceName
            });
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }

        /// <summary>
        /// Pairs the device name that gets saved with the text shown in the list.
        /// </summary>
        private sealed class MonitorOption
        {
            public string DeviceName { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
