/*
 * Runs a platform diagnostics check and turns the result into a ready flag, a headline and issue
 * text for the startup screen. The default constructor uses PlatformDiagnostics.Run; the other one
 * accepts any factory. Refresh is also exposed as RefreshCommand, so the check can be run again;
 * each run overwrites all three outputs.
 */
using System;
using System.Linq;
using System.Windows.Input;
using DraviDex.Core.Platform;

namespace DraviDex.Desktop
{
    public sealed class StartupViewModel : ObservableObject
    {
        private readonly Func<PlatformDiagnosticResult> _diagnosticsFactory;

        public StartupViewModel()
            : this(PlatformDiagnostics.Run)
        {
        }

        public string StatusText { get; private set; } = "尚未检查";
        public string IssuesText { get; private set; } = string.Empty;
        /// <summary>
        /// Worked out once at construction: the OS version string, the target framework name and
        /// the process bitness, each on its own line.
        /// </summary>
        public string EnvironmentText { get; private set; } =
            Environment.OSVersion.VersionString + Environment.NewLine +
            AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName + Environment.NewLine +
            (Environment.Is64BitProcess ? "x64" : "x86");

        public StartupViewModel(Func<PlatformDiagnosticResult> diagnosticsFactory)
        {
            _diagnosticsFactory = diagnosticsFactory ?? throw new ArgumentNullException("diagnosticsFactory");
            RefreshCommand = new RelayCommand(Refresh);
        }

        public bool IsReady { get; private set; }

        public ICommand RefreshCommand { get; }

        public void Refresh()
        {
            try
            {
                var result = _diagnosticsFactory();
                IsReady = result.IsReady;
                if (result.IsReady)
                {
                    StatusText = "Windows 7 运行环境检查通过";
                    IssuesText = "可以继续初始化登录与商品缓存。";
                }
                else
                {
                    StatusText = "当前环境不满足 DRAVIDEX Windows Lite 的运行要求";
                    // Each reported issue becomes one bulleted line.
                    IssuesText = string.Join(Environment.NewLine, result.Issues.Select(issue => "• " + issue));
                }
            }
            catch (Exception exception)
            {
                // A check that throws counts as not ready, and its exception message is shown in
                // place of an issue list.
                IsReady = false;
                StatusText = "运行环境检查失败";
                IssuesText = exception.Message;
            }
            // An empty name tells the bindings that every output changed.
            OnPropertyChanged(string.Empty);
        }
    }
}
