/*
 * Hosts the scale settings view model as the data context and stops any live preview when the
 * window closes.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    /// <summary>电子秤连接设置窗口。</summary>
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
