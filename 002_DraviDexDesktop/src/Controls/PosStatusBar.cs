/*
 * Fixed status strip; the constructor only loads its markup.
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
