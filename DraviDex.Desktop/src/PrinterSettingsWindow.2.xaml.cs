/*
 * Shows printer settings, binding the supplied PrinterSettingsViewModel as its data context.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class PrinterSettingsWindow : Window
    {
        public PrinterSettingsWindow(PrinterSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
