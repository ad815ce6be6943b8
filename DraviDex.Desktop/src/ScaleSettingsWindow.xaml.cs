/*
 * Binds the scale settings view model and stops any live preview when the window closes.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class ScaleSettingsWindow : Window
    {
        public ScaleSettingsWindow(ScaleSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Closed += (_, _) => viewModel.StopPreview();
        }
    }
}
