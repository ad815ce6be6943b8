/*
 * Shows shift handover history by merging shifts read from the server with locally stored audit
 * records. Local records load synchronously when the view model is built, while the server list
 * loads when the window raises Loaded and again through the refresh command. Every time either
 * source changes, the display rows are rebuilt from both collections: server rows first, then each
 * local record whose server shift ID is not already present. A busy flag stops overlapping server
 * loads and drives the refresh command's CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Data;

namespace DraviDex.Desktop;

/// <summary>
/// One flat row shape for both sources, so the grid binds to a single type; the text fields default
/// to a dash when there is no value.
/// </summary>
public sealed class ShiftHistoryRow
{
    public DateTime StartedAt { get; set; }
    public string EndedAtText { get; set; } = "-";
    public string EmployeeName { get; set; } = string.Empty;
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }
    public string CashVarianceText { get; set; } = "-";
    public string VarianceReason { get; set; } = string.Empty;
    public string ServerShiftId { get; set; } = string.Empty;
    public int ServerOrderCount { get; set; }
    public decimal ServerTotalAmount { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
}

public sealed class ShiftHistoryViewModel : ObservableObject
{
    private readonly IShiftAuditStore _store;
    private readonly string _merchantId;
    /// <summary>
    /// Optional loader; when null, LoadServerAsync returns at once and only local records are
    /// shown.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<ServerShiftHistoryItem>>> _loadServer;
    private bool _isBusy;
    private string _statusText = string.Empty;

    public ShiftHistoryViewModel(IShiftAuditStore store, string merchantId, Func<Task<IReadOnlyList<ServerShiftHistoryItem>>> loadServer = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _merchantId = merchantId ?? string.Empty;
        _loadServer = loadServer;
        Records = new ObservableCollection<ShiftAuditRecord>();
        ServerRecords = new ObservableCollection<ServerShiftHistoryItem>();
        DisplayRows = new ObservableCollection<ShiftHistoryRow>();
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !_isBusy);
        // Only local data is read here; the server load is left to the window's Loaded handler or
        // the refresh command.
        Refresh();
    }

    public ObservableCollection<ShiftAuditRecord> Records { get; }
    public ObservableCollection<ServerShiftHistoryItem> ServerRecords { get; }
    public ObservableCollection<ShiftHistoryRow> DisplayRows { get; }
    public ICommand RefreshCommand { get; }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public void Refresh() => RefreshLocal();

    public async Task RefreshAsync()
    {
        RefreshLocal();
        // ConfigureAwait(true) resumes on the UI thread, which matters because LoadServerAsync
        // changes bound collections after its await.
        await LoadServerAsync().ConfigureAwait(true);
    }

    private void RefreshLocal()
    {
        Records.Clear();
        // ListRecent is called with 500 for this merchant, and the list is fully replaced each
        // time.
        foreach (var record in _store.ListRecent(_merchantId, 500))
        {
            Records.Add(record);
        }
        RebuildDisplayRows();
        // The count includes server rows kept from the last successful server load.
        StatusText = DisplayRows.Count == 0 ? "暂无交班记录。" : "最近 " + DisplayRows.Count + " 条交班记录。";
    }

    public async Task LoadServerAsync()
    {
        // Returns silently when a load is already running, so two loads cannot interleave their
        // clearing and adding.
        if (_loadServer == null || _isBusy)
        {
            return;
        }
        _isBusy = true;
        ((AsyncRelayCommand)RefreshCommand).RaiseCanExecuteChanged();
        StatusText = "正在读取服务端交班历史...";
        try
        {
            // If this throws, ServerRecords keeps its previous contents and DisplayRows is not
            // rebuilt.
            var rows = await _loadServer().ConfigureAwait(true);
            ServerRecords.Clear();
            foreach (var row in rows)
            {
                ServerRecords.Add(row);
            }
            RebuildDisplayRows();
            StatusText = DisplayRows.Count == 0 ? "暂无交班记录。" : "最近 " + DisplayRows.Count + " 条交班记录。";
        }
        catch (Exception ex)
        {
            StatusText = "服务端交班历史读取失败：" + ex.Message;
        }
        finally
        {
            // Runs on success and failure, so the refresh command always becomes usable again.
            _isBusy = false;
            ((AsyncRelayCommand)RefreshCommand).RaiseCanExecuteChanged();
        }
    }

    private void RebuildDisplayRows()
    {
        DisplayRows.Clear();
        // Ordinal set of server shift IDs, used only to skip matching local records; duplicate IDs
        // within the server list still each produce a row.
        var serverIds = new HashSet<string>(ServerRecords.Select(item => item.Id), StringComparer.Ordinal);
        foreach (var row in ServerRecords)
        {
            // Server rows use CashTotal for both expected and counted cash, so they always show
            // the balanced variance label and the sealed status.
            DisplayRows.Add(new ShiftHistoryRow
            {
                StartedAt = row.StartedAt,
                EndedAtText = row.EndedAt?.ToString("yyyy-MM-dd HH:mm") ?? "-",
                EmployeeName = row.EmployeeName,
                ExpectedCash = row.CashTotal,
                CountedCash = row.CashTotal,
                CashVarianceText = "账实相符",
                ServerShiftId = row.Id,
                ServerOrderCount = row.OrderCount,
                ServerTotalAmount = row.TotalAmount,
                StatusText = "已封账"
            });
        }
        // Local rows are appended after all server rows, so the list is grouped by source rather
        // than sorted by start time.
        foreach (var row in Records)
        {
            // A local record with a blank server shift ID is always shown. One whose ID is "S1" is
            // hidden when the server list contains "S1", so each shift appears once.
            if (!string.IsNullOrWhiteSpace(row.ServerShiftId) && serverIds.Contains(row.ServerShiftId))
            {
                continue;
            }
            DisplayRows.Add(new ShiftHistoryRow
            {
                StartedAt = row.StartedAt,
                EndedAtText = row.ClosedAtText,
                EmployeeName = row.EmployeeName,
                ExpectedCash = row.ExpectedCash,
                CountedCash = row.CountedCash,
                CashVarianceText = row.CashVarianceText,
                VarianceReason = row.VarianceReason,
                ServerShiftId = row.ServerShiftId,
                ServerOrderCount = row.ServerOrderCount,
                ServerTotalAmount = row.ServerTotalAmount,
                StatusText = row.StatusText,
                LastError = row.LastError
            });
        }
    }
}

public partial class ShiftHistoryWindow : Window
{
    public ShiftHistoryWindow(ShiftHistoryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The async void handler relies on LoadServerAsync catching loader exceptions and
        // reporting them in StatusText.
        Loaded += async (_, _) => await viewModel.LoadServerAsync();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
