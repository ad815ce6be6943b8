/*
 * Hosts the login view: binds the view model, keeps the password box and the view model's Password
 * in step both ways, and switches the app language from the language picker.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraviDex.Desktop
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// True while the constructor sets the picker's starting index, so that selection change is
        /// not taken as a user choice.
        /// </summary>
        private bool _settingLanguage = true;
        public LoginWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Index 1 is chosen only when the app reports Uyghur; with no App instance the
            // comparison is false and index 0 is used.
            LanguageBox.SelectedIndex = (Application.Current as App)?.Localization.Current == UiLanguage.Uyghur ? 1 : 0;
            _settingLanguage = false;
            viewModel.PropertyChanged += (_, args) =>
            {
                // When the view model clears Password the box is emptied too; the check skips the
                // write when the box is already blank.
                if (args.PropertyName == nameof(LoginViewModel.Password)
                    && string.IsNullOrEmpty(viewModel.Password)
                    && !string.IsNullOrEmpty(PasswordBox.Password))
                {
                    PasswordBox.Password = string.Empty;
                }
            };
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel viewModel && sender is PasswordBox box)
            {
                viewModel.Password = box.Password;
            }
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_settingLanguage) return;
            ComboBoxItem item = LanguageBox.SelectedItem as ComboBoxItem;
            App app = Application.Current as App;
            if (item == null || app == null) return;
            app.Localization.SetLanguage(string.Equals(item.Tag as string, "ug", System.StringComparison.Ordinal)
                ? UiLanguage.Uyghur
                : UiLanguage.ChineseSimplified);
        }
    }
}
