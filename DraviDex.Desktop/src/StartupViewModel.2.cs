/*
 * Runs a platform diagnostic on demand and exposes the outcome as status text, an issue list and a
 * ready flag. It also shows a fixed description of the OS version, target framework and process
 * bitness. The parameterless constructor uses PlatformDiagnostics.Run; the other constructor
 * accepts any factory.
 */
using System;
using System.Linq;
using System.Windows.Input;
using DraviDex.Core.Platform;

namespace DraviDex.Desktop;

/// <summary>
/// 只读展示 Windows 7 运行环境诊断结果。
/// </summary>
public sealed class StartupViewModel
{
    private readonly Func<PlatformDiagnosticResult> _diagnosticsFactory;

    public StartupViewModel() : this(PlatformDiagnostics.Run) { }

    public StartupViewModel(Func<PlatformDiagnosticResult> diagnosticsFactory)
    {
        _diagnosticsFactory = diagnosticsFactory ?? throw new ArgumentNullException(nameof(diagnosticsFactory));
        RefreshCommand = new RelayCommand(Refresh);
    }

    public string StatusText { get; private set; } = "尚未检查";
    public string IssuesText { get; private set; } = string.Empty;
    public bool IsReady { get; private set; }
    /// <summary>
    /// Computed once, when the instance is created, and not updated by Refresh.
    /// </summary>
    public string EnvironmentText { get; private set; } =
        Environment.OSVersion.VersionString + Environment.NewLine +
        AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName + Environment.NewLine +
        (Environment.Is64BitProcess ? "x64" : "x86");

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
                StatusText = "当前环境不满足 DRAVIDEX Windows 7 Lite 的运行要求";
                // Each issue goes on its own line with a bullet prefix.
                IssuesText = string.Join(Environment.NewLine, result.Issues.Select(issue => "• " + issue));
            }
        }
        catch (Exception ex)
        {
            // An exception from the diagnostic is reported as not ready, with its message as the
            // issue text.
            IsReady = false;
            StatusText = "运行环境检查失败";
            IssuesText = ex.Message;
        }
    }
}
