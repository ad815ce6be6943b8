/*
 * Runs the update check and install flow. CheckOnlyAsync downloads the manifest and compares its
 * version with the entry assembly's. InstallAvailableAsync downloads the verified package, starts
 * the external updater with this process id, then calls the injected shutdown action. Both share
 * IsBusy as a re-entry guard, and its setter refreshes all three commands' enabled state.
 * Installing needs a manifest stored by an earlier check, and runs a check itself when none is
 * held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using DraviDex.Api;
using DraviDex.Updater;

namespace DraviDex.Desktop
{
    public sealed class UpdateViewModel : ObservableObject
    {
        private readonly Uri _manifestUri;
        private readonly UpdateDownloadService _downloads;
        private readonly string _installDirectory;
        private readonly Action _shutdown;
        private bool _isBusy;
        private bool _isDownloading;
        private double _progressPercent;
        private bool _hasUpdate;
        private UpdateManifest _availableManifest;
        private string _statusText = string.Empty;
        private string _latestVersion = string.Empty;

        public UpdateViewModel(Uri manifestUri, UpdateDownloadService downloads, string installDirectory, Action shutdown)
        {
            _manifestUri = manifestUri ?? throw new ArgumentNullException(nameof(manifestUri));
            _downloads = downloads ?? throw new ArgumentNullException(nameof(downloads));
            // Resolved to an absolute path once, against the current directory at construction, so
            // later directory changes don't move where the updater is looked for.
            _installDirectory = Path.GetFullPath(installDirectory);
            _shutdown = shutdown ?? throw new ArgumentNullException(nameof(shutdown));
            // Every command is disabled while busy; install also needs HasUpdate, whose setter
            // refreshes only that command.
            CheckCommand = new AsyncRelayCommand(CheckAndInstallAsync, () => !IsBusy);
            CheckOnlyCommand = new AsyncRelayCommand(CheckOnlyAsync, () => !IsBusy);
            InstallCommand = new AsyncRelayCommand(InstallAvailableAsync, () => !IsBusy && HasUpdate);
        }

        public ICommand CheckCommand { get; }
        public ICommand CheckOnlyCommand { get; }
        public ICommand InstallCommand { get; }
        public string ManifestName => Path.GetFileName(_manifestUri.LocalPath);
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    ((AsyncRelayCommand)CheckCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)CheckOnlyCommand).RaiseCanExecuteChanged();
                    ((AsyncRelayCommand)InstallCommand).RaiseCanExecuteChanged();
                }
            }
        }
        public bool HasUpdate { get => _hasUpdate; private set { if (SetProperty(ref _hasUpdate, value)) ((AsyncRelayCommand)InstallCommand).RaiseCanExecuteChanged(); } }
        public string LatestVersion { get => _latestVersion; private set => SetProperty(ref _latestVersion, value); }
        public bool IsDownloading { get => _isDownloading; private set => SetProperty(ref _isDownloading, value); }
        public double ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }
        /// <summary>
        /// Clamps to 0–100, so 120 shows as 100 and -5 as 0.
        /// </summary>
        public void ReportDownloadProgress(double percent)
        {
            IsDownloading = true;
            ProgressPercent = Math.Max(0, Math.Min(100, percent));
        }

        public async Task CheckAndInstallAsync()
        {
            if (IsBusy) return;
            // CheckOnlyAsync clears IsBusy in its finally block, which lets InstallAvailableAsync
            // pass its own busy check right after.
            await CheckOnlyAsync().ConfigureAwait(true);
            if (HasUpdate) await InstallAvailableAsync().ConfigureAwait(true);
        }

        public async Task CheckOnlyAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                StatusText = "正在检查更新...";
                var manifest = await _downloads.DownloadManifestAsync(_manifestUri, System.Threading.CancellationToken.None);
                _availableManifest = manifest;
                LatestVersion = manifest.Version ?? string.Empty;
                // A missing or unparsable manifest version is never treated as newer than the
                // running entry assembly.
                var current = Assembly.GetEntryAssembly().GetName().Version;
                if (!IsNewer(manifest.Version, current))
                {
                    HasUpdate = false;
                    StatusText = "当前已是最新版本 " + current.ToString(3);
                    return;
                }

                HasUpdate = true;
                StatusText = "发现新版本 " + manifest.Version + "，更新清单 " + ManifestName;
            }
            catch (Exception error)
            {
                // Any failure clears HasUpdate, which disables install; a manifest stored by an
                // earlier check stays in _availableManifest.
                HasUpdate = false;
                StatusText = "检查更新失败：" + error.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task InstallAvailableAsync()
        {
            if (IsBusy) return;
            // Without a stored manifest or a known update, a fresh check runs first; it sets and
            // clears IsBusy itself, so busy is set here only afterwards.
            if (_availableManifest == null || !HasUpdate)
            {
                await CheckOnlyAsync().ConfigureAwait(true);
                if (!HasUpdate) return;
            }

            IsBusy = true;
            try
            {
                var manifest = _availableManifest;
                StatusText = "正在下载 " + manifest.Version + "...";
                ProgressPercent = 0;
                IsDownloading = true;
                var downloadDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVIDEX-Lite", "updates");
                // Progress<double> captures the calling thread's synchronization context, so on
                // the UI thread the callback is posted back there; the percent is shown rounded,
                // with 42.6 appearing as 43.
                var packagePath = await _downloads.DownloadVerifiedAsync(manifest, downloadDirectory, System.Threading.CancellationToken.None,
                    new Progress<double>(percent =>
                    {
                        ReportDownloadProgress(percent);
                        StatusText = "正在下载 " + manifest.Version + "：" + percent.ToString("0") + "%";
                    }));
                var updaterPath = FindUpdater(_installDirectory);
                StatusText = "准备安装，可能需要确认管理员权限...";
                // The shutdown action runs only after the updater launch returns without throwing.
                new UpdateLauncher().Start(updaterPath, packagePath, _installDirectory, Process.GetCurrentProcess().Id, relaunch: true);
                _shutdown();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A Win32Exception from the launch is reported as the administrator prompt being
                // declined, and no shutdown happens.
                StatusText = "已取消管理员授权，更新未安装。";
            }
            catch (Exception error)
            {
                // Other failures, including FindUpdater's FileNotFoundException or a failed
                // download, are shown with their message.
                StatusText = "更新失败：" + error.Message;
            }
            finally
            {
                // Reset on every path, so progress and commands recover after a failed or declined
                // install.
                IsDownloading = false;
                IsBusy = false;
            }
        }

        public static bool IsNewer(string candidate, Version current)
        {
            return current != null && Version.TryParse(candidate, out var parsed) && parsed > current;
        }

        private static string FindUpdater(string installDirectory)
        {
            // The Updater subfolder is checked before the install root, and the first existing
            // file wins.
            foreach (var candidate in new[] { Path.Combine(installDirectory, "Updater", "DraviDex.Updater.exe"), Path.Combine(installDirectory, "DraviDex.Updater.exe") })
            {
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("未找到 DraviDex.Updater.exe。");
        }
    }
}
