/*
 * Creates a StartupViewModel, makes it the data context and calls Refresh once at construction.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            StartupViewModel viewModel = new StartupViewModel();
            DataContext = viewModel;
            viewModel.Refresh();
        }
    }
}
