/*
 * Shows a themed replacement for the standard message box. The caption fills both the title bar
 * and the heading, the image picks an icon, and the button set decides which of the four buttons
 * appear. Each button writes its MessageBoxResult into Result and closes the dialog: OK and Yes
 * make ShowDialog return true, No and Cancel false.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class MaterialMessageWindow
    {
        public MaterialMessageWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            InitializeComponent();
            Title = caption;
            CaptionText.Text = caption;
            MessageText.Text = message;
            KindIcon.Kind = ResolveKind(image);
            ConfigureButtons(buttons);
        }

        /// <summary>
        /// Stays at MessageBoxResult.None, the enum default, when the window is closed without
        /// pressing a button.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// For example, YesNoCancel shows Yes, No and Cancel, makes Yes the Enter button and Cancel
        /// the Escape button; OK shows only the OK button.
        /// </summary>
        private void ConfigureButtons(MessageBoxButton buttons)
        {
            bool yesNo = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
            bool cancel = buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel;
            bool ok = buttons == MessageBoxButton.OK || buttons == MessageBoxButton.OKCancel;
            YesButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            NoButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Visibility = cancel ? Visibility.Visible : Visibility.Collapsed;
            OkButton.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            YesButton.IsDefault = yesNo;
            OkButton.IsDefault = ok;
            CancelButton.IsCancel = cancel;
        }

        /// <summary>
        /// Hand also covers Error and Stop, and Exclamation covers Warning; every other value,
        /// including None, shows the information icon.
        /// </summary>
        private static MaterialDesignThemes.Wpf.PackIconKind ResolveKind(MessageBoxImage image)
        {
            switch (image)
            {
                case MessageBoxImage.Hand: return MaterialDesignThemes.Wpf.PackIconKind.AlertCircle;
                case MessageBoxImage.Exclamation: return MaterialDesignThemes.Wpf.PackIconKind.AlertOutline;
                case MessageBoxImage.Question: return MaterialDesignThemes.Wpf.PackIconKind.Help;
                default: return MaterialDesignThemes.Wpf.PackIconKind.Information;
            }
        }

        private void OnOk(object sender, RoutedEventArgs e) { Result = MessageBoxResult.OK; DialogResult = true; }
        private void OnYes(object sender, RoutedEventArgs e) { Result = MessageBoxResult.Yes; DialogResult = true; }
        private void OnNo(object sender, RoutedEventArgs e) { Result = MessageBoxResult.No; DialogResult = false; }
        private void OnCancel(object sender, RoutedEventArgs e) { Result = MessageBoxResult.Cancel; DialogResult = false; }
    }
}
