/*
 * Code-behind for the borderless sign-in window, bound to a LoginViewModel. It keeps the
 * PasswordBox and the view model's Password in step in both directions and routes on-screen numpad
 * keys to whichever of the phone or password box last had focus. Mouse presses on empty parts of
 * the surface drag the window and double-clicks toggle maximise, while presses inside buttons,
 * text boxes and similar controls are left to those controls. On load it focuses the password box
 * when a phone is already filled in, and it starts an update check without waiting for it. The
 * language button toggles the app's UI language and reapplies it to this window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DraviDex.Desktop
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Tells the numpad which box to edit. Clicking a numpad button can move keyboard focus
        /// onto that button, so the target comes from the last GotKeyboardFocus of the phone or
        /// password box, not from the current focus. It defaults to the password box.
        /// </summary>
        private string _activeField = "password";

        public LoginWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Localization is applied only when the running application is App; otherwise the
            // window keeps its XAML text.
            if (Application.Current is App application)
            {
                application.Localization.Apply(this);
            }

            ApplyLanguageLabel();

            // The login ViewModel keeps its own Password property synchronised with
            // the PasswordBox so validation can react without storing the secret in
            // arbitrary text bindings. Treat an empty ViewModel password as an
            // explicit clear request, otherwise PasswordBox acts as the source and
            // never empties after a failed attempt.
            viewModel.PropertyChanged += (_, args) =>
            {
                // Only an empty view model password is pushed into the box; non-empty values
                // always flow the other way through OnPasswordChanged. The check that the box is
                // not already empty also stops a loop, because clearing the box raises
                // PasswordChanged, which writes an empty string back.
                if (args.PropertyName == nameof(LoginViewModel.Password)
                    && string.IsNullOrEmpty(viewModel.Password)
                    && !string.IsNullOrEmpty(PasswordBox.Password))
                {
                    PasswordBox.Password = string.Empty;
                }
            };
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel viewModel
                && viewModel.IsCredentialsStep
                && !string.IsNullOrWhiteSpace(viewModel.Phone))
            {
                // Returning with a saved phone -> go straight to the password.
                PasswordBox.Focus();
            }

            // Check for new versions quietly on open.
            if (DataContext is LoginViewModel login && login.Update is not null)
            {
                // The task is discarded, so the window finishes loading without waiting for the
                // check.
                _ = login.Update.CheckOnlyAsync();
            }
        }

        /// <summary>
        /// As a Preview handler on the root grid, this sees a press before any child does. The
        /// press is ignored when its source is not a DependencyObject or lies inside an interactive
        /// control, so that control still receives it.
        /// </summary>
        private void OnSurfacePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Keep button/link hit testing intact while still allowing the borderless
            // login surface to move like the rest of the POS chrome.
            if (e.OriginalSource is not DependencyObject source || IsInteractiveElement(source))
            {
                return;
            }

            // A second click within the double-click interval toggles maximise instead of starting
            // a drag.
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                e.Handled = true;
                return;
            }

            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // The mouse can be released between the hit test and DragMove.
            }
        }

        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void OnPhoneFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _activeField = "phone";
        }

        private void OnPasswordFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _activeField = "password";
        }

        private void OnNumpadDigit(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a non-empty string act as digits. The backspace and clear
            // buttons have no Tag and use their own handlers.
            if (sender is not Button { Tag: string digit } || string.IsNullOrEmpty(digit)) return;
            if (_activeField == "phone")
            {
                // Appending to Text updates Phone through the binding. The caret is then moved to
                // the end so keyboard typing continues after the new digit.
                PhoneBox.Text += digit;
                PhoneBox.CaretIndex = PhoneBox.Text.Length;
            }
            else
            {
                // This change raises PasswordChanged, so the view model's Password is updated as
                // well.
                PasswordBox.Password += digit;
            }
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            if (_activeField == "phone")
            {
                if (PhoneBox.Text.Length > 0)
                {
                    // Always removes the last character, wherever the caret is, so 138 becomes 13.
                    // An empty box is left as it is.
                    PhoneBox.Text = PhoneBox.Text.Substring(0, PhoneBox.Text.Length - 1);
                    PhoneBox.CaretIndex = PhoneBox.Text.Length;
                }
            }
            else
            {
                if (PasswordBox.Password.Length > 0)
                    PasswordBox.Password = PasswordBox.Password.Substring(0, PasswordBox.Password.Length - 1);
            }
        }

        private void OnClearActive(object sender, RoutedEventArgs e)
        {
            if (_activeField == "phone")
            {
                PhoneBox.Clear();
                // Focusing the box again sends keyboard input back to the cleared field after the
                // click on C.
                PhoneBox.Focus();
            }
            else
            {
                PasswordBox.Clear();
                PasswordBox.Focus();
            }
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property, so keep it synchronised
            // with the ViewModel directly instead of binding.
            if (DataContext is LoginViewModel viewModel && sender is PasswordBox passwordBox)
            {
                viewModel.Password = passwordBox.Password;
            }
        }

        private void OnLanguageButtonClick(object sender, RoutedEventArgs e)
        {
            if (Application.Current is not App application)
            {
                return;
            }

            // Any language other than Uyghur switches to Uyghur, so repeated clicks alternate
            // between the two.
            application.Localization.SetLanguage(application.Localization.Current == UiLanguage.Uyghur
                ? UiLanguage.Chinese
                : UiLanguage.Uyghur);
            application.Localization.Apply(this);
            ApplyLanguageLabel();
        }

        private void ApplyLanguageLabel()
        {
            var application = Application.Current as App;
            // The tooltip names the language a click will switch to. Without an App instance the
            // comparison is false and the Uyghur label is shown.
            UiLocalizationService.SetToolTip(
                LanguageButton,
                application?.Localization.Current == UiLanguage.Uyghur ? "中文" : "ئۇيغۇرچە");
            UiLocalizationService.SetContent(LoginButton, "登录");
            UiLocalizationService.SetContent(SwitchMerchantButton, "切换商户号");
        }

        /// <summary>
        /// Internal, so other classes in the assembly can re-run the label update after a language
        /// change.
        /// </summary>
        internal void RefreshLanguageUi()
        {
            ApplyLanguageLabel();
        }

        private static bool IsInteractiveElement(DependencyObject source)
        {
            // Each FindAncestor call walks from the source itself up to the root, so a press on
            // any part of a control's template counts as a press on that control.
            return FindAncestor<ButtonBase>(source) != null
                || FindAncestor<TextBoxBase>(source) != null
                || FindAncestor<PasswordBox>(source) != null
                || FindAncestor<ComboBox>(source) != null
                || FindAncestor<ScrollBar>(source) != null
                || FindAncestor<Thumb>(source) != null
                || FindAncestor<Slider>(source) != null
                || FindAncestor<ListBoxItem>(source) != null;
        }

        private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
        {
            while (source != null)
            {
                if (source is T typed)
                {
                    return typed;
                }

                source = GetParent(source);
            }

            return null;
        }

        // Text elements such as Run are ContentElements and are not part of the visual tree.
        private static DependencyObject? GetParent(DependencyObject value)
        {
            // VisualTreeHelper.GetParent accepts only Visual and Visual3D objects, so content
            // elements are resolved first through ContentOperations and then through their logical
            // parent. A null result ends the walk in FindAncestor.
            if (value is ContentElement contentElement)
            {
                var contentParent = ContentOperations.GetParent(contentElement);
                if (contentParent != null)
                {
                    return contentParent;
                }

                if (contentElement is FrameworkContentElement frameworkContentElement)
                {
                    return frameworkContentElement.Parent;
                }

                return null;
            }

            return VisualTreeHelper.GetParent(value);
        }
    }
}
