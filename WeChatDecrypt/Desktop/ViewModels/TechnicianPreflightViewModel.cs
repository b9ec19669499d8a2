/*
 * Drives a technician preflight screen. It runs a diagnostic report on a background thread, keeps
 * the latest report, and exposes each section's text with fallback wording while no report exists.
 * The commands copy the report's clipboard text, export a sanitized ZIP to a path the user picks,
 * or raise an event asking the host to launch the main app. Copy and export need a completed
 * refresh first, and they act on whichever report was stored last.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Diagnostics;

namespace WeChatDecrypt.Desktop.ViewModels;

public sealed class TechnicianPreflightViewModel : ViewModelBase
{
    private readonly Func<TechnicianPreflightReport> _runPreflight;
    private readonly Action<string> _setClipboardText;
    private readonly Func<string, string?> _savePathPicker;
    private TechnicianPreflightReport? _report;
    private string _statusMessage = "请接入设备和数据目录后再次检测";
    private bool _isRunning;
    private readonly AsyncRelayCommand _refreshCommand;
    private readonly AsyncRelayCommand _copyDiagnosticCommand;
    private readonly AsyncRelayCommand _exportZipCommand;
    private readonly RelayCommand _launchMainAppCommand;

    /// <summary>
    /// The public constructor wires in the real probe, the WPF clipboard and a save dialog. The
    /// internal one lets these be replaced, for example by tests.
    /// </summary>
    public TechnicianPreflightViewModel()
        : this(
            RunOnThisMachine,
            text => System.Windows.Clipboard.SetText(text),
            pickSavePath)
    {
    }

    internal TechnicianPreflightViewModel(
        Func<TechnicianPreflightReport> runPreflight,
        Action<string> setClipboardText,
        Func<string, string?> savePathPicker)
    {
        // All three delegates are required; a null delegate fails at construction rather than when
        // a command runs.
        _runPreflight = runPreflight ?? throw new ArgumentNullException(nameof(runPreflight));
        _setClipboardText = setClipboardText ?? throw new ArgumentNullException(nameof(setClipboardText));
        _savePathPicker = savePathPicker ?? throw new ArgumentNullException(nameof(savePathPicker));
        _refreshCommand = new AsyncRelayCommand(RefreshAsync);
        _copyDiagnosticCommand = new AsyncRelayCommand(CopyDiagnosticAsync);
        _exportZipCommand = new AsyncRelayCommand(ExportZipAsync);
        _launchMainAppCommand = new RelayCommand(RequestLaunchMainApp);
    }

    /// <summary>
    /// The engine over this machine's probe, handed the backups that the program's locators find.
    /// </summary>
    internal static TechnicianPreflightReport RunOnThisMachine()
        => new TechnicianPreflightEngine(new SystemTechnicianPreflightProbe(() => LocalBackupFolders(IosBackupAccountRegistry.DefaultRegistryFilePath))).Run();

    /// <summary>
    /// The HiSuite and Harmony backups of BackupDiscovery, and the iTunes or idevicebackup2 backup
    /// root that IosBackupRootLocator finds for each iOS account in the registry.
    /// </summary>
    internal static IEnumerable<string> LocalBackupFolders(string registryFilePath)
        => global::App.Records.BackupDiscovery.GetCandidateBackups().Select(backup => backup.GetRootPath()!)
            .Concat(IosBackupAccountRegistry.Load(registryFilePath).Select(entry => IosBackupRootLocator.FindBackupRoot(entry.AccountRootDirectory, entry.BackupRootDirectory)).OfType<string>());

    public event EventHandler? LaunchMainAppRequested;

    public AsyncRelayCommand RefreshCommand => _refreshCommand;

    public AsyncRelayCommand CopyDiagnosticCommand => _copyDiagnosticCommand;

    public AsyncRelayCommand ExportZipCommand => _exportZipCommand;

    public RelayCommand LaunchMainAppCommand => _launchMainAppCommand;

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value, nameof(IsRunning));
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value, nameof(StatusMessage));
    }

    public bool HasReport => _report is not null;

    public string SummaryLine => _report?.SummaryLine
        ?? "请接入并解锁设备后再次检测";

    public string DataDirectoryStateText => _report?.DataDirectories.StateText ?? "未检测";

    public bool DataDirectoryIsAttention => _report?.DataDirectories.State == PreflightCheckState.Attention;

    public string Pc4LineText => _report?.DataDirectories.Pc4LineText
        ?? "未发现 4.0 数据目录";

    public string Pc4LastActiveText => _report?.DataDirectories.Pc4LastActiveText ?? string.Empty;

    public string Legacy39LineText => _report?.DataDirectories.Legacy39LineText
        ?? "未发现 3.x 数据目录";

    public string QqLineText => _report?.DataDirectories.QqLineText
        ?? "未发现 QQ 数据目录";

    public string DiskStateText => _report?.DiskSpace.StateText ?? "未检测";

    public bool DiskIsAttention => _report?.DiskSpace.State == PreflightCheckState.Attention;

    public IReadOnlyList<DiskVolumeSummary> DiskVolumes => _report?.DiskSpace.Volumes
        ?? Array.Empty<DiskVolumeSummary>();

    public string DiskRecommendationText => _report?.DiskSpace.RecommendationText
        ?? "未检测到可用存储卷";

    public string PhoneStateText => _report?.Phone.StateText ?? "未检测";

    public bool PhoneIsAttention => _report?.Phone.State == PreflightCheckState.Attention;

    public IReadOnlyList<PhoneStatusLine> PhoneLines => _report?.Phone.Lines
        ?? Array.Empty<PhoneStatusLine>();

    public string SystemStateText => _report?.SystemAndBackup.StateText ?? "未检测";

    public bool SystemIsAttention => _report?.SystemAndBackup.State == PreflightCheckState.Attention;

    public string OsVersionText => _report?.SystemAndBackup.OsVersionText ?? "未知";

    public string WeChatProcessText => _report?.SystemAndBackup.WeChatProcessText ?? "未知";

    public string LocalBackupLineText => _report?.SystemAndBackup.LocalBackupLineText
        ?? "未发现本机 Apple Devices 备份分支";

    public string FeasibilityTitle => _report?.Feasibility.Title ?? string.Empty;

    public string FeasibilityDescription => _report?.Feasibility.Description ?? string.Empty;

    public string DiagnosticCode => _report?.Diagnostic.DiagnosticCode ?? "未生成";

    public string DiagnosticText => _report?.Diagnostic.SixFieldText
        ?? "WWDT1 | geometry=unavailable | search=unknown | database=unknown | error=7f2a91c0";

    public string DiagnosticGeneratedAtText => _report?.Diagnostic.GeneratedAtText ?? string.Empty;

    public Task InitializeAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        // Re-entry guard: a refresh requested while one is running is dropped, not queued.
        if (IsRunning)
        {
            return;
        }

        IsRunning = true;
        StatusMessage = "正在读取真实状态";
        try
        {
            // The report is built on a thread-pool thread, and ConfigureAwait(true) brings the
            // rest of the method back to the captured context so property changes are raised
            // there.
            var report = await Task.Run(_runPreflight).ConfigureAwait(true);
            _report = report;
            // An empty property name signals that every property may have changed, so all the
            // report-backed bindings re-read in one notification.
            OnPropertyChanged(string.Empty);
            StatusMessage = "检测已更新";
        }
        catch (Exception)
        {
            // On failure _report is left as it was, so any earlier successful report stays on
            // screen.
            StatusMessage = "检测未能完成";
        }
        finally
        {
            // Runs on both success and failure, so the screen can always run another refresh.
            IsRunning = false;
        }
    }

    /// <summary>
    /// Synchronous work returned as a completed task so it fits AsyncRelayCommand.
    /// </summary>
    private Task CopyDiagnosticAsync()
    {
        // Copied into a local so a refresh replacing _report cannot change the report between the
        // null check and its use.
        var report = _report;
        if (report is null)
        {
            StatusMessage = "请先刷新真实状态";
            return Task.CompletedTask;
        }

        try
        {
            _setClipboardText(report.ClipboardText);
            StatusMessage = "已复制 " + report.Diagnostic.DiagnosticCode + " 到剪贴板";
        }
        catch (Exception)
        {
            StatusMessage = "当前无法写入剪贴板，请单独使用导出 ZIP";
        }

        return Task.CompletedTask;
    }

    private async Task ExportZipAsync()
    {
        var report = _report;
        if (report is null)
        {
            StatusMessage = "请先刷新真实状态";
            return;
        }

        // The suggested file name stamps the report's generation time as yyyyMMdd-HHmmss, so
        // exports from different runs get distinct default names.
        var outputPath = _savePathPicker(
            "WCFormatToolboxPreflight-" + report.GeneratedAt.ToString("yyyyMMdd-HHmmss") + ".zip");
        // A cancelled dialog returns null; the method then exits quietly and leaves the status
        // text unchanged.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return;
        }

        try
        {
            // The export runs off the calling thread using the report captured above, so a refresh
            // during the export does not change what gets written.
            await Task.Run(() => TechnicianPreflightEngine.ExportSanitizedZip(report, outputPath)).ConfigureAwait(true);
            StatusMessage = "已导出匿名 ZIP";
        }
        catch (Exception)
        {
            StatusMessage = "导出未能完成，请更换文件位置后重试";
        }
    }

    /// <summary>
    /// The view model does not start anything itself; whoever subscribes to LaunchMainAppRequested
    /// decides what launching means.
    /// </summary>
    private void RequestLaunchMainApp()
    {
        LaunchMainAppRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string? pickSavePath(string defaultFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出匿名技术员 ZIP",
            FileName = defaultFileName,
            DefaultExt = ".zip",
            Filter = "ZIP 压缩包 (*.zip)|*.zip",
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, so both false and null (cancel or close) give a null
        // path.
        return dialog.ShowDialog() != true ? null : dialog.FileName;
    }
}
