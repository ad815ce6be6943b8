/*
 * Stands in for MessageBox.Show and offers the same overload shapes. Each shorter overload fills
 * in defaults: an empty caption, OK, no icon and no owner. All of them end in the five-argument
 * form, which translates the text and caption, shows a MaterialMessageWindow modally and returns
 * the result it reports.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public static class LocalizedMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(null, messageBoxText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(null, messageBoxText, caption, button, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(null, messageBoxText, caption, button, icon);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            return Show(owner, messageBoxText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
        {
            return Show(owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(owner, messageBoxText, caption, button, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(
            Window owner,
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon)
        {
            // With no owner the dialog centers on the screen, and otherwise it centers over the
            // owner.
            var dialog = new MaterialMessageWindow(
                Text(messageBoxText),
                Text(caption),
                button,
                icon)
            {
                Owner = owner,
                WindowStartupLocation = owner == null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner
            };
            // ShowDialog blocks until the dialog closes. Result is read only after that, so it
            // reflects how the user dismissed the dialog.
            dialog.ShowDialog();
            return dialog.Result;
        }

        /// <summary>
        /// The text and caption are passed through TranslateCurrent for the current UI language,
        /// and that includes an empty caption.
        /// </summary>
        private static string Text(string value)
        {
            return UiLocalizationService.TranslateCurrent(value);
        }
    }
}
