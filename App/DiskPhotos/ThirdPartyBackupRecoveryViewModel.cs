/*
 * Runs a WPF backup-recovery screen. The user picks a backup provider and an input path, either
 * typed, browsed, or taken from discovered Huawei backups, then runs scan, extract, WeChat import,
 * personal-data recovery or export through commands. Each long operation sets the busy and
 * progress flags and publishes a CancellationTokenSource in _operationCancellation for the cancel
 * command, and clears them in finally. Every command's CanExecute predicate reads that state, so
 * CommandManager.InvalidateRequerySuggested follows each relevant change. Changing the source or
 * the input path discards recovered personal data, so export only works on reports built from the
 * current input.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using AdbBackup;
using App.Records;
using ComInterop;
using Microsoft.Win32;
using Records;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using WeChatDecrypt.Recovery.Core.PersonalData;
using UiStrings = Localization.UiStrings;

namespace App.DiskPhotos;

/// <remarks>
/// 备份扫描、微信数据导入与鸿蒙个人数据恢复的视图模型。
/// </remarks>
internal sealed class ThirdPartyBackupRecoveryViewModel : ViewModelBase
{
    /// <summary>
    /// Optional folder picker; when null, HasFolderPicker reports false and BrowseForInput does
    /// nothing.
    /// </summary>
    private readonly Func<string?>? _selectBackupPath;
    /// <summary>
    /// Array snapshot of providers; the constructor rejects an empty set, so indexing with the
    /// initial _selectedSourceIndex of 0 is valid from the start.
    /// </summary>
    private readonly BackupProvider[] _sources;
    /// <summary>
    /// Import delegate taking input path, password, progress and token; when null, the decrypt
    /// command never becomes executable.
    /// </summary>
    private readonly Func<string, string, IProgress<string>?, CancellationToken,
        Task<AndroidImportRequest>>? _importHuaweiWechatToMain;
    /// <summary>
    /// Discovery callback; when null, IsHuaweiBackupSource is false, which disables refresh and
    /// hides the discovered list.
    /// </summary>
    private readonly Func<IReadOnlyList<BackupCandidate>>? _discoverHuaweiBackups;
    private BackupCandidate? _selectedBackup;
    /// <summary>
    /// Token source of the running cancellable operation, or null when idle; CancelOperation and
    /// CanCancel read it.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private int _selectedSourceIndex;
    private bool _isBusy;
    private bool _hasProgress;
    private bool _isFinished;
    private readonly ICommand _browseCommand;
    private readonly ICommand _scanCommand;
    private readonly ICommand _extractCommand;
    private readonly ICommand _decryptCommand;
    private readonly ICommand _cancelCommand;
    private readonly ICommand _refreshCommand;
    /// <summary>
    /// Read-only wrapper over _backups handed out by GetBackups, so the view sees additions and
    /// clears but cannot modify the list.
    /// </summary>
    private readonly IReadOnlyList<BackupCandidate> _backupsView;
    private readonly ICommand _recoverCommand;
    private readonly ICommand _exportCommand;
    private PersonalDataRecoveryReport? _personalReport;
    private HarmonyExtendedDataReport? _extendedReport;
    private readonly ObservableCollection<BackupCandidate> _backups = [];
    private string _inputPath = string.Empty;
    private string _password = string.Empty;
    private string _statusMessage = UiStrings.DefaultStatus;
    private string _detailText = UiStrings.DefaultDetail;
    private string _logText = string.Empty;
    private string _errorText = string.Empty;
    private IReadOnlyList<string> _warnings = Array.Empty<string>();
    private IReadOnlyList<BackupSummary> _items = Array.Empty<BackupSummary>();
    private IReadOnlyList<BackupDetails> _summaries = Array.Empty<BackupDetails>();
    /// <summary>
    /// RecoverAsync stores its formatted counts summary here, and ClearPersonalData empties it.
    /// </summary>
    private string _exportFolder = string.Empty;

    /// <summary>
    /// 初始化 ThirdPartyBackupRecoveryViewModel 的新实例。
    /// </summary>
    /// <param name="selectBackupPath">选择备份路径回调。</param>
    /// <param name="sourcesOverride">备份来源覆盖，仅供测试使用。</param>
    /// <param name="importHuaweiWechatToMain">华为备份微信数据导入回调。</param>
    /// <param name="discoverHuaweiBackups">发现华为备份列表回调。</param>
    /// <exception cref="ArgumentException">当备份来源为空时抛出。</exception>
    internal ThirdPartyBackupRecoveryViewModel(Func<string?>? selectBackupPath = null,
        IEnumerable<BackupProvider>? sourcesOverride = null,
        Func<string, string, IProgress<string>?, CancellationToken,
            Task<AndroidImportRequest>>? importHuaweiWechatToMain = null,
        Func<IReadOnlyList<BackupCandidate>>? discoverHuaweiBackups = null)
    {
        _selectBackupPath = selectBackupPath;
        _importHuaweiWechatToMain = importHuaweiWechatToMain;
        _discoverHuaweiBackups = discoverHuaweiBackups;
        // ToArray takes a copy, so later changes to the passed sequence cannot shift the selected
        // index.
        _sources = (sourcesOverride ?? BackupCatalog.Providers).ToArray();
        // With no providers, GetSelectedSource would index past the end of an empty array.
        if (_sources.Length == 0)
            throw new ArgumentException(UiStrings.AtLeastOneWeChatWorkflowIsRequired, nameof(sourcesOverride));

        // Each command pairs with a Can* predicate at the end of the class; they depend on the
        // busy flag, the input path and the selected source.
        _browseCommand = new RelayCommand(BrowseForInput, CanBrowse);
        _scanCommand = new AsyncRelayCommand(ScanAsync, CanScan);
        _extractCommand = new AsyncRelayCommand(ExtractAsync, CanExtract);
        _decryptCommand = new AsyncRelayCommand(DecryptAsync, CanDecrypt);
        _recoverCommand = new AsyncRelayCommand(RecoverAsync, CanRecover);
        _exportCommand = new AsyncRelayCommand(ExportToFolderAsync, CanExport);
        _cancelCommand = new RelayCommand(CancelOperation, CanCancel);
        _refreshCommand = new RelayCommand(RefreshBackups, CanRefresh);
        _backupsView = new ReadOnlyObservableCollection<BackupCandidate>(_backups);
    }

    public ICommand GetBrowseCommand() => _browseCommand;

    public ICommand GetScanCommand() => _scanCommand;

    public ICommand GetExtractCommand() => _extractCommand;

    public ICommand GetDecryptCommand() => _decryptCommand;

    public ICommand GetCancelCommand() => _cancelCommand;

    public ICommand GetRefreshCommand() => _refreshCommand;

    public bool HasFolderPicker() => _selectBackupPath is not null;

    public IReadOnlyList<BackupProvider> GetSources() => _sources;

    public int GetSelectedSourceIndex() => _selectedSourceIndex;

    public void SelectSource(int index)
    {
        // An out-of-range index is ignored silently and the current selection stays.
        if (index < 0 || index >= _sources.Length)
            return;

        // Results are reset only when SetProperty reports a change, so reselecting the current
        // index keeps the existing results.
        if (SetProperty(ref _selectedSourceIndex, index, UiStrings.SelectedSourceIndexProperty))
        {
            ResetResults();
            ClearPersonalData();
            SetDetailText(GetSelectedSource().Name + UiStrings.SourceSelectedSuffix);
            OnPropertyChanged(UiStrings.SelectedSourceProperty);
            OnPropertyChanged(UiStrings.SourceOptionsProperty);
            // A Huawei source with a discovery callback repopulates the list; any other source
            // empties it and drops the selection without touching the input path.
            if (IsHuaweiBackupSource())
            {
                RefreshBackups();
            }
            else
            {
                _backups.Clear();
                _selectedBackup = null;
                OnPropertyChanged(UiStrings.SelectedBackupProperty);
                OnPropertyChanged(UiStrings.HasDiscoveredBackupsProperty);
            }
            // Several predicates read the selected source, so the commands are re-evaluated here.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public BackupProvider GetSelectedSource() => _sources[_selectedSourceIndex];

    /// <summary>
    /// Needs both the import callback and the Huawei source id, compared ordinally.
    /// </summary>
    public bool IsHuaweiImportAvailable() => _importHuaweiWechatToMain is not null
        && string.Equals(GetSelectedSource().Id, UiStrings.HuaweiSourceId, StringComparison.Ordinal);

    public IReadOnlyList<BackupCandidate> GetBackups() => _backupsView;

    public BackupCandidate? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            // Choosing a discovered backup copies its root path into the input, which in turn
            // clears recovered personal data; setting null keeps the current path.
            if (SetProperty(ref _selectedBackup, value, UiStrings.SelectedBackupProperty) && value is not null)
                SetInputPath(value.GetRootPath());
        }
    }

    public bool HasDiscoveredBackups() => IsHuaweiBackupSource() && GetBackups().Count > 0;

    public bool IsHuaweiBackupSource() => _discoverHuaweiBackups is not null
        && string.Equals(GetSelectedSource().Id, UiStrings.HuaweiSourceId, StringComparison.Ordinal);

    /// <remarks>
    /// 刷新华为备份列表；读取失败时按空列表处理。输入路径为空时自动选中首份备份。
    /// </remarks>
    internal void RefreshBackups()
    {
        IReadOnlyList<BackupCandidate> records;
        try
        {
            // A missing callback yields an empty list.
            records = _discoverHuaweiBackups?.Invoke() ?? Array.Empty<BackupCandidate>();
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or ArgumentException)
        {
            // File-system, permission, security and argument failures during discovery degrade to
            // an empty list; any other exception propagates to the caller.
            records = Array.Empty<BackupCandidate>();
        }

        _backups.Clear();
        foreach (var record in records)
            _backups.Add(record);

        // The field is cleared directly rather than through the setter, because the setter would
        // otherwise be the one to change the input path.
        _selectedBackup = null;
        OnPropertyChanged(UiStrings.SelectedBackupProperty);
        OnPropertyChanged(UiStrings.HasDiscoveredBackupsProperty);
        // Auto-selection only fills a blank input. For example, with an input of "  " and two
        // discovered backups, the first is selected and the path becomes its root.
        if (GetInputPath().Trim().Length == 0 && _backups.Count > 0)
            SelectedBackup = _backups[0];
    }

    public string GetInputPath() => _inputPath;

    public void SetInputPath(string? value)
    {
        // Null is normalised to empty. A changed path drops any recovered personal report, since
        // that report belongs to the old input.
        if (SetProperty(ref _inputPath, value ?? string.Empty, UiStrings.InputPathProperty))
        {
            ClearPersonalData();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string GetPassword() => _password;

    public void SetPassword(string? value)
    {
        // No Can* predicate reads the password, so changing it neither clears results nor
        // requeries commands.
        SetProperty(ref _password, value ?? string.Empty, UiStrings.PasswordProperty);
    }

    public string GetStatusMessage() => _statusMessage;

    private void SetStatusMessage(string value)
    {
        SetProperty(ref _statusMessage, value, UiStrings.StatusMessageProperty);
    }

    public string GetDetailText() => _detailText;

    private void SetDetailText(string value)
    {
        SetProperty(ref _detailText, value, UiStrings.DetailTextProperty);
    }

    public string GetLogText() => _logText;

    private void SetLogText(string value)
    {
        SetProperty(ref _logText, value, UiStrings.LogTextProperty);
    }

    public string GetErrorText() => _errorText;

    private void SetErrorText(string value)
    {
        SetProperty(ref _errorText, value, UiStrings.ErrorTextProperty);
    }

    public IReadOnlyList<string> GetWarnings() => _warnings;

    private void SetWarnings(IReadOnlyList<string> value)
    {
        SetProperty(ref _warnings, value, UiStrings.WarningsProperty);
    }

    public IReadOnlyList<BackupSummary> GetItems() => _items;

    private void SetItems(IReadOnlyList<BackupSummary> value)
    {
        SetProperty(ref _items, value, UiStrings.ItemsProperty);
    }

    public IReadOnlyList<BackupDetails> GetSummaries() => _summaries;

    private void SetSummaries(IReadOnlyList<BackupDetails> value)
    {
        SetProperty(ref _summaries, value, UiStrings.SummariesProperty);
    }

    public bool GetIsBusy() => _isBusy;

    private void SetIsBusy(bool value)
    {
        // Every Can* predicate reads the busy flag, so a change here re-evaluates all commands.
        if (SetProperty(ref _isBusy, value, UiStrings.IsBusyProperty))
            CommandManager.InvalidateRequerySuggested();
    }

    public bool GetHasProgress() => _hasProgress;

    private void SetHasProgress(bool value)
    {
        SetProperty(ref _hasProgress, value, UiStrings.HasProgressProperty);
    }

    public bool GetIsFinished() => _isFinished;

    private void SetIsFinished(bool value)
    {
        SetProperty(ref _isFinished, value, UiStrings.IsFinishedProperty);
    }

    private void BrowseForInput()
    {
        // A null or whitespace result, as when the picker is dismissed, leaves the input
        // unchanged.
        var path = _selectBackupPath?.Invoke();
        if (!string.IsNullOrWhiteSpace(path))
            SetInputPath(path);
    }

    /// <summary>
    /// Returns the result properties to their defaults; the detail text is left for the caller to
    /// set.
    /// </summary>
    private void ResetResults()
    {
        SetSummaries(Array.Empty<BackupDetails>());
        SetErrorText(string.Empty);
        SetLogText(string.Empty);
        SetStatusMessage(UiStrings.DefaultStatus);
        SetWarnings(Array.Empty<string>());
        SetItems(Array.Empty<BackupSummary>());
        SetIsFinished(false);
    }

    internal async Task ScanAsync()
    {
        // Scan creates no cancellation source, so the cancel command stays disabled while it runs.
        SetIsBusy(true);
        SetIsFinished(false);
        SetDetailText(UiStrings.ScanningStatus);
        try
        {
            // Only Huawei paths are trimmed; other providers receive the text exactly as entered.
            var input = GetSelectedSource().Id == UiStrings.HuaweiSourceId
                ? GetInputPath().Trim()
                : GetInputPath();
            // ConfigureAwait(true) resumes on the UI context, so the bound property setters below
            // run on the dispatcher thread.
            var result = await GetSelectedSource().RunDirectory(input).ConfigureAwait(true);
            // Scans pass includeLog false, so the log shows the NoLogText placeholder instead of
            // the provider detail.
            ApplyResult(result, includeLog: false);
            SetDetailText(result.IsRecognized
                ? UiStrings.ScanSucceededPrefix + GetSelectedSource().Name + UiStrings.ScanSucceededSuffix
                : UiStrings.ScanFoundNothing);
        }
        catch (ArgumentException ex)
        {
            // Only argument, IO and access errors are reported here; any other exception
            // propagates after finally clears the busy flag.
            SetDetailText(UiStrings.ScanInvalidArgumentPrefix + ex.Message);
        }
        catch (IOException ex)
        {
            SetDetailText(UiStrings.ScanIoErrorPrefix + ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            SetDetailText(UiStrings.ScanAccessDenied);
        }
        finally
        {
            SetIsBusy(false);
        }
    }

    internal async Task ExtractAsync()
    {
        SetIsBusy(true);
        SetHasProgress(true);
        SetIsFinished(false);
        SetSummaries(Array.Empty<BackupDetails>());
        SetErrorText(string.Empty);
        SetLogText(string.Empty);
        // The using disposal runs after finally has nulled the field, so CancelOperation cannot
        // reach a disposed source.
        using var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        CommandManager.InvalidateRequerySuggested();
        // Progress<string> created on the UI thread posts its callbacks back to that thread, so
        // OnExtractProgress can update bound text.
        var progress = new Progress<string>(OnExtractProgress);
        var isHarmonyBackup = false;
        try
        {
            // Output goes under the log directory, in a folder named from the source id, a
            // separator and the current time formatted invariantly, so each run gets its own
            // folder.
            var outputDirectory = Path.Combine(
                DataPaths.GetLogDirectory(),
                GetSelectedSource().Id + UiStrings.OutputFolderSeparator
                    + DateTime.Now.ToString(UiStrings.TimestampFormat(), CultureInfo.InvariantCulture));
            isHarmonyBackup = IsHarmonyBackupInput();
            // Harmony passwords are passed verbatim, while others are trimmed; a blank password is
            // sent as null.
            var password = isHarmonyBackup ? GetPassword() : GetPassword().Trim();
            var result = await GetSelectedSource().RunFile(
                isHarmonyBackup ? GetInputPath().Trim() : GetInputPath(),
                string.IsNullOrWhiteSpace(password) ? null : password,
                outputDirectory,
                progress,
                cancellation.Token).ConfigureAwait(true);
            ApplyResult(result, includeLog: true);
            // Harmony runs show the provider's own detail and then blank the log; other runs
            // report only whether any artifacts came back.
            SetDetailText(isHarmonyBackup
                ? result.Detail
                : result.Artifacts.Count > 0
                    ? UiStrings.ExtractCompletedWithItems
                    : UiStrings.ExtractCompletedEmpty);
            if (isHarmonyBackup)
                SetLogText(string.Empty);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and IO or access errors end up in the detail text; other exceptions
            // propagate after finally.
            SetDetailText(UiStrings.ExtractCancelled);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetDetailText(UiStrings.ExtractFailedPrefix + ex.Message);
        }
        finally
        {
            // IsFinished becomes true even after cancellation or failure.
            _operationCancellation = null;
            SetIsBusy(false);
            SetHasProgress(false);
            SetIsFinished(true);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <remarks>
    /// 从华为/鸿蒙备份中提取并导入微信数据。
    /// </remarks>
    internal async Task DecryptAsync()
    {
        // Repeats the CanDecrypt conditions, so direct calls without an import callback or on a
        // non-Huawei source do nothing.
        if (_importHuaweiWechatToMain is null || !IsHuaweiImportAvailable())
            return;

        var source = GetInputPath().Trim();
        // A non-Harmony input keeps encrypted set to true and therefore always needs a password.
        var isHarmonyBackup = HarmonyNextBackupExtractor.IsHarmonyNextBackupDirectory(source);
        var encrypted = true;
        if (isHarmonyBackup)
        {
            try
            {
                // For Harmony directories the manifest decides; an unreadable manifest aborts with
                // a message.
                encrypted = HarmonyBackupReader.InspectManifest(source).IsEncrypted;
            }
            catch (BackupRecoveryException)
            {
                SetDetailText(UiStrings.BackupUnreadable);
                SetLogText(string.Empty);
                return;
            }
        }
        // These checks run before SetIsBusy, so their early returns leave no busy or progress
        // state to undo.
        if (encrypted && string.IsNullOrWhiteSpace(GetPassword()))
        {
            SetDetailText(UiStrings.PasswordRequired());
            SetLogText(UiStrings.PasswordRequiredLog);
            return;
        }

        SetIsBusy(true);
        SetHasProgress(true);
        SetIsFinished(false);
        SetLogText(string.Empty);
        SetErrorText(string.Empty);
        using var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        CommandManager.InvalidateRequerySuggested();
        var progress = new Progress<string>(OnImportProgress);
        try
        {
            // The password is passed untrimmed for Harmony and trimmed otherwise, matching
            // ExtractAsync.
            var result = await _importHuaweiWechatToMain(
                source,
                isHarmonyBackup ? GetPassword() : GetPassword().Trim(),
                progress,
                cancellation.Token).ConfigureAwait(true);
            // When GetIncludeAvatars is true, the detail joins the GetRetryCount and
            // GetTimeoutSeconds values between labels, and a true GetDryRun adds the partial
            // warning.
            if (result.GetIncludeAvatars())
            {
                SetDetailText(
                    $"{UiStrings.ImportedPrefix}{result.GetRetryCount()}{UiStrings.ImportedCountSuffix}"
                    + $"{UiStrings.SkippedLabel()}{result.GetTimeoutSeconds()}{UiStrings.SkippedSuffix}"
                    + UiStrings.ImportCompletedTail);
                SetLogText(UiStrings.ImportSucceededLog);
                SetErrorText(result.GetDryRun() ? UiStrings.ImportPartialWarning : string.Empty);
            }
            else
            {
                // Otherwise GetOutputDirectory is read as a reason code and mapped through
                // DescribeFailureReason.
                var reason = DescribeFailureReason(result.GetOutputDirectory());
                SetDetailText(UiStrings.ImportFailedPrefix + reason);
                SetLogText(UiStrings.ImportFailedLog);
                SetErrorText(UiStrings.ImportFailedErrorPrefix + reason);
            }
        }
        catch (OperationCanceledException)
        {
            SetDetailText(UiStrings.ImportCancelled);
            SetLogText(string.Empty);
            SetErrorText(string.Empty);
        }
        catch (Exception ex)
        {
            // Any other exception is turned into a user message by ErrorClassifier and sent
            // through the same mapping; text matching no known reason becomes the unknown-failure
            // message.
            var reason = DescribeFailureReason(ClassifyError(ex));
            SetDetailText(UiStrings.ImportFailedPrefix + reason);
            SetLogText(UiStrings.ImportFailedLog);
            SetErrorText(UiStrings.ImportFailedErrorPrefix + reason);
        }
        finally
        {
            _operationCancellation = null;
            SetIsBusy(false);
            SetHasProgress(false);
            SetIsFinished(true);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// If classification itself throws OperationCanceledException, the cancelled reason is returned
    /// in its place.
    /// </summary>
    private static string ClassifyError(Exception ex)
    {
        try
        {
            return ErrorClassifier.GetUserMessage(ex);
        }
        catch (OperationCanceledException)
        {
            return UiStrings.CancelledReason;
        }
    }

    /// <summary>
    /// Exact ordinal comparisons are tried in order; null or any unmatched reason falls through to
    /// UnknownFailureMessage.
    /// </summary>
    private static string DescribeFailureReason(string? reason)
    {
        if (reason == UiStrings.NeedsPasswordReason)
            return UiStrings.NeedsPasswordMessage;
        if (reason == UiStrings.FailureReason1)
            return UiStrings.FailureMessage1;
        if (reason == UiStrings.IncorrectPasswordReason)
            return UiStrings.IncorrectPasswordMessage;
        if (reason == UiStrings.FailureReason2)
            return UiStrings.FailureMessage2;
        if (reason == UiStrings.FailureReason3)
            return UiStrings.FailureMessage3;
        if (reason == UiStrings.FailureReason4)
            return UiStrings.FailureMessage4;
        if (reason == UiStrings.FailureReason5)
            return UiStrings.FailureMessage5;
        if (reason == UiStrings.FailureReason6)
            return UiStrings.FailureMessage6;
        if (reason == UiStrings.FailureReason7)
            return UiStrings.FailureMessage7;
        if (reason == UiStrings.FailureReason8)
            return UiStrings.FailureMessage8;
        if (reason == UiStrings.FailureReason9)
            return UiStrings.FailureMessage9;
        return UiStrings.UnknownFailureMessage;
    }

    /// <summary>
    /// Copies a provider result into the bound properties. Each Notes line gets a prefix and the
    /// lines are joined with newlines into the error text; empty Notes give an empty error text.
    /// </summary>
    private void ApplyResult(BackupResult result, bool includeLog)
    {
        SetStatusMessage(result.Summary);
        SetWarnings(result.Evidence);
        SetItems(result.Items);
        SetSummaries(result.Artifacts);
        SetErrorText(string.Join(
            Environment.NewLine,
            result.Notes.Select(line => UiStrings.LogLinePrefix + line)));
        SetLogText(includeLog ? result.Detail : UiStrings.NoLogText);
    }

    private void CancelOperation()
    {
        // Does nothing when no cancellable operation is running.
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// Needs the Huawei source id and a directory recognised as a HarmonyNext backup; CanRecover
    /// and CanExport call it on each requery.
    /// </summary>
    public bool IsHarmonyBackupInput() =>
        GetSelectedSource().Id == UiStrings.HuaweiSourceId
        && HarmonyNextBackupExtractor.IsHarmonyNextBackupDirectory(GetInputPath().Trim());

    public ICommand GetRecoverCommand() => _recoverCommand;

    public ICommand GetExportCommand() => _exportCommand;

    /// <summary>
    /// The private setters raise no change notification; ClearPersonalData raises
    /// PersonalReportProperty itself.
    /// </summary>
    public PersonalDataRecoveryReport? PersonalReport
    {
        get => _personalReport;
        private set => _personalReport = value;
    }

    public HarmonyExtendedDataReport? ExtendedReport
    {
        get => _extendedReport;
        private set => _extendedReport = value;
    }

    public string GetExportFolder() => _exportFolder;

    private void SetExportFolder(string value)
    {
        SetProperty(ref _exportFolder, value, UiStrings.ExportFolderProperty);
    }

    /// <summary>
    /// Runs on source or path changes and at the start of recovery, so reports from an earlier
    /// input are never exported.
    /// </summary>
    private void ClearPersonalData()
    {
        PersonalReport = null;
        ExtendedReport = null;
        SetExportFolder(string.Empty);
        OnPropertyChanged(UiStrings.PersonalReportProperty);
    }

    internal async Task RecoverAsync()
    {
        // Also guards direct calls made while another operation is busy.
        if (GetIsBusy() || !IsHarmonyBackupInput())
            return;

        ClearPersonalData();
        var source = GetInputPath().Trim();
        var password = GetPassword();
        SetLogText(string.Empty);
        SetErrorText(string.Empty);
        // SetOperation publishes the token and sets busy before the try, and finally undoes it
        // even on the early returns below.
        using var cancellation = new CancellationTokenSource();
        SetOperation(cancellation, UiStrings.RecoveringPersonalData);
        try
        {
            // An encrypted backup with a blank password stops before the slow recovery; a
            // non-blank password is passed untrimmed.
            if (HarmonyBackupReader.InspectManifest(source).IsEncrypted && string.IsNullOrWhiteSpace(password))
            {
                SetDetailText(UiStrings.HuaweiBackupPasswordRequired);
                return;
            }

            var report = await HarmonyPimRecoveryService.RecoverAsync(
                source, password, cancellation.Token);
            // The recovery can still report a needed password or a parse error without throwing,
            // and both cases end without storing reports.
            if (report.NeedsPassword)
            {
                SetDetailText(UiStrings.HuaweiBackupPasswordRequired);
                return;
            }
            if (report.ErrorReason is not null)
            {
                SetDetailText(UiStrings.HuaweiBackupParseFailed);
                return;
            }

            SetDetailText(UiStrings.RecoveringHarmonyExtendedData);
            // Extended data is recovered second, with the same password and token.
            var extended = await HarmonyExtendedDataReader.RecoverFromBackupAsync(
                source, password, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // 取消或切换输入后，旧操作不得回写状态。
            if (source != GetInputPath().Trim() || GetSelectedSource().Id != UiStrings.HuaweiSourceId)
                return;

            // Both reports are stored and cleared together, so CanExport's ExtendedReport check
            // also implies a PersonalReport.
            PersonalReport = report;
            ExtendedReport = extended;
            // The counts are formatted into one string, with labels and line or group separators
            // taken from UiStrings.
            var summary = PersonalDataExporter.Summarize(report, extended);
            SetExportFolder(
                $"{UiStrings.SummaryContactsLabel}{summary.ContactCount}"
                + $"{UiStrings.SummaryCallsLabel}{summary.CallCount}"
                + $"{UiStrings.SummarySmsLabel}{summary.SmsCount}"
                + $"{UiStrings.SummaryRecoveredSmsLabel}{summary.RecoveredSmsCount}"
                + $"{UiStrings.SummaryLineSeparator}{UiStrings.SummaryNotesLabel}{summary.NoteCount}"
                + $"{UiStrings.SummaryCalendarsLabel}{summary.CalendarCount}"
                + $"{UiStrings.SummaryCalendarEventsLabel}{summary.CalendarEventCount}"
                + $"{UiStrings.SummaryGroupSeparator}{UiStrings.SummaryAlbumsLabel}{summary.PhotoAlbumCount}"
                + $"{UiStrings.SummaryPhotosLabel}{summary.PhotoCount}"
                + $"{UiStrings.SummaryDeletedPhotosLabel}{summary.DeletedPhotoCount}"
                + $"{UiStrings.SummaryLineSeparator}{UiStrings.SummaryCallRecordingsLabel}{summary.CallRecordingCount}"
                + $"{UiStrings.SummaryDeletedRecordingsLabel}{summary.DeletedVoiceRecordingCount}"
                + UiStrings.SummarySuffix);
            // Non-empty diagnostics still count as success but select a different message.
            SetDetailText(extended.Diagnostics.Count == 0
                ? UiStrings.HuaweiAccountRecoverySucceeded
                : UiStrings.HuaweiAccountRecoverySucceededWithDiagnostics);
        }
        catch (OperationCanceledException)
        {
            SetDetailText(UiStrings.OperationCancelled);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
            or BackupRecoveryException || HarmonyBackupReader.IsErrorCategory(ex))
        {
            // Crypto, backup-recovery or categorised errors are classified; any reason other than
            // a needed or incorrect password becomes the storage-error message. Other exceptions
            // propagate after finally.
            var reason = HarmonyBackupReader.ClassifyFailure(ex);
            SetDetailText(reason == UiStrings.NeedsPasswordReason
                ? UiStrings.HuaweiEncryptedRecoveryNeedsPassword
                : reason == UiStrings.IncorrectPasswordReason
                    ? UiStrings.HuaweiEncryptedRecoveryWrongPassword
                    : UiStrings.HuaweiEncryptedRecoveryStorageError);
        }
        finally
        {
            SetOperation(null);
        }
    }

    private async Task ExportToFolderAsync()
    {
        // The dialog is shown before any busy state is set, so dismissing it returns with nothing
        // to undo.
        var dialog = new OpenFolderDialog
        {
            Title = UiStrings.SelectExportFolderTitle
        };
        if (dialog.ShowDialog() != true)
            return;

        // Exports go into a new timestamped subfolder of the chosen folder, and ExportAsync checks
        // that subfolder's path.
        var folderName = UiStrings.ExportFolderPrefix
            + DateTime.Now.ToString(UiStrings.TimestampFormat(), CultureInfo.InvariantCulture);
        using var cancellation = new CancellationTokenSource();
        SetOperation(cancellation, UiStrings.ExportingStatus());
        try
        {
            // When ExportAsync throws InvalidOperationException or ArgumentException, its message
            // is shown as the detail text.
            await ExportAsync(Path.Combine(dialog.FolderName, folderName), cancellation.Token);
            SetDetailText(UiStrings.ExportCompleted);
        }
        catch (OperationCanceledException)
        {
            SetDetailText(UiStrings.ExportCancelled);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            SetDetailText(ex.Message);
        }
        catch (Exception ex) when (HarmonyBackupReader.IsErrorCategory(ex) || ex is BackupRecoveryException)
        {
            SetDetailText(UiStrings.ExportFailed);
        }
        finally
        {
            SetOperation(null);
        }
    }

    /// <summary>
    /// 将已恢复的个人数据导出到备份目录之外的指定目录。
    /// </summary>
    /// <exception cref="InvalidOperationException">尚未恢复个人数据时抛出。</exception>
    /// <exception cref="ArgumentException">导出目录位于备份目录内时抛出。</exception>
    internal Task ExportAsync(string outputDirectory, CancellationToken cancellationToken = default)
    {
        // The current input must still be a Harmony backup and both reports must be present.
        if (!IsHarmonyBackupInput()
            || PersonalReport is not { } report
            || ExtendedReport is not { } extended)
            throw new InvalidOperationException(UiStrings.NoRecoveredPersonalData);

        // Both paths are made absolute and stripped of a trailing separator before comparing. For
        // example, input "D:\Backup\" becomes "D:\Backup", so "d:\backup\out" is rejected, while
        // "D:\BackupOld" passes because a separator is appended before the prefix test.
        var inputRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(GetInputPath().Trim()));
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
        if (target.Equals(inputRoot, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(inputRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiStrings.ExportInsideBackup, nameof(outputDirectory));

        // Not async, so the guard exceptions above are thrown synchronously to the caller; the
        // exporter's task is returned as is.
        return PersonalDataExporter.ExportAsync(target, report, extended, cancellationToken);
    }

    /// <summary>
    /// A non-null source marks busy and progress and enables cancel; null clears all three. The
    /// status only replaces the detail text when one is given.
    /// </summary>
    private void SetOperation(CancellationTokenSource? cancellation, string? status = null)
    {
        _operationCancellation = cancellation;
        var active = cancellation is not null;
        SetHasProgress(active);
        SetIsBusy(active);
        if (status is not null)
            SetDetailText(status);
        CommandManager.InvalidateRequerySuggested();
    }

    private bool CanBrowse() => !GetIsBusy();

    /// <summary>
    /// Scan and extract accept any non-empty raw path, including whitespace, while decrypt needs
    /// text left after trimming.
    /// </summary>
    private bool CanScan() => !GetIsBusy() && GetInputPath().Length > 0;

    private bool CanExtract() => !GetIsBusy() && GetInputPath().Length > 0;

    private bool CanDecrypt() =>
        !GetIsBusy() && IsHuaweiImportAvailable() && GetInputPath().Trim().Length > 0;

    private bool CanRecover() => !GetIsBusy() && IsHarmonyBackupInput();

    /// <summary>
    /// Export also requires a completed recovery, which ExtendedReport being set signals.
    /// </summary>
    private bool CanExport() => !GetIsBusy() && IsHarmonyBackupInput() && ExtendedReport is not null;

    /// <summary>
    /// Cancel needs both the busy flag and a published source, so it stays disabled while a scan
    /// runs.
    /// </summary>
    private bool CanCancel() => GetIsBusy() && _operationCancellation is not null;

    private bool CanRefresh() => !GetIsBusy() && IsHuaweiBackupSource();

    /// <summary>
    /// Each progress message replaces the detail text rather than adding to the log.
    /// </summary>
    private void OnExtractProgress(string message)
    {
        SetDetailText(message);
    }

    private void OnImportProgress(string message)
    {
        SetDetailText(message);
    }
}
