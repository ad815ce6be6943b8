/*
 * Creates a StartupViewModel, sets it as the window's data context, then calls its Refresh once
 * during construction.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var shell = new StartupViewModel();
            DataContext = shell;
            shell.Refresh();
        }
    }
}
