/*
 * Holds the goods shown in the catalog. The full list for one merchant is read from the local
 * cache repository, and the visible Items are rebuilt from it by category and search text whenever
 * either changes. A sync delegate pulls from the server. After it succeeds or fails, the cache is
 * reread and the categories and items are rebuilt. RebuildCategories runs before ApplyFilter so
 * that a selection that no longer exists is dropped first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Data;

namespace DraviDex.Desktop
{
public sealed class CatalogViewModel : ObservableObject
{
    private readonly string _merchantId;
    private readonly GoodsCacheRepository _repository;
    private readonly Func<Task<int>> _sync;
    private bool _isLoading;
    private bool _refreshingCategories;
    /// <summary>
    /// Unfiltered snapshot. Items is only refilled from this list, by ApplyFilter.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<CachedGoods> _allItems = new CachedGoods[0];
    private string _searchText = string.Empty;
    private string _selectedTopCategoryId = string.Empty;
    private string _statusText = "正在读取本地商品缓存...";

    public CatalogViewModel(string merchantId, GoodsCacheRepository repository, Func<Task<int>> sync)
    {
        _merchantId = string.IsNullOrWhiteSpace(merchantId) ? throw new ArgumentException("Merchant id is required.", nameof(merchantId)) : merchantId;
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        Items = new System.Collections.ObjectModel.ObservableCollection<CachedGoods>();
        Categories = new System.Collections.ObjectModel.ObservableCollection<CategoryFilterOption>();
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading);
    }

    public System.Collections.ObjectModel.ObservableCollection<CachedGoods> Items { get; }
    public System.Collections.ObjectModel.ObservableCollection<CategoryFilterOption> Categories { get; }
    public string SearchText { get { return _searchText; } set { if (SetProperty(ref _searchText, value)) ApplyFilter(); } }
    public string SelectedTopCategoryId
    {
        get { return _selectedTopCategoryId; }
        set
        {
            var normalized = value ?? string.Empty;
            // While RebuildCategories clears the option list, selection changes pushed by the
            // ComboBox binding are stored but do not refilter.
            if (SetProperty(ref _selectedTopCategoryId, normalized) && !_refreshingCategories)
                ApplyFilter();
        }
    }
    public string StatusText { get { return _statusText; } private set { SetProperty(ref _statusText, value); } }
    public bool IsLoading { get { return _isLoading; } private set { if (SetProperty(ref _isLoading, value)) ((AsyncRelayCommand)RefreshCommand).RaiseCanExecuteChanged(); } }
    public ICommand RefreshCommand { get; }

    public void LoadCached()
    {
        _allItems = _repository.GetAll(_merchantId);
        RebuildCategories();
        ApplyFilter();
        StatusText = _allItems.Count == 0 ? "本地暂无商品缓存，正在等待同步。" : "已从本地缓存加载 " + _allItems.Count + " 个商品。";
    }

    public async Task RefreshAsync()
    {
        // Blocks a second run while one is in progress. The command's CanExecute uses the same
        // flag.
        if (IsLoading) return;
        IsLoading = true;
        StatusText = "正在从服务器同步商品...";
        try
        {
            // Resumes on the UI thread, which is needed because Items and Categories are bound
            // collections. The status shows the count the sync returns, not the cached count.
            var synced = await _sync().ConfigureAwait(true);
            _allItems = _repository.GetAll(_merchantId);
            RebuildCategories();
            ApplyFilter();
            StatusText = "同步完成，共 " + synced + " 个商品。";
        }
        catch (Exception ex)
        {
            // Any failure still rereads the cache, so the list shows whatever was stored before.
            _allItems = _repository.GetAll(_merchantId);
            RebuildCategories();
            ApplyFilter();
            StatusText = _allItems.Count == 0 ? "网络不可用，本地也没有商品缓存。" : "网络不可用，已显示本地缓存；" + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        var search = (SearchText ?? string.Empty).Trim();
        var filtered = _allItems.AsEnumerable();
        if (!string.IsNullOrEmpty(SelectedTopCategoryId))
        {
            // This literal must match CategoryFilterOption.UncategorizedId. That option gathers
            // goods whose top category id is blank.
            filtered = SelectedTopCategoryId == "__uncategorized__"
                ? filtered.Where(item => string.IsNullOrWhiteSpace(item.TopCategoryId))
                : filtered.Where(item => string.Equals(item.TopCategoryId, SelectedTopCategoryId, StringComparison.Ordinal));
        }
        if (!string.IsNullOrEmpty(search))
        {
            // Case-insensitive substring match on name or barcode after trimming, so " 690 " finds
            // barcode "6901234".
            filtered = filtered.Where(item =>
                (item.Name ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (item.Barcode ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        Items.Clear();
        foreach (var item in filtered) Items.Add(item);
    }

    private void RebuildCategories()
    {
        var selected = SelectedTopCategoryId;
        var options = CategoryFilterOption.Build(_allItems);
        _refreshingCategories = true;
        Categories.Clear();
        foreach (var option in options) Categories.Add(option);
        // Writes the field directly to restore the selection held before the clear. If that id is
        // no longer among the options, it falls back to empty, meaning all goods. The change is
        // then raised so the ComboBox picks it up.
        _selectedTopCategoryId = string.IsNullOrEmpty(selected) || System.Linq.Enumerable.Any(Categories, option => option.Id == selected)
            ? selected
            : string.Empty;
        _refreshingCategories = false;
        OnPropertyChanged(nameof(SelectedTopCategoryId));
    }
}
}
