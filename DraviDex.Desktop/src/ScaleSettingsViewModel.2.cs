/*
 * Backs the scale settings window by loading saved connection preferences into bindable
 * properties, saving them after validation, running a one-shot connection test, and keeping a live
 * weight preview. Settings flow from the properties through BuildPreferences and BuildOptions into
 * the transport factory and a ScaleClient. The preview's cancellation source, transport and client
 * are shared by StartPreviewAsync, PreviewLoopAsync, TareAsync, ZeroAsync and DisposePreview.
 * StopPreview only cancels, and the loop's finally block does the teardown. IsTesting and
 * IsLivePreviewing gate the commands, and each change to either flag re-raises the commands'
 * CanExecute state.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Hardware.Scales;

namespace DraviDex.Desktop
{
    /// <summary>电子秤设置窗口视图模型。</summary>
    public sealed class ScaleSettingsViewModel : ObservableObject
    {
        private readonly ScalePreferencesStore _store;
        /// <summary>
        /// Turns connection options into a transport. When the constructor receives null, this
        /// falls back to ScaleTransportFactory.Create.
        /// </summary>
        private readonly Func<ScaleConnectionOptions, IScaleTransport> _transportFactory;
        /// <summary>
        /// 0 selects a serial transport and 1 selects TCP. The property setter folds any other
        /// value to 0.
        /// </summary>
        private int _transportIndex;
        private bool _isTesting;
        private bool _isLivePreviewing;
        private string _portName = string.Empty;
        private int _baudRate = 9600;
        private string _protocol = "auto";
        private string _host = "192.168.1.150";
        private int _tcpPort = 4001;
        private string _statusText = string.Empty;
        private string _currentWeightText = "—";
        private string _stabilityText = "未连接";
        /// <summary>
        /// The preview's cancellation source, transport and client are created in StartPreviewAsync
        /// and cleared together by DisposePreview. They are non-null only while a preview is
        /// starting or running.
        /// </summary>
        private CancellationTokenSource? _previewCancellation;
        private IScaleTransport? _previewTransport;
        private ScaleClient? _previewClient;

        public ScaleSettingsViewModel(
            ScalePreferencesStore store,
            Func<ScaleConnectionOptions, IScaleTransport>? transportFactory = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _transportFactory = transportFactory ?? ScaleTransportFactory.Create;
            Ports = new ObservableCollection<string>();
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            SaveCommand = new RelayCommand(Save);
            // Test and Start are blocked while a connect is in progress. Stop, Tare and Zero
            // require a running preview.
            TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync, () => !IsTesting);
            StartPreviewCommand = new AsyncRelayCommand(StartPreviewAsync, () => !IsTesting && !IsLivePreviewing);
            StopPreviewCommand = new RelayCommand(StopPreview, () => IsLivePreviewing);
            TareCommand = new AsyncRelayCommand(TareAsync, () => IsLivePreviewing && !IsTesting);
            ZeroCommand = new AsyncRelayCommand(ZeroAsync, () => IsLivePreviewing && !IsTesting);
            // Runs in the constructor, so the store is read and the serial ports are enumerated as
            // soon as the view model exists.
            Load();
        }

        public IReadOnlyList<int> BaudRates { get; } = new[] { 4800, 9600, 19200, 38400 };
        public IReadOnlyList<string> Protocols { get; } = new[] { "auto", "dahua", "dingjian", "toledo", "yaohua", "cashreg" };
        public ObservableCollection<string> Ports { get; }
        /// <summary>
        /// Out-of-range values such as -1 or 2 become 0, which is serial.
        /// </summary>
        public int TransportIndex { get => _transportIndex; set => SetProperty(ref _transportIndex, value is < 0 or > 1 ? 0 : value); }
        public string PortName { get => _portName; set => SetProperty(ref _portName, value); }
        /// <summary>
        /// A zero or negative value, such as an unset stored value, falls back to 9600. TcpPort
        /// below falls back to 4001 in the same way.
        /// </summary>
        public int BaudRate { get => _baudRate; set => SetProperty(ref _baudRate, value <= 0 ? 9600 : value); }
        public string Protocol { get => _protocol; set => SetProperty(ref _protocol, value); }
        public string Host { get => _host; set => SetProperty(ref _host, value); }
        public int TcpPort { get => _tcpPort; set => SetProperty(ref _tcpPort, value <= 0 ? 4001 : value); }
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
        public ICommand RefreshPortsCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand TestConnectionCommand { get; }
        public ICommand StartPreviewCommand { get; }
        public ICommand StopPreviewCommand { get; }
        public ICommand TareCommand { get; }
        public ICommand ZeroCommand { get; }
        public string CurrentWeightText { get => _currentWeightText; private set => SetProperty(ref _currentWeightText, value); }
        public string StabilityText { get => _stabilityText; private set => SetProperty(ref _stabilityText, value); }
        /// <summary>
        /// Command availability depends on this flag and IsTesting, so only a real change raises
        /// CanExecuteChanged on all five commands.
        /// </summary>
        public bool IsLivePreviewing { get => _isLivePreviewing; private set { if (SetProperty(ref _isLivePreviewing, value)) RaiseCommandStates(); } }
        public bool IsTesting { get => _isTesting; private set { if (SetProperty(ref _isTesting, value)) RaiseCommandStates(); } }

        /// <summary>加载电子秤配置。</summary>
        public void Load()
        {
            // Ports must be filled before a default port can be chosen below. RefreshPorts also
            // picks a PortName, but the stored value overrides it.
            RefreshPorts();
            var preferences = _store.Load();
            TransportIndex = preferences.Transport == ScaleTransportKind.Tcp ? 1 : 0;
            // An empty stored port falls back to the first enumerated port, or to an empty string
            // when the machine reports none.
            PortName = string.IsNullOrWhiteSpace(preferences.PortName)
                ? Ports.Count > 0 ? Ports[0] : string.Empty
                : preferences.PortName;
            BaudRate = preferences.BaudRate;
            Protocol = preferences.Protocol;
            Host = preferences.Host;
            TcpPort = preferences.TcpPort;
            StatusText = "电子秤设置已加载。";
        }

        /// <summary>重新枚举本机串口。</summary>
        public void RefreshPorts()
        {
            var previous = PortName;
            Ports.Clear();
            foreach (var port in SerialPort.GetPortNames()) Ports.Add(port);
            // A remembered port that is not currently present, for example an unplugged adapter,
            // is added back so the selection survives the refresh.
            if (!string.IsNullOrWhiteSpace(previous) && !Ports.Contains(previous)) Ports.Add(previous);
            // A blank previous selection becomes the first port (or empty). Otherwise the previous
            // name is kept, because the line above guarantees it is in the list.
            PortName = string.IsNullOrWhiteSpace(previous) ? Ports.Count > 0 ? Ports[0] : string.Empty : previous;
        }

        /// <summary>保存电子秤连接参数。</summary>
        public void Save()
        {
            var preferences = BuildPreferences();
            try
            {
                // Validation runs on options built from the same preferences, so nothing is
                // written when Validate throws. Any exception, including one from the store, ends
                // up in StatusText.
                BuildOptions(preferences).Validate();
                _store.Save(preferences);
                StatusText = "电子秤设置已保存。";
            }
            catch (Exception ex)
            {
                StatusText = $"保存失败：{ex.Message}";
            }
        }

        /// <summary>以当前配置探测并读取秤盘稳定重量。</summary>
        public async Task TestConnectionAsync()
        {
            // This guard repeats the CanExecute check, so a direct call while busy does nothing.
            if (IsTesting) return;
            IsTesting = true;
            StatusText = "正在连接电子秤并读取稳定重量...";
            try
            {
                var preferences = BuildPreferences();
                var options = BuildOptions(preferences);
                // The transport and client are disposed when the try block ends, whether the test
                // succeeds or fails.
                using var transport = _transportFactory(options);
                using var client = new ScaleClient(transport, options.Protocol, 3);
                // ConfigureAwait(true) resumes on the captured UI context, so the property setters
                // after each await run on the UI thread.
                await client.ConnectAsync(CancellationToken.None).ConfigureAwait(true);
                var stable = await client.ReadStableAsync(30, CancellationToken.None).ConfigureAwait(true);
                StatusText = $"连接成功，稳定重量：{stable.WeightKg:0.000} kg";
            }
            catch (Exception ex)
            {
                StatusText = $"连接失败：{ex.Message}";
            }
            finally
            {
                // Clearing the flag here re-enables the commands on both the success and the
                // failure path.
                IsTesting = false;
            }
        }

        /// <summary>开启电子秤实时显示，便于放商品时观察秤数。</summary>
        public async Task StartPreviewAsync()
        {
            if (IsLivePreviewing || IsTesting) return;
            // IsTesting doubles as the busy flag during the connect, so Test and Start stay
            // disabled until the attempt ends.
            IsTesting = true;
            StatusText = "正在连接电子秤实时预览...";
            try
            {
                var options = BuildOptions(BuildPreferences());
                // Unlike TestConnectionAsync, the options are validated before any preview
                // resource is created.
                options.Validate();
                _previewCancellation = new CancellationTokenSource();
                _previewTransport = _transportFactory(options);
                _previewClient = new ScaleClient(_previewTransport, options.Protocol, 3);
                // The preview token is passed in, so a StopPreview call during the connect (for
                // example from the window closing) cancels the token this connect was given.
                await _previewClient.ConnectAsync(_previewCancellation.Token).ConfigureAwait(true);
                IsLivePreviewing = true;
                StabilityText = "等待重量";
                StatusText = "实时预览中。放上商品后等待“稳定”。";
                // The loop is not awaited. It catches its own exceptions and performs its own
                // teardown in its finally block, so the discarded task is never needed.
                _ = PreviewLoopAsync(_previewCancellation.Token);
            }
            catch (Exception ex)
            {
                // Releases whatever was created before the failure: the source, the transport, or
                // both.
                DisposePreview();
                CurrentWeightText = "—";
                StabilityText = "连接失败";
                StatusText = $"实时预览启动失败：{ex.Message}";
            }
            finally
            {
                IsTesting = false;
            }
        }

        public void StopPreview()
        {
            // Only signals the loop to stop, and does nothing when no preview exists. Disposal and
            // the flag reset happen in PreviewLoopAsync's finally block.
            _previewCancellation?.Cancel();
            StatusText = "正在停止电子秤实时预览...";
        }

        public async Task TareAsync()
        {
            // The field is checked directly because this method can be called without going
            // through the command's CanExecute.
            if (_previewClient == null)
            {
                StatusText = "请先启动实时预览。";
                return;
            }
            try
            {
                // CancellationToken.None means a StopPreview call does not cancel a tare command
                // that is already being sent.
                await _previewClient.TareAsync(CancellationToken.None).ConfigureAwait(true);
                StatusText = "已发送去皮命令；请移除秤上物品后重新确认。";
            }
            catch (Exception ex)
            {
                StatusText = $"去皮失败：{ex.Message}";
            }
        }

        public async Task ZeroAsync()
        {
            if (_previewClient == null)
            {
                StatusText = "请先启动实时预览。";
                return;
            }
            try
            {
                // The zero command is likewise sent with CancellationToken.None.
                await _previewClient.ZeroAsync(CancellationToken.None).ConfigureAwait(true);
                StatusText = "已发送归零命令；请保持秤盘为空。";
            }
            catch (Exception ex)
            {
                StatusText = $"归零失败：{ex.Message}";
            }
        }

        /// <summary>
        /// Reads samples until cancelled or until a read throws, updating the weight and stability
        /// text on the UI context.
        /// </summary>
        private async Task PreviewLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation from StopPreview normally surfaces as an OperationCanceledException
                // from the read, which is swallowed so only the finally block's stopped state
                // shows.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The client is assigned before this loop is started, and it is cleared only
                    // by DisposePreview in this loop's own finally block.
                    var sample = await _previewClient!.ReadSampleAsync(cancellationToken).ConfigureAwait(true);
                    // A null sample leaves the displayed weight unchanged and reads again.
                    if (sample == null) continue;
                    CurrentWeightText = $"{sample.WeightKg:0.000} kg";
                    // For example, an unstable sample with SampleCount 2 shows "称重中（2/3）".
                    StabilityText = sample.IsStable ? "稳定" : $"称重中（{sample.SampleCount}/3）";
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                StatusText = $"实时预览中断：{ex.Message}";
            }
            finally
            {
                // Resources are released before IsLivePreviewing goes false, so the Start command
                // is not re-enabled while the old transport is still open.
                DisposePreview();
                IsLivePreviewing = false;
                StabilityText = "已停止";
                StatusText = "电子秤实时预览已停止。";
            }
        }

        private void DisposePreview()
        {
            // Only one of the two is disposed. The client is disposed when it was built; otherwise
            // the bare transport is, for example when the ScaleClient constructor threw after the
            // factory had succeeded.
            if (_previewClient != null) { _previewClient.Dispose(); _previewClient = null; }
            else _previewTransport?.Dispose();
            _previewTransport = null;
            if (_previewCancellation != null) { _previewCancellation.Dispose(); _previewCancellation = null; }
        }

        /// <summary>
        /// The casts rely on the concrete command types assigned in the constructor.
        /// </summary>
        private void RaiseCommandStates()
        {
            ((AsyncRelayCommand)TestConnectionCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)StartPreviewCommand).RaiseCanExecuteChanged();
            ((RelayCommand)StopPreviewCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)TareCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)ZeroCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// TransportIndex 1 maps to TCP and anything else maps to serial. A null PortName becomes
        /// an empty string.
        /// </summary>
        private ScalePreferences BuildPreferences() => new ScalePreferences
        {
            Transport = TransportIndex == 1 ? ScaleTransportKind.Tcp : ScaleTransportKind.Serial,
            PortName = PortName ?? string.Empty,
            BaudRate = BaudRate,
            Protocol = Protocol,
            Host = Host,
            TcpPort = TcpPort
        };

        /// <summary>
        /// Copies the preferences field by field into the connection options that the factory and
        /// ScaleClient receive.
        /// </summary>
        private static ScaleConnectionOptions BuildOptions(ScalePreferences preferences) =>
            new ScaleConnectionOptions
            {
                Transport = preferences.Transport,
                PortName = preferences.PortName,
                BaudRate = preferences.BaudRate,
                Host = preferences.Host,
                TcpPort = preferences.TcpPort,
                Protocol = preferences.Protocol
            };
    }
}
