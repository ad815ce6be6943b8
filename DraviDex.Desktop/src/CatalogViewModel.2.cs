/*
 * Keeps a searchable list of one merchant's cached goods. LoadCached fills it from the local
 * repository without any network call. RefreshAsync runs the injected sync and then rereads the
 * repository, whether the sync succeeded or threw. _allItems holds the full snapshot, and
 * ApplyFilter rebuilds the bound Items collection from it after each reload or search change.
 * IsLoading disables RefreshCommand while a refresh runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Data;

namespace DraviDex.Desktop;

/// <summary>
/// 商品浏览：本地同步库读图，同步失败也能用缓存看货（离线常态）。
/// 刷新时再拉一次全量。
/// </summary>
public sealed class CatalogViewModel : ObservableObject
{
    private readonly string _merchantId;
    private readonly GoodsCacheRepository _repository;
    private readonly Func<Task<int>> _sync;
    private bool _isLoading;
    private IReadOnlyList<CachedGoods> _allItems = Array.Empty<CachedGoods>();
    private string _searchText = string.Empty;
    private string _statusText = "正在读取本地商品缓存...";

    public CatalogViewModel(string merchantId, GoodsCacheRepository repository, Func<Task<int>> sync)
    {
        // A blank merchant id is rejected at construction.
        _merchantId = string.IsNullOrWhiteSpace(merchantId)
            ? throw new ArgumentException("Merchant id is required.", nameof(merchantId))
            : merchantId;
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        Items = new ObservableCollection<CachedGoods>();
        // The refresh command can run only while not loading; the IsLoading setter raises
        // CanExecuteChanged so the button state follows.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading);
    }

    public ObservableCollection<CachedGoods> Items { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Filtering reruns only when the value actually changed.
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                ((AsyncRelayCommand)RefreshCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public ICommand RefreshCommand { get; }

    /// <summary>开窗即用本地图瞬间出货，不等网络。</summary>
    public void LoadCached()
    {
        _allItems = _repository.GetAll(_merchantId);
        ApplyFilter();
        StatusText = _allItems.Count == 0
            ? "本地暂无商品缓存，正在等待同步。"
            : "已从本地缓存加载 " + _allItems.Count + " 个商品。";
    }

    public async Task RefreshAsync()
    {
        // Guards against overlapping runs when RefreshAsync is called directly rather than through
        // the command.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        StatusText = "正在从服务器同步商品...";
        try
        {
            var done = await _sync();
            _allItems = _repository.GetAll(_merchantId);
            ApplyFilter();
            // The count comes from the sync result, not from the number of items just reread.
            StatusText = "同步完成，共 " + done + " 个商品。";
        }
        catch (Exception ex)
        {
            // 离线：继续看本地缓存。
            _allItems = _repository.GetAll(_merchantId);
            ApplyFilter();
            StatusText = _allItems.Count == 0
                ? "网络不可用，本地也没有商品缓存。"
                : "网络不可用，已显示本地缓存；" + ex.Message;
        }
        finally
        {
            // Runs even after a failure, so the command is always re-enabled.
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        // Trims the search text, so whitespace-only text shows everything. Matching is a
        // case-insensitive substring test on name or barcode, treating null as empty: "abc"
        // matches barcode "XABC1".
        var search = (SearchText ?? string.Empty).Trim();
        var filtered = string.IsNullOrEmpty(search)
            ? _allItems
            : _allItems.Where(item =>
                (item.Name ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (item.Barcode ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);

        // Clearing and re-adding raises one reset and then one add per item on the bound
        // collection.
        Items.Clear();
        foreach (var item in filtered)
        {
            Items.Add(item);
        }
    }
}
