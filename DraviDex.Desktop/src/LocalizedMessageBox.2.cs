/*
 * Wraps eight MessageBox.Show overloads, four of them taking an owner window. Each routes the
 * message and caption through UiLocalizationService.TranslateCurrent before showing them. Buttons,
 * icon, owner and the returned result pass through unchanged.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public static class LocalizedMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return MessageBox.Show(Text(messageBoxText));
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return MessageBox.Show(Text(messageBoxText), Text(caption));
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(Text(messageBoxText), Text(caption), button);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(Text(messageBoxText), Text(caption), button, icon);
        }

        /// <summary>
        /// Overloads taking an owner make the box modal to that window.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            return MessageBox.Show(owner, Text(messageBoxText));
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption)
        {
            return MessageBox.Show(owner, Text(messageBoxText), Text(caption));
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(owner, Text(messageBoxText), Text(caption), button);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(owner, Text(messageBoxText), Text(caption), button, icon);
        }

        /// <summary>
        /// Single point of translation for every overload, so a change here affects all dialog text
        /// shown through this class.
        /// </summary>
        private static string Text(string value)
        {
            return UiLocalizationService.TranslateCurrent(value);
        }
    }
}
