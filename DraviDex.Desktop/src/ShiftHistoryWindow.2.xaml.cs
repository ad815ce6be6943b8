/*
 * Code-behind that binds the shift history window to its view model and closes the window on
 * OnClose.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class ShiftHistoryWindow
    {
        public ShiftHistoryWindow(ShiftHistoryViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
