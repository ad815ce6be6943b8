/*
 * Backs the scale settings screen: it edits and persists connection preferences, runs a one-off
 * stable-weight test, and runs a cancellable live preview with tare and zero commands. The preview
 * shares three fields (token source, transport and client). StartPreviewAsync creates them,
 * PreviewLoopAsync reads samples through them, and DisposePreview releases them when the loop ends
 * or startup fails. IsTesting and IsLivePreviewing gate every command, and their setters refresh
 * command states on each change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Hardware.Scales;

namespace DraviDex.Desktop
{
    public sealed class ScaleSettingsViewModel : ObservableObject
    {
        private readonly ScalePreferencesStore _store;
        /// <summary>
        /// Builds a transport from connection options. When none is passed,
        /// ScaleTransportFactory.Create is used.
        /// </summary>
        private readonly Func<ScaleConnectionOptions, IScaleTransport> _transportFactory;
        private int _transportIndex;
        private string _portName = string.Empty;
        private int _baudRate = 9600;
        private string _protocol = "auto";
        private string _host = "192.168.1.150";
        private int _tcpPort = 4001;
        private string _statusText = string.Empty;
        private bool _isTesting;
        private bool _isLivePreviewing;
        private string _currentWeightText = "—";
        private string _stabilityText = "未连接";
        /// <summary>
        /// The preview fields are set only inside StartPreviewAsync and cleared only by
        /// DisposePreview. Tare and zero use _previewClient while it is set.
        /// </summary>
        private CancellationTokenSource _previewCancellation;
        private IScaleTransport _previewTransport;
        private ScaleClient _previewClient;

        public ScaleSettingsViewModel(
            ScalePreferencesStore store,
            Func<ScaleConnectionOptions, IScaleTransport> transportFactory = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _transportFactory = transportFactory ?? ScaleTransportFactory.Create;

            Ports = new ObservableCollection<string>();
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            SaveCommand = new RelayCommand(Save);
            // IsTesting covers both a connection test and preview startup, so test, start, tare
            // and zero are all disabled while either runs. Stop is enabled only while previewing.
            TestConnectionCommand = new AsyncRelayCommand(
                TestConnectionAsync,
                () => !IsTesting);
            StartPreviewCommand = new AsyncRelayCommand(
                StartPreviewAsync,
                () => !IsTesting && !IsLivePreviewing);
            StopPreviewCommand = new RelayCommand(
                StopPreview,
                () => IsLivePreviewing);
            TareCommand = new AsyncRelayCommand(
                TareAsync,
                () => IsLivePreviewing && !IsTesting);
            ZeroCommand = new AsyncRelayCommand(
                ZeroAsync,
                () => IsLivePreviewing && !IsTesting);
            // Loading at construction fills the port list and the fields from stored preferences
            // before the window binds.
            Load();
        }

        public IReadOnlyList<int> BaudRates { get; } = new[] { 4800, 9600, 19200, 38400 };

        /// <summary>
        /// Code is the value kept in Protocol and passed to ScaleClient. DisplayName is the text
        /// shown to the user.
        /// </summary>
        public IReadOnlyList<ProtocolOption> Protocols { get; } = new[]
        {
            new ProtocolOption("auto", "自动识别（推荐）"),
            new ProtocolOption("cashreg", "收款机内置秤"),
            new ProtocolOption("dingjian", "顶尖 / CAS"),
            new ProtocolOption("dahua", "大华 TM-F / TM-A"),
            new ProtocolOption("toledo", "梅特勒-托利多"),
            new ProtocolOption("yaohua", "耀华")
        };

        public ObservableCollection<string> Ports { get; }

        public int TransportIndex
        {
            get => _transportIndex;
            // Only 0 (serial) and 1 (TCP) are kept. Any other value, such as 2 or -1, becomes 0.
            set => SetProperty(ref _transportIndex, value < 0 || value > 1 ? 0 : value);
        }

        public string PortName
        {
            get => _portName;
            set => SetProperty(ref _portName, value);
        }

        public int BaudRate
        {
            get => _baudRate;
            // Non-positive values fall back to 9600, so a stored 0 loads as 9600.
            set => SetProperty(ref _baudRate, value <= 0 ? 9600 : value);
        }

        public string Protocol
        {
            get => _protocol;
            set => SetProperty(ref _protocol, value);
        }

        public string Host
        {
            get => _host;
            set => SetProperty(ref _host, value);
        }

        public int TcpPort
        {
            get => _tcpPort;
            // Non-positive values fall back to 4001.
            set => SetProperty(ref _tcpPort, value <= 0 ? 4001 : value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public System.Windows.Input.ICommand RefreshPortsCommand { get; }
        public System.Windows.Input.ICommand SaveCommand { get; }
        public System.Windows.Input.ICommand TestConnectionCommand { get; }
        public System.Windows.Input.ICommand StartPreviewCommand { get; }
        public System.Windows.Input.ICommand StopPreviewCommand { get; }
        public System.Windows.Input.ICommand TareCommand { get; }
        public System.Windows.Input.ICommand ZeroCommand { get; }

        public string CurrentWeightText
        {
            get => _currentWeightText;
            private set => SetProperty(ref _currentWeightText, value);
        }

        public string StabilityText
        {
            get => _stabilityText;
            private set => SetProperty(ref _stabilityText, value);
        }

        public bool IsLivePreviewing
        {
            get => _isLivePreviewing;
            private set
            {
                if (SetProperty(ref _isLivePreviewing, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        public bool IsTesting
        {
            get => _isTesting;
            private set
            {
                if (SetProperty(ref _isTesting, value))
                {
                    RaiseCommandStates();
                }
            }
        }

        /// <summary>
        /// RefreshPorts runs first so the fallback can use the detected ports. A blank saved port
        /// name becomes the first detected port, or empty if none is found. Each setter applies its
        /// own range fallback.
        /// </summary>
        public void Load()
        {
            RefreshPorts();
            ScalePreferences preferences = _store.Load();
            TransportIndex = preferences.Transport == ScaleTransportKind.Tcp ? 1 : 0;
            PortName = string.IsNullOrWhiteSpace(preferences.PortName)
                ? Ports.Count > 0 ? Ports[0] : string.Empty
                : preferences.PortName;
            BaudRate = preferences.BaudRate;
            Protocol = preferences.Protocol;
            Host = preferences.Host;
            TcpPort = preferences.TcpPort;
            StatusText = "电子秤设置已加载。";
        }

        public void RefreshPorts()
        {
            // The current selection is captured before the list is rebuilt so it can be restored
            // afterwards.
            string selected = PortName;
            Ports.Clear();
            foreach (string port in SerialPort.GetPortNames())
            {
                Ports.Add(port);
            }
            // A selected port that is no longer detected is appended instead of dropped, so the
            // saved choice is kept rather than silently replaced by another port.
            if (!string.IsNullOrWhiteSpace(selected) && !Ports.Contains(selected))
            {
                Ports.Add(selected);
            }
            PortName = string.IsNullOrWhiteSpace(selected)
                ? Ports.Count > 0 ? Ports[0] : string.Empty
                : selected;
        }

        /// <summary>
        /// Options are validated before anything is stored, so invalid settings are never
        /// persisted. An exception from validation or from the store ends up in the status text.
        /// </summary>
        public void Save()
        {
            ScalePreferences preferences = BuildPreferences();
            try
            {
                ScaleConnectionOptions options = BuildOptions(preferences);
                options.Validate();
                _store.Save(preferences);
                StatusText = "电子秤设置已保存。";
            }
            catch (Exception exception)
            {
                StatusText = $"保存失败：{exception.Message}";
            }
        }

        /// <summary>
        /// Uses its own transport and client, both disposed when the try block ends, so the test
        /// never touches the preview fields. A reading counts as stable after 3 samples, and the
        /// test gives up after 30. ConfigureAwait(true) resumes on the UI context, so property
        /// changes are raised there.
        /// </summary>
        public async Task TestConnectionAsync()
        {
            if (IsTesting)
            {
                return;
            }
            // The flag is set before the first await, so the commands are disabled during the
            // whole connect. The guard above covers a direct call made while busy.
            IsTesting = true;
            StatusText = "正在连接电子秤并读取稳定重量...";

            try
            {
                ScalePreferences preferences = BuildPreferences();
                ScaleConnectionOptions options = BuildOptions(preferences);
                using IScaleTransport transport = _transportFactory(options);
                using var client = new ScaleClient(transport, options.Protocol, requiredSamples: 3);
                await client.ConnectAsync(CancellationToken.None).ConfigureAwait(true);
                ScaleStability result = await client.ReadStableAsync(
                        maximumFrames: 30,
                        cancellationToken: CancellationToken.None)
                    .ConfigureAwait(true);
                StatusText = $"连接成功，稳定重量：{result.WeightKg:0.000} kg";
            }
            catch (Exception exception)
            {
                StatusText = $"连接失败：{exception.Message}";
            }
            finally
            {
                IsTesting = false;
            }
        }

        public async Task StartPreviewAsync()
        {
            if (IsLivePreviewing || IsTesting)
            {
                return;
            }

            // IsTesting marks the connect phase. IsLivePreviewing becomes true only after the
            // connect succeeds.
            IsTesting = true;
            StatusText = "正在连接电子秤实时预览...";
            try
            {
                ScaleConnectionOptions options = BuildOptions(BuildPreferences());
                options.Validate();
                // The token source is created before connecting, so a StopPreview call during the
                // connect (for example from the window closing) cancels it.
                _previewCancellation = new CancellationTokenSource();
                _previewTransport = _transportFactory(options);
                _previewClient = new ScaleClient(_previewTransport, options.Protocol,
                    requiredSamples: 3);
                await _previewClient.ConnectAsync(_previewCancellation.Token)
                    .ConfigureAwait(true);
                IsLivePreviewing = true;
                StabilityText = "等待重量";
                StatusText = "实时预览中。放上商品后等待“稳定”。";
                // The loop is not awaited. It owns cleanup from here on, and its finally block
                // resets the preview state when it ends.
                _ = PreviewLoopAsync(_previewCancellation.Token);
            }
            catch (Exception exception)
            {
                // Releases whatever was partly created, so the next start begins with empty
                // preview fields.
                DisposePreview();
                CurrentWeightText = "—";
                StabilityText = "连接失败";
                StatusText = $"实时预览启动失败：{exception.Message}";
            }
            finally
            {
                IsTesting = false;
            }
        }

        /// <summary>
        /// Only requests cancellation. IsLivePreviewing stays true until the loop notices the token
        /// and its finally block runs. With no preview running, this does nothing.
        /// </summary>
        public void StopPreview()
        {
            _previewCancellation?.Cancel();
            StatusText = "正在停止电子秤实时预览...";
        }

        /// <summary>
        /// Sends the command through the live preview client with no cancellation token, so
        /// StopPreview does not interrupt it.
        /// </summary>
        public async Task TareAsync()
        {
            if (_previewClient is null)
            {
                StatusText = "请先启动实时预览。";
                return;
            }
            try
            {
                await _previewClient.TareAsync(CancellationToken.None).ConfigureAwait(true);
                StatusText = "已发送去皮命令；请移除秤上物品后重新确认。";
            }
            catch (Exception exception)
            {
                StatusText = $"去皮失败：{exception.Message}";
            }
        }

        public async Task ZeroAsync()
        {
            if (_previewClient is null)
            {
                StatusText = "请先启动实时预览。";
                return;
            }
            try
            {
                await _previewClient.ZeroAsync(CancellationToken.None).ConfigureAwait(true);
                StatusText = "已发送归零命令；请保持秤盘为空。";
            }
            catch (Exception exception)
            {
                StatusText = $"归零失败：{exception.Message}";
            }
        }

        /// <summary>
        /// A null sample leaves the display unchanged. The "/3" matches requiredSamples 3 from
        /// StartPreviewAsync, so a SampleCount of 2 shows as 2 of 3. Cancellation ends quietly,
        /// other exceptions are reported, and the finally block always disposes and resets the
        /// preview state.
        /// </summary>
        private async Task PreviewLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    ScaleStability sample = await _previewClient
                        .ReadSampleAsync(cancellationToken).ConfigureAwait(true);
                    if (sample != null)
                    {
                        CurrentWeightText = $"{sample.WeightKg:0.000} kg";
                        StabilityText = sample.IsStable
                            ? "稳定"
                            : $"称重中（{sample.SampleCount}/3）";
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                StatusText = $"实时预览中断：{exception.Message}";
            }
            finally
            {
                DisposePreview();
                IsLivePreviewing = false;
                StabilityText = "已停止";
                StatusText = "电子秤实时预览已停止。";
            }
        }

        /// <summary>
        /// When a client exists, only the client is disposed and the transport reference is
        /// dropped. The transport is disposed directly only when no client was built. Fields
        /// already null are skipped, so repeated calls are harmless.
        /// </summary>
        private void DisposePreview()
        {
            if (_previewClient != null)
            {
                _previewClient.Dispose();
                _previewClient = null;
            }
            else
            {
                _previewTransport?.Dispose();
            }
            _previewTransport = null;
            if (_previewCancellation != null)
            {
                _previewCancellation.Dispose();
                _previewCancellation = null;
            }
        }

        /// <summary>
        /// The casts rely on the command types assigned in the constructor. Changing a command's
        /// type there requires changing the cast here.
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
        /// TransportIndex 1 maps to TCP and anything else to serial. A null PortName is stored as
        /// an empty string.
        /// </summary>
        private ScalePreferences BuildPreferences()
        {
            return new ScalePreferences
            {
                Transport = TransportIndex == 1 ? ScaleTransportKind.Tcp : ScaleTransportKind.Serial,
                PortName = PortName ?? string.Empty,
                BaudRate = BaudRate,
                Protocol = Protocol,
                Host = Host,
                TcpPort = TcpPort
            };
        }

        /// <summary>
        /// Copies the preferences field for field. Callers decide whether to call Validate on the
        /// result.
        /// </summary>
        private static ScaleConnectionOptions BuildOptions(ScalePreferences preferences)
        {
            return new ScaleConnectionOptions
            {
                Transport = preferences.Transport,
                PortName = preferences.PortName,
                BaudRate = preferences.BaudRate,
                Host = preferences.Host,
                TcpPort = preferences.TcpPort,
                Protocol = preferences.Protocol
            };
        }

        public sealed class ProtocolOption
        {
            public ProtocolOption(string code, string displayName)
            {
                Code = code;
                DisplayName = displayName;
            }

            public string Code { get; }
            public string DisplayName { get; }
        }
    }
}
