/*
 * Opens a catalog window bound to the given view model and fills it from the local cache before it
 * is shown.
 */
using System.Windows;

namespace DraviDex.Desktop;

/// <summary>
/// 商品浏览/查价：收银台里的独立窗口，开窗即从本地缓存出图，
/// 可搜可刷新，浏览不等网络。
/// </summary>
public partial class CatalogWindow : Window
{
    public CatalogWindow(CatalogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.LoadCached();
    }
}
