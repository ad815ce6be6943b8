/*
 * Shows the return receipt history, binding the supplied ReturnReceiptHistoryViewModel as its data
 * context.
 */
using System.Windows;

namespace DraviDex.Desktop
{
    public partial class ReturnReceiptHistoryWindow : Window
    {
        public ReturnReceiptHistoryWindow(ReturnReceiptHistoryViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
