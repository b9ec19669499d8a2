using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Desktop.Views;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The core piece of the main view model: construction, the services it holds, the shared state
/// that the other pieces read and write, the shell's entry points and the session paging.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private const int SessionPageSize = 50;

    private readonly LicenseService licenseService;
    private readonly AuthClient authClient;
    private readonly DeliveryGate deliveryGate;
    private readonly Dispatcher _dispatcher;
    private readonly SemaphoreSlim operationGate = new(1, 1);
    private readonly string preferencesFilePath = Path.Combine(global::Records.DataPaths.GetDataDirectory(), "preferences.json");

    private ISessionMonitorService? sessionMonitor;
    private IOfflineDataStore? offlineDataStore;
    private string? offlineStorePath;
    private LogicalAccountReadStore? logicalReadStore;
    private IUnifiedSearchStore? searchStore;

    private WeChatAccountInfo? selectedAccount;
    private WeChatAccountInfo? loadedAccount;
    private WeChatAccountInfo? preferredAccount;
    private AccountSourceChoice? selectedAccountSource;
    private readonly ObservableCollection<WeChatAccountInfo> visibleAccountsStore = new();
    private int accountVersion;
    private int accountGeneration;
    private int accountSourceSwitchVersion;
    private bool accountSwitchBusy;
    private Task accountSwitchTask = Task.CompletedTask;
    private bool focusOnlyCurrentAccount;
    private bool isMergeReviewOpen;

    private ObservableCollection<SessionInfo> allSessions = new();
    private IReadOnlyList<SessionInfo> allSessions2 = Array.Empty<SessionInfo>();
    private SessionInfo? selectedSession;
    private SessionInfo? anchorSession;
    private int currentPage = 1;
    private int sessionLoadOffset;
    private string sessionPageInput = "1";
    private string messageHeader = string.Empty;
    private bool isLoadingSessions;
    private bool isSessionLoadSuppressed;
    private bool isMessagesLoading;
    private bool isSearchSourced;
    private bool _isRefreshSuppressedAfterDeletion;
    private OfflineDataStore.MessageFilterKind? _loadedBeforeMessageCursor;
    private OfflineDataStore.MessageFilterKind? _loadedAfterMessageCursor;
    private bool _hasMoreAfterMessages;
    private DateTime? appliedChatDateStart;
    private DateTime? appliedChatDateEnd;
    private string? logicalCursor;
    private int logicalPageIndex;
    private long logicalTotalCount;

    private CancellationTokenSource? importCancelSource;
    private CancellationTokenSource? extractionCancelSource;
    private CancellationTokenSource? oneClickCancelSource;
    private CancellationTokenSource? recoveryCancellation;
    private CancellationTokenSource? refreshCancellation;
    private CancellationTokenSource? loadCancellation;
    private CancellationTokenSource? operationCancellation;
    private CancellationTokenSource? backgroundTaskCancellation;
    private CancellationTokenSource? whisperDownloadCancellation;
    private Task oneClickRecoveryTask = Task.CompletedTask;
    private bool exportInProgress;

    private string statusMessage = string.Empty;
    private string diagnosticLog = string.Empty;
    private bool showDiagnosticLog;
    private bool isBusy;
    private bool isImporting;
    private bool isExtractingKeys;
    private bool isSwitchingAccount;
    private bool isOneClickRecovering;
    private bool isExportingSessions;
    private bool hasOfflineData;
    private long totalCachedMessageCount;
    private long recoveredEvidenceTotalCount;
    private int exportProgressPercent;
    private string exportProgressText = string.Empty;
    private bool isDownloadingWhisperModel;
    private int whisperDownloadProgressPercent;
    private string whisperDownloadStatusText = string.Empty;
    private string searchText = string.Empty;
    private string globalSearchQuery = string.Empty;
    private string activeNavKey = string.Empty;
    private string activeMessageTypeFilter = string.Empty;
    private bool isDeletedFriendsClueVisible;
    private bool isArchivedDeletedEvidenceOpen;
    private string archiveCoverageText = string.Empty;

    // Extended content (favourites, Moments, general records).
    private readonly List<ExtendedContentRecord> allRecords = new();
    private readonly ObservableCollection<ExtendedContentRecord> extendedContentItems = new();
    private readonly ObservableCollection<ExtendedContentDomainSummary> domainSummaries = new();
    private readonly ObservableCollection<ExtendedContentDomainSummary> selectableDomainSummaries = new();
    private readonly IReadOnlyList<ExtendedContentDomain> domainValues = Enum.GetValues<ExtendedContentDomain>();
    private readonly Dictionary<string, ExtendedContentPaymentPresentation> paymentPresentationCache = new(StringComparer.Ordinal);
    private bool extendedContentVisible;
    private bool extendedContentLoading;
    private string domainLabel = string.Empty;
    private bool includeAllDomains;
    private ExtendedContentDomain selectedDomain;
    private string domainFilterText = string.Empty;
    private string exportLabel = string.Empty;
    private bool includeAllRecords;
    private bool excludeFavoriteAndSns;
    private long hiddenRecordCount;
    private ExtendedContentRecord? selectedContentRecord;
    private string? exportStatus;
    private Dictionary<string, ExtendedContentPaymentPresentation> paymentCache => paymentPresentationCache;
    private bool showAllRecords => includeAllRecords;
    private ExtendedContentPaymentPresentation? selectedPaymentPresentation;
    private ExtendedContentDetailPresentation? selectedDetailPresentation;
    private IReadOnlyList<SnsLocalMediaItem> snsLocalMediaItems = Array.Empty<SnsLocalMediaItem>();
    private string selectedWarningText = string.Empty;
    private long selectedTotalCount;
    private ICommand openSnsMediaCommand = null!;
    private ICommand saveSnsMediaCommand = null!;
    private ICommand openSnsThumbnailCommand = null!;
    private ICommand saveSnsThumbnailCommand = null!;
    private ICommand showExtendedContentCommand = null!;
    private ICommand showChatContentCommand = null!;
    private ICommand showFavoriteContentCommand = null!;
    private ICommand showSnsContentCommand = null!;
    private ICommand showOtherContentCommand = null!;
    private ICommand refreshExtendedContentCommand = null!;
    private ICommand exportExtendedContentJsonCommand = null!;
    private ICommand exportExtendedContentCsvCommand = null!;

    // iOS phone data.
    private readonly List<IosPhotoRecord> iosPhotoRecords = new();
    private readonly List<IosPhotoRecord> photoRecords = new();
    private readonly List<IosPhotoCard> iosPhotoCatalogCards = new();
    private readonly List<IosPhotoCard> photoCards = new();
    private readonly List<IosPhotoCard> _deletedIosPhotoCardPool = new();
    private readonly Dictionary<string, string?> iosBackupRootLookupCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The backup root chosen for an account: written into the same lookup cache that ResolveBackupRoot reads.</summary>
    private Dictionary<string, string?> accountNamesById => iosBackupRootLookupCache;
    private string? iosPhotoCardSource;
    private string? iosPhotoBackupRoot;
    private bool iosPhotoBackupRootSuppressed;
    private bool iosPhotoCatalogLoaded;
    private bool isIosPhotoExportRunning;
    private int iosPhotoVisibleCount;
    private int _iosPhotosLoadedCount;
    private int _deletedIosPhotosLoadedCount;
    private long iosPhoneDataLoadVersion;
    private bool iosPhoneDataRefreshPending;
    private CancellationTokenSource? iosPhoneDataCancellation;
    private CancellationTokenSource? iosPhoneDataLoadCancellation;
    private CancellationTokenSource? iosSmsLoadCancellation;

    // Hooks that tests and the acquisition windows set in place of dialogs.
    private string androidWechatBackupImei = string.Empty;
    
    private Func<global::RecoveryWorkflow.RecoveryViewModel, bool?> accountFilter = null!;
    private Func<global::Caching.ITransferSession> accountFactory = null!;
    private Func<global::App.DiskPhotos.ThirdPartyBackupRecoveryViewModel, bool?> recordFilter = null!;
    private Func<string> statusTextProvider = null!;
    private Func<PreflightViewModel, bool?> itemFilter = null!;
    private Func<string> imeiTextProvider = null!;
    private IReadOnlyDictionary<int, long> messageTypeCounts = new Dictionary<int, long>();

    /// <summary>
    /// App passes no monitor: watching the running PC client starts only when an account asks for it.
    /// </summary>
    public MainViewModel(ISessionMonitorService? sessionMonitor)
    {
        this.sessionMonitor = sessionMonitor;
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        licenseService = LicenseService.CreateDefault();
        licenseService.Load();
        authClient = AuthClient.CreateDefault();
        deliveryGate = new DeliveryGate(licenseService, authClient);
        DeletedFriendsClue = new DeletedFriendsClueViewModel(deliveryGate);
        OpenLicenseActivationCommand = new RelayCommand(OpenLicenseActivation);
        ToggleUiModeCommand = new RelayCommand(() => ShowDiagnosticLog = !ShowDiagnosticLog);
        CancelAndroidWechatBackupCommand = new RelayCommand(() => importCancelSource?.Cancel(), () => importCancelSource is not null);
        OpenMediaFileCommand = new AsyncRelayCommand(OpenMediaFileAsync, HasMediaFile);
        SaveMediaFileCommand = new AsyncRelayCommand(SaveMediaFileAsync, HasMediaFile);
        InitializeCommands();
        InitializeCommands2();
        InitializeEntryCommands();
        BindPagingCommands();
        LoadAppPreferences();
    }

    /// <summary>Raised after an activation changes what the licence or membership grants.</summary>
    public event EventHandler? MembershipChanged;

    public DeletedFriendsClueViewModel DeletedFriendsClue { get; }

    public ICommand OpenLicenseActivationCommand { get; }

    public ICommand ToggleUiModeCommand { get; }

    public ICommand CancelAndroidWechatBackupCommand { get; }

    /// <summary>Opens a message's media file with the program Windows assigns to it.</summary>
    public ICommand OpenMediaFileCommand { get; }

    /// <summary>Copies a message's media file to a place the user picks.</summary>
    public ICommand SaveMediaFileCommand { get; }

    /// <summary>The sources of the logical (merged) account view.</summary>
    public ObservableCollection<AccountSourceChoice> ViewSources { get; } = new();

    public string AccountCountLabel => VisibleAccounts.Count.ToString(CultureInfo.CurrentCulture);

    public string AccountSelectorTitle => SelectedAccount?.DisplayName ?? string.Empty;

    public ICommand SessionFirstPageCommand { get; private set; } = null!;
    public ICommand SessionPrevPageCommand { get; private set; } = null!;
    public ICommand SessionNextPageCommand { get; private set; } = null!;
    public ICommand SessionLastPageCommand { get; private set; } = null!;
    public ICommand SessionGotoPageCommand { get; private set; } = null!;

    /// <summary>Asks the window to confirm an export; MainWindow sets it to its dialog.</summary>
    public Func<ExportChatDialogViewModel, bool>? ExportDialogFilter { get; set; }

    public ObservableCollection<WeChatAccountInfo> Accounts { get; } = new();

    public ObservableCollection<WeChatAccountInfo> ImportedAccounts { get; } = new();

    public ObservableCollection<SessionInfo> Sessions { get; } = new();

    public ObservableCollection<MessageInfo> Messages { get; } = new();

    public Dictionary<string, DatabaseKeyInfo> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public WeChatAccountInfo? SelectedAccount
    {
        get => selectedAccount;
        set
        {
            if (ReferenceEquals(selectedAccount, value))
            {
                return;
            }

            selectedAccount = value;
            accountVersion++;
            accountGeneration++;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowIosPhoneDataNav));
            if (value is not null && !isSessionLoadSuppressed)
            {
                _ = LoadAccountDataAsync(value);
            }
        }
    }

    /// <summary>Choosing another session loads its messages, unless the list is being rebuilt or the caller loads them itself.</summary>
    public SessionInfo? SelectedSession
    {
        get => selectedSession;
        set
        {
            if (SetProperty(ref selectedSession, value) && value is not null && !isLoadingSessions && !isSessionLoadSuppressed)
            {
                _ = LoadSessionMessagesAsync();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value ?? string.Empty);
    }

    public string DiagnosticLog
    {
        get => diagnosticLog;
        set
        {
            if (SetProperty(ref diagnosticLog, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(DiagnosticLogText));
            }
        }
    }

    public string DiagnosticLogText => diagnosticLog;

    public bool ShowDiagnosticLog
    {
        get => showDiagnosticLog;
        set => SetProperty(ref showDiagnosticLog, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            if (SetProperty(ref isBusy, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsImporting { get => isImporting; set => SetProperty(ref isImporting, value); }
    public bool IsExtractingKeys { get => isExtractingKeys; set => SetProperty(ref isExtractingKeys, value); }
    public bool IsSwitchingAccount { get => isSwitchingAccount; set => SetProperty(ref isSwitchingAccount, value); }
    public bool IsOneClickRecovering { get => isOneClickRecovering; set => SetProperty(ref isOneClickRecovering, value); }
    public bool IsExportingSessions { get => isExportingSessions; set => SetProperty(ref isExportingSessions, value); }
    public bool HasOfflineData { get => hasOfflineData; set => SetProperty(ref hasOfflineData, value); }
    public long TotalCachedMessageCount { get => totalCachedMessageCount; set => SetProperty(ref totalCachedMessageCount, value); }
    public long RecoveredEvidenceTotalCount { get => recoveredEvidenceTotalCount; set => SetProperty(ref recoveredEvidenceTotalCount, value); }
    public int ExportProgressPercent { get => exportProgressPercent; set => SetProperty(ref exportProgressPercent, value); }
    public string ExportProgressText { get => exportProgressText; set => SetProperty(ref exportProgressText, value ?? string.Empty); }
    public bool IsDownloadingWhisperModel { get => isDownloadingWhisperModel; set => SetProperty(ref isDownloadingWhisperModel, value); }
    public int WhisperDownloadProgressPercent { get => whisperDownloadProgressPercent; set => SetProperty(ref whisperDownloadProgressPercent, value); }
    public string WhisperDownloadStatusText { get => whisperDownloadStatusText; set => SetProperty(ref whisperDownloadStatusText, value ?? string.Empty); }
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value ?? string.Empty); }
    public string GlobalSearchQuery { get => globalSearchQuery; set => SetProperty(ref globalSearchQuery, value ?? string.Empty); }
    public string ActiveNavKey { get => activeNavKey; set => SetProperty(ref activeNavKey, value ?? string.Empty); }
    public string ActiveMessageTypeFilter { get => activeMessageTypeFilter; set => SetProperty(ref activeMessageTypeFilter, value ?? string.Empty); }
    public bool IsDeletedFriendsClueVisible { get => isDeletedFriendsClueVisible; set { if (SetProperty(ref isDeletedFriendsClueVisible, value)) OnPropertyChanged(nameof(ShowSessionWorkspace)); } }
    public bool IsArchivedDeletedEvidenceOpen { get => isArchivedDeletedEvidenceOpen; set => SetProperty(ref isArchivedDeletedEvidenceOpen, value); }
    public string ArchiveCoverageText { get => archiveCoverageText; set => SetProperty(ref archiveCoverageText, value ?? string.Empty); }

    public bool IsLogicalView => logicalReadStore is not null;

    public bool IsSearchMode => !string.IsNullOrWhiteSpace(GlobalSearchQuery);

    public bool IsChatDateRangeActive => appliedChatDateStart.HasValue || appliedChatDateEnd.HasValue;

    public bool CanSwitchAccount => !IsBusy && !IsImporting && !IsExtractingKeys && !IsOneClickRecovering && !exportInProgress;

    public string OfflineDataPath => offlineStorePath ?? string.Empty;

    public int SessionPageCount => Math.Max(1, (allSessions2.Count + SessionPageSize - 1) / SessionPageSize);

    public int CurrentSessionPage => currentPage;

    public string SessionPageInput
    {
        get => sessionPageInput;
        set => SetProperty(ref sessionPageInput, value ?? string.Empty);
    }

    /// <summary>Opens the WeChat workspace: lists the accounts that the registries know and selects one.</summary>
    public async Task<bool> EnterWeChatWorkspaceAsync()
    {
        try
        {
            await ReloadAccountsAsync();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            StatusMessage = ex.Message;
            return false;
        }
    }

    public void EnterGeneralDataWorkspace()
    {
        IsDeletedFriendsClueVisible = false;
        IsExtendedContentVisible = true;
    }

    public void EnterQqWorkspace()
    {
        var qqAccounts = QqAccountRegistry.LoadAccounts(QqAccountRegistry.DefaultRegistryFilePath);
        foreach (var account in qqAccounts.Where(account => !Accounts.Any(existing => string.Equals(existing.DataIsolationKey, account.DataIsolationKey, StringComparison.OrdinalIgnoreCase))))
        {
            Accounts.Add(account);
            AddVisibleAccount(account);
        }

        SelectedAccount = qqAccounts.FirstOrDefault() ?? SelectedAccount;
    }

    public void RefreshLicensePresentation()
    {
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(IsLicenseActive));
        OnPropertyChanged(nameof(IsPreviewRestricted));
        OnPropertyChanged(nameof(IsAuthLoggedIn));
        OnPropertyChanged(nameof(HasFullMembership));
        DeletedFriendsClue.RefreshMembershipPresentation();
    }

    public void CancelOneClickRecovery()
    {
        oneClickCancelSource?.Cancel();
        recoveryCancellation?.Cancel();
    }

    /// <summary>Selects the session of the given user, loading it into the visible page when it is not there.</summary>
    public void NavigateToSession(string username)
    {
        var session = allSessions.FirstOrDefault(candidate => string.Equals(candidate.Username, username, StringComparison.OrdinalIgnoreCase));
        if (session is null)
        {
            StatusMessage = username;
            return;
        }

        IsDeletedFriendsClueVisible = false;
        anchorSession = session;
        if (!Sessions.Contains(session))
        {
            Sessions.Insert(0, session);
        }

        SelectedSession = session;
    }

    private void OpenLicenseActivation()
    {
        var window = new LicenseActivationWindow(LicenseMachineHash)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        var result = licenseService.Activate(window.EnteredCode);
        StatusMessage = result.Message;
        RefreshLicensePresentation();
        if (result.Succeeded)
        {
            MembershipChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ReloadAccountsAsync()
    {
        var accounts = await Task.Run(() => LoadAccounts()
            .Concat(LoadIosBackupAccounts())
            .Concat(AndroidAcquisitionAccountRegistry.Load(AndroidAcquisitionAccountRegistry.DefaultRegistryFilePath)
                .Select(AndroidAcquisitionAccountRegistry.CreateAccountInfo))
            .ToList());
        var previous = SelectedAccount;
        Accounts.Clear();
        foreach (var account in accounts)
        {
            Accounts.Add(account);
        }

        preferredAccount = accounts.FirstOrDefault(account => previous is not null
                               && string.Equals(account.DataIsolationKey, previous.DataIsolationKey, StringComparison.OrdinalIgnoreCase))
                           ?? accounts.FirstOrDefault();
        RefreshVisibleAccounts(applySelection: false);
        SelectedAccount = preferredAccount is not null && VisibleAccounts.Contains(preferredAccount)
            ? preferredAccount
            : VisibleAccounts.FirstOrDefault();
    }

    private void UpdateAccountListState()
    {
        OnPropertyChanged(nameof(VisibleAccounts));
        OnPropertyChanged(nameof(AccountCountLabel));
        OnPropertyChanged(nameof(AccountSelectorTitle));
        OnPropertyChanged(nameof(CanSwitchAccount));
    }

    private static bool HasMediaFile(object? parameter) =>
        parameter is MessageInfo { FilePath: { Length: > 0 } path } && File.Exists(path);

    private Task OpenMediaFileAsync(object? parameter)
    {
        if (parameter is MessageInfo { FilePath: { Length: > 0 } path } && File.Exists(path))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }

        return Task.CompletedTask;
    }

    private async Task SaveMediaFileAsync(object? parameter)
    {
        if (parameter is not MessageInfo { FilePath: { Length: > 0 } path } || !File.Exists(path))
        {
            return;
        }

        var target = PromptSaveFilePath(Path.GetFileName(path), "*" + Path.GetExtension(path) + "|*" + Path.GetExtension(path));
        if (target is null)
        {
            return;
        }

        await using var lease = await BeginDeliveryForModule(Path.GetFileName(path), target);
        if (lease is null)
        {
            return;
        }

        await using (var source = File.OpenRead(path))
        await using (var destination = File.Create(target))
        {
            await source.CopyToAsync(destination);
        }

        StatusMessage = AppendLicenseWatermark(target);
        await RunDeliveryAsync(lease, () => true);
    }

    // ---- delivery: every export runs inside a lease of the account's module ----

    /// <summary>A lease for the selected account's module, or null (with the refusal shown) when the gate refuses.</summary>
    private async Task<DeliveryLease?> BeginDeliveryForModule(string title, string message)
    {
        var module = SelectedAccount?.IsQqAccount == true ? ProductShell.ModuleIds.Qq : ProductShell.ModuleIds.WeChat;
        var lease = await deliveryGate.BeginLeaseAsync(DeliveryChannel.Export, module);
        if (lease.Allowed)
        {
            return lease;
        }

        StatusMessage = $"{title}: {lease.DenyMessage ?? message}";
        await lease.DisposeAsync();
        return null;
    }

    /// <summary>Settles the lease once the output is written; a stale result aborts it instead.</summary>
    private async Task RunDeliveryAsync(DeliveryLease lease, Func<bool> isCurrent)
    {
        if (!isCurrent())
        {
            await lease.AbortAsync();
            return;
        }

        var completion = await lease.CompleteAsync();
        if (!completion.Success)
        {
            AppendDiagnostic(completion.Message ?? string.Empty);
        }
    }

    // ---- text and diagnostics ----

    /// <summary>Text of a message key, with its arguments.</summary>
    private static string Localize(string key, params object?[] args)
    {
        var format = Localization.UiStrings.Get(key);
        return args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
    }

    private void AppendDiagnostic(string line)
    {
        DiagnosticLog += $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}";
    }

    private static string GetEnabledText(bool enabled) => enabled ? "开" : "关";

    private static string FormatByteSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return unit == 0 ? $"{bytes} B" : $"{value:0.0} {units[unit]}";
    }

    private string AppendLicenseWatermark(string statusText) => licenseService.AppendStatusWatermark(statusText);

    private static string AppendFailureReason(string line, string? reason) => FormatFailureMessage(line, reason);

    private static string JoinSortedItems(IReadOnlyList<string> items) => JoinSortedNames(items);

    // ---- commands ----

    private static T RegisterCommand<T>(T command) where T : ICommand => command;

    private static T TrackCommand<T>(T command) where T : ICommand => command;

    private static void CancelAndDispose(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }

        cancellation.Cancel();
        cancellation.Dispose();
    }

    private static void CancelSource(CancellationTokenSource? cancellation) => cancellation?.Cancel();

    // ---- generations ----

    private bool IsSameLoadGeneration(WeChatAccountInfo? account, IOfflineDataStore? store, int generation) =>
        generation == accountVersion
        && ReferenceEquals(store, offlineDataStore)
        && ReferenceEquals(account, SelectedAccount);

    // ---- session paging ----

    private void SetSessionSource(IReadOnlyList<SessionInfo> sessions)
    {
        allSessions2 = sessions;
        currentPage = 1;
        ReloadSessionPage();
    }

    private static int ClampPage(int page, int pageCount) => Math.Clamp(page, 1, Math.Max(1, pageCount));

    private static IReadOnlyList<SessionInfo> GetSessionPage(IReadOnlyList<SessionInfo> sessions, int page, int pageSize, out int normalizedPage)
    {
        var pageCount = Math.Max(1, (sessions.Count + pageSize - 1) / pageSize);
        normalizedPage = ClampPage(page, pageCount);
        return sessions.Skip((normalizedPage - 1) * pageSize).Take(pageSize).ToList();
    }

    private bool IsActiveSession(SessionInfo session) => MatchesAnchorSession(session);

    private bool MatchesAnchorSession(SessionInfo session) =>
        anchorSession is not null && string.Equals(session.Username, anchorSession.Username, StringComparison.OrdinalIgnoreCase);

    private void GoToFirstPage() => GoToSessionPage(1);

    private void GoToPreviousPage() => GoToSessionPage(currentPage - 1);

    private void GoToNextPage() => GoToSessionPage(currentPage + 1);

    private void GoToLastPage() => GoToSessionPage(SessionPageCount);

    private void JumpToSessionPage() => ApplySessionPageInput(SessionPageInput);

    private bool CanGoToPreviousPage() => currentPage > 1;

    private bool CanGoToPreviousPageCommand() => CanGoToPreviousPage() && !isLoadingSessions;

    private bool CanGoToNextPage() => currentPage < SessionPageCount;

    private bool CanGoToLastPage() => currentPage < SessionPageCount;

    private void RaiseNavigationStateChanged()
    {
        OnPropertyChanged(nameof(CurrentSessionPage));
        OnPropertyChanged(nameof(SessionPageCount));
        SessionPageInput = currentPage.ToString(CultureInfo.InvariantCulture);
    }

    private void ResetSessionList()
    {
        allSessions = new ObservableCollection<SessionInfo>();
        LoadDeletedFriendClues();
        allSessions2 = Array.Empty<SessionInfo>();
        anchorSession = null;
        currentPage = 1;
        sessionLoadOffset = 0;
        Sessions.Clear();
        Messages.Clear();
        SelectedSession = null;
        RaiseNavigationStateChanged();
    }

    private void ResetChatDateRange()
    {
        appliedChatDateStart = null;
        appliedChatDateEnd = null;
        OnPropertyChanged(nameof(IsChatDateRangeActive));
    }

    private void ResetGlobalSearch()
    {
        GlobalSearchQuery = string.Empty;
        isSearchSourced = false;
        OnPropertyChanged(nameof(IsSearchMode));
    }

    private void ResetLogicalView()
    {
        logicalReadStore = null;
        logicalCursor = null;
        logicalPageIndex = 0;
        logicalTotalCount = 0;
        OnPropertyChanged(nameof(IsLogicalView));
    }

    // ---- currency checks: a result is published only while every captured input still holds ----

    private bool IsSessionCurrent(
        WeChatAccountInfo account,
        string dataPath,
        int generation,
        IOfflineDataStore? store,
        ISessionMonitorService? monitor,
        SessionInfo? session,
        CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested
        && generation == accountVersion
        && ReferenceEquals(account, SelectedAccount)
        && string.Equals(dataPath, account.DataIsolationKey, StringComparison.Ordinal)
        && ReferenceEquals(store, offlineDataStore)
        && ReferenceEquals(monitor, sessionMonitor)
        && (session is null || ReferenceEquals(session, SelectedSession) || ReferenceEquals(session, anchorSession));

    private bool IsCurrentContext(
        WeChatAccountInfo account,
        string isolationKey,
        int version,
        IExtendedContentDataStore store,
        ExtendedContentDomain domain) =>
        new AccountLoadContext
        {
            AccountOwnerViewModel = this,
            AccountLoadInfo = account,
            AccountBackupPath = isolationKey,
            AccountPageIndex = version,
            AccountDataStore = store,
            AccountDomain = domain
        }.LoadAccountContent();

    private bool IsRecoveryCurrent(
        WeChatAccountInfo account,
        IOfflineDataStore store,
        int generation,
        CancellationTokenSource cancellationSource) =>
        !cancellationSource.IsCancellationRequested
        && generation == accountVersion
        && ReferenceEquals(account, SelectedAccount)
        && ReferenceEquals(store, offlineDataStore);

    // ---- cancellation of the account's background work ----

    private void CancelArchiveScan() => CancelSource(extractionCancelSource);

    private void CancelRecovery() => CancelSource(recoveryCancellation);

    private void CancelCoverageCheck() => CancelSource(operationCancellation);

    private void CancelRefreshToken() => CancelSource(refreshCancellation);

    private void SetAcquisitionRunning(bool running)
    {
        IsImporting = running;
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- account paths ----

    /// <summary>An acquisition account's data stands in its registered folder itself.</summary>
    private static string GetAcquisitionDirectory(WeChatAccountInfo account) => account.DbDirectory;

    /// <summary>The ids under which the account's own messages and avatars are stored.</summary>
    internal static IEnumerable<string> EnumerateAccountPaths(WeChatAccountInfo account) =>
        new[] { account.AccountId, account.WeChatId, account.ObfuscatedWeChatId }
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static bool LooksLikeWeChatAccountReference(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && (name.StartsWith("wxid_", StringComparison.OrdinalIgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z][-_A-Za-z0-9]{5,19}$"));

    private Dictionary<string, string> BuildUsernameDisplayMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var session in allSessions)
        {
            if (!string.IsNullOrWhiteSpace(session.Username) && !string.IsNullOrWhiteSpace(session.DisplayName))
            {
                map[session.Username] = session.DisplayName;
            }
        }

        return map;
    }

    // ---- dialogs ----

    private static string? PromptSaveFilePath(string fileName, string filter)
    {
        var dialog = new SaveFileDialog { FileName = fileName, Filter = filter, AddExtension = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static string BrowseForFolder()
    {
        var dialog = new OpenFolderDialog();
        return dialog.ShowDialog() == true ? dialog.FolderName : string.Empty;
    }

    // ---- property notifications ----

    private void RaiseViewPropertiesChanged()
    {
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(SelectedSession));
    }

    private void RaiseCachedMessageProperties()
    {
        OnPropertyChanged(nameof(TotalCachedMessageCount));
        OnPropertyChanged(nameof(HasOfflineData));
        OnPropertyChanged(nameof(OfflineDataPath));
    }

    private void NotifySessionContentTotalsChanged()
    {
        OnPropertyChanged(nameof(TotalCachedMessageCount));
        OnPropertyChanged(nameof(RecoveredEvidenceTotalCount));
    }

    private void UpdateCachedCountSummary() => RaiseCachedMessageProperties();

    private void RefreshStatusProperties()
    {
        OnPropertyChanged(nameof(StatusMessage));
        RaiseCachedMessageProperties();
    }

    private void OnAccountCountsChanged() => UpdateAccountListState();

    private void RaiseIosContactsChanged() { OnPropertyChanged(nameof(IosContacts)); OnPropertyChanged(nameof(IosContactsCount)); }

    private void RaiseIosCallsChanged() { OnPropertyChanged(nameof(IosCalls)); OnPropertyChanged(nameof(IosCallsCount)); }

    private void RaiseIosSmsConversationsChanged() { OnPropertyChanged(nameof(IosSmsConversations)); OnPropertyChanged(nameof(IosSmsCount)); }

    private void RaiseIosPhotosChanged()
    {
        OnPropertyChanged(nameof(IosPhotoCards));
        OnPropertyChanged(nameof(IosPhotosCount));
        OnPropertyChanged(nameof(IosDeletedPhotosCount));
        OnPropertyChanged(nameof(IosPhotosRemainingCount));
    }

    private void RaiseIosNotesChanged() { OnPropertyChanged(nameof(IosNotes)); OnPropertyChanged(nameof(IosNotesCount)); }

    private void RaiseIosVoiceMemosChanged() { OnPropertyChanged(nameof(IosVoiceMemos)); OnPropertyChanged(nameof(IosVoiceMemosCount)); }

    private void RaiseIosCalendarEventsChanged() { OnPropertyChanged(nameof(IosCalendarEvents)); OnPropertyChanged(nameof(IosCalendarCount)); }

    private void RaiseIosRemindersChanged() { OnPropertyChanged(nameof(IosReminders)); OnPropertyChanged(nameof(IosRemindersCount)); }

    private void RaiseIosBookmarksChanged() { OnPropertyChanged(nameof(IosBookmarks)); OnPropertyChanged(nameof(IosBookmarksCount)); }

    private void RaiseIosPhoneDataPropertiesChanged()
    {
        RaiseIosContactsChanged();
        RaiseIosCallsChanged();
        RaiseIosSmsConversationsChanged();
        RaiseIosPhotosChanged();
        RaiseIosNotesChanged();
        RaiseIosVoiceMemosChanged();
        RaiseIosCalendarEventsChanged();
        RaiseIosRemindersChanged();
        RaiseIosBookmarksChanged();
        NotifyIosPropertiesChanged();
        OnPropertyChanged(nameof(IosPhoneDataStatus));
        OnPropertyChanged(nameof(IosPhoneDataCountsAvailable));
    }

    private void ClearSelectedAccountContent()
    {
        ResetSessionList();
        HasOfflineData = false;
        TotalCachedMessageCount = 0;
        RaiseIosPhoneDataPropertiesChanged();
    }

    // ---- extended content pages ----

    private void ShowExtendedContent() => ShowExtendedContentPage(ExtendedContentDomain.General, GetDomainDisplayName(ExtendedContentDomain.General), true, false);

    private void ShowFavoriteContent() => ShowExtendedContentPage(ExtendedContentDomain.Favorite, GetDomainDisplayName(ExtendedContentDomain.Favorite), false, false);

    private void ShowSnsContent() => ShowExtendedContentPage(ExtendedContentDomain.Sns, GetDomainDisplayName(ExtendedContentDomain.Sns), false, false);

    private void ShowOtherExtendedContent() => ShowExtendedContentPage(ExtendedContentDomain.BizChat, GetDomainDisplayName(ExtendedContentDomain.BizChat), true, false);

    private void ShowChatContent()
    {
        IsExtendedContentVisible = false;
        IsIosPhoneDataVisible = false;
        IsDeletedFriendsClueVisible = false;
    }

    /// <summary>Records of the auxiliary modules stay hidden until the technical records are shown.</summary>
    private static bool IsVisibleByDefault(ExtendedContentRecord record) => !IsAuxiliaryDomain(record.Domain);

    private bool CanExportExtendedContentJson() => extendedContentItems.Count > 0 && !IsExtendedContentLoading;

    private bool CanExportExtendedContentCsv() => extendedContentItems.Count > 0 && !IsExtendedContentLoading;
}
