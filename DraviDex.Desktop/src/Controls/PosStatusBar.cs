/*
 * Status strip showing its data context's StatusText (the cashier's), or 就绪 without one; the
 * constructor only loads its markup.
 */
using System.Windows.Controls;

namespace DraviDex.Desktop.Controls
{
    public partial class PosStatusBar : UserControl
    {
        public PosStatusBar()
        {
            InitializeComponent();
        }
    }
}
