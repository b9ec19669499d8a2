/*
 * Backs a WPF maintenance screen with five tool areas, each exposed as ICommand properties: moving
 * an application's data folder with backup and rollback, scanning and deleting cleanup categories,
 * finding and deleting duplicate files, finding and relocating large files, and overwriting queued
 * files. Every long task goes through RunOperationAsync, which lets one operation run at a time,
 * owns its CancellationTokenSource and turns exceptions into StatusMessage text. Scans fill
 * read-only lists of child view models, whose selection callbacks re-query command availability.
 * Migration, deep release, duplicate cleanup, relocation, shredding and, for non-default tiers,
 * category cleanup take a lease from the DeliveryGate. They complete it only when work was done
 * and dispose it in a finally block.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AdbBackup;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.SystemToolbox;
using UiStrings = Localization.UiStrings;

namespace App.DiskPhotos;

/// <summary>
/// Derives from ViewModelBase, whose SetProperty result is used throughout as a changed flag:
/// several setters only rebuild the plan or re-query commands when it reports a change.
/// </summary>
internal sealed class MaintenanceViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the membership check behind HasDeliveryAccess and of the leases taken around each
    /// destructive operation.
    /// </summary>
    private readonly DeliveryGate commercialGate;
    private readonly AppDataMigrationEngine migrationEngine = new();
    private readonly SystemCleanupEngine cleanupEngine = new();
    private readonly FileShredderEngine shredderEngine = new();
    /// <summary>
    /// Non-null exactly while an operation started by RunOperationAsync is in flight; IsRunning,
    /// IsIdle and every Can* predicate derive from it.
    /// </summary>
    private CancellationTokenSource? activeOperationCts;
    /// <summary>
    /// Last task returned by RunOperationAsync; it starts completed, so CancelAndWait can be
    /// awaited before any operation has run.
    /// </summary>
    private Task activeOperationTask = Task.CompletedTask;
    /// <summary>
    /// Defaults to Migrate, the enum's zero value, since the constructor never assigns it.
    /// </summary>
    private ActionMode actionMode;
    private IReadOnlyList<AppDataFootprintViewModel> appFootprints = Array.Empty<AppDataFootprintViewModel>();
    private AppDataFootprintViewModel? selectedFootprint;
    /// <summary>
    /// Destination folder text; a blank or whitespace value makes RebuildMigrationPlan drop the
    /// plan.
    /// </summary>
    private string migrationTargetPath = UiStrings.SystemToolbox_ValueNone;
    /// <summary>
    /// Plan for the current selectedFootprint and migrationTargetPath, or null when either is
    /// missing or building the plan threw one of the caught exception types.
    /// </summary>
    private MigrationPlan? migrationPlan;
    private string migrationStatus = UiStrings.SystemToolbox_ValueNone;
    private int migrationProgress;
    /// <summary>
    /// These three paths are recorded from the last successful migration; RemoveBackup and Rollback
    /// pass them back to the engine and then reset all three.
    /// </summary>
    private string lastSourcePath = UiStrings.SystemToolbox_ValueNone;
    private string lastTargetPath = UiStrings.SystemToolbox_ValueNone;
    private string lastBackupPath = UiStrings.SystemToolbox_ValueNone;
    private string migrationResult = UiStrings.SystemToolbox_ValueNone;
    private IReadOnlyList<CleanupCategoryViewModel> cleanupCategories = Array.Empty<CleanupCategoryViewModel>();
    private string cleanupStatus = UiStrings.SystemToolbox_ValueNone;
    private string duplicateRoot = UiStrings.SystemToolbox_ValueNone;
    private IReadOnlyList<DuplicateFileGroupViewModel> duplicateGroups = Array.Empty<DuplicateFileGroupViewModel>();
    private string duplicateStatus = UiStrings.SystemToolbox_ValueNone;
    private IReadOnlyList<LargeFileEntryViewModel> largeFiles = Array.Empty<LargeFileEntryViewModel>();
    private string largeFileRoot = UiStrings.SystemToolbox_ValueNone;
    private string largeFileStatus = UiStrings.SystemToolbox_ValueNone;
    /// <summary>
    /// Files waiting to be overwritten, bound directly to the view; entries are compared
    /// case-insensitively by full path when adding.
    /// </summary>
    private readonly ObservableCollection<FileSnapshot> shredQueue = new();
    /// <summary>
    /// Only 1 or 3 is ever stored here, because SetShredPasses maps every other value to 3.
    /// </summary>
    private int shredPassCount = 3;
    private string shredResult = UiStrings.SystemToolbox_ValueNone;
    /// <summary>
    /// Shared by all tools: migration, cleanup, duplicate cleanup, relocation and shredding all
    /// write their percentage here.
    /// </summary>
    private int progressValue;
    private bool isBusy;
    private string statusMessage = UiStrings.SystemToolbox_StatusReady;

    public MaintenanceViewModel(DeliveryGate commercialGate)
    {
        // Each command pairs an action with a Can* predicate near the end of the class; every
        // predicate except CanCancel returns false while an operation runs.
        this.commercialGate = commercialGate ?? throw new ArgumentNullException(nameof(commercialGate));
        RefreshFootprintsCommand = new AsyncRelayCommand(RefreshFootprintsAsync, CanRefreshFootprints);
        SelectFootprintCommand = new AsyncRelayCommand(SelectFootprintFromParameterAsync, CanSelectFootprint);
        StartMigrationCommand = new AsyncRelayCommand(StartMigrationAsync, CanStartMigration);
        RemoveBackupCommand = new AsyncRelayCommand(RemoveBackupAsync, CanRemoveBackup);
        RollbackMigrationCommand = new AsyncRelayCommand(RollbackMigrationAsync, CanRollbackMigration);
        ScanCleanupCategoriesCommand = new AsyncRelayCommand(ScanCleanupCategoriesAsync, CanScanCleanupCategories);
        RunCleanupCommand = new AsyncRelayCommand(RunCleanupAsync, CanRunCleanup);
        DeepReleaseCommand = new AsyncRelayCommand(StartDeepReleaseAsync, CanDeepRelease);
        AlternateDeepReleaseCommand = new AsyncRelayCommand(StartAlternateDeepReleaseAsync, CanAlternateDeepRelease);
        ScanDuplicatesCommand = new AsyncRelayCommand(ScanDuplicatesAsync, CanScanDuplicates);
        CleanupDuplicatesCommand = new AsyncRelayCommand(CleanupDuplicatesAsync, CanCleanupDuplicates);
        ScanLargeFilesCommand = new AsyncRelayCommand(ScanLargeFilesAsync, CanScanLargeFiles);
        RelocateLargeFilesCommand = new AsyncRelayCommand(RelocateLargeFilesAsync, CanRelocateLargeFiles);
        ShredFilesCommand = new AsyncRelayCommand(ShredFilesAsync, CanShredFiles);
        RemoveShredFileCommand = new AsyncRelayCommand(RemoveShredFileFromParameterAsync, CanRemoveShredFile);
        CancelCommand = new RelayCommand(CancelOperation, CanCancel);
    }

    public bool IsRunning => activeOperationCts is not null;
    public bool IsIdle => !IsRunning;

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public int ProgressValue
    {
        get => progressValue;
        private set => SetProperty(ref progressValue, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set => SetProperty(ref isBusy, value);
    }

    /// <summary>
    /// Queried from the gate on each read and never cached, so the view only sees a change after
    /// NotifyStatusChanged raises the event.
    /// </summary>
    public bool HasDeliveryAccess => commercialGate.HasModuleMembership(UiStrings.Product_SystemToolboxModuleId);

    /// <summary>
    /// Call whenever the gate's membership may have changed; no other code in this class raises the
    /// HasDeliveryAccess change.
    /// </summary>
    public void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(HasDeliveryAccess));
    }

    public ICommand RefreshFootprintsCommand { get; }
    public ICommand SelectFootprintCommand { get; }
    public ICommand StartMigrationCommand { get; }
    public ICommand RemoveBackupCommand { get; }
    public ICommand RollbackMigrationCommand { get; }
    public ICommand ScanCleanupCategoriesCommand { get; }
    public ICommand RunCleanupCommand { get; }
    public ICommand DeepReleaseCommand { get; }
    public ICommand AlternateDeepReleaseCommand { get; }
    public ICommand ScanDuplicatesCommand { get; }
    public ICommand CleanupDuplicatesCommand { get; }
    public ICommand ScanLargeFilesCommand { get; }
    public ICommand RelocateLargeFilesCommand { get; }
    public ICommand ShredFilesCommand { get; }
    public ICommand RemoveShredFileCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Only signals the token; the operation keeps running until it observes cancellation, after
    /// which RunOperationCoreAsync reports it and clears the running state.
    /// </summary>
    public void CancelOperation()
    {
        activeOperationCts?.Cancel();
    }

    /// <summary>
    /// Lets a caller request cancellation and then await the operation's end; when nothing runs it
    /// returns the last, already finished task.
    /// </summary>
    internal Task CancelAndWait()
    {
        CancelOperation();
        return activeOperationTask;
    }

    public bool IsMigrateMode => actionMode == ActionMode.Migrate;

    /// <summary>
    /// A false value is ignored and only true switches the mode, so clearing one option never
    /// leaves the view without a mode. The three setters below follow the same rule.
    /// </summary>
    public void SetMigrateMode(bool value)
    {
        if (value) SetMode(ActionMode.Migrate);
    }

    public bool IsBackupMode => actionMode == ActionMode.Backup;

    public void SetBackupMode(bool value)
    {
        if (value) SetMode(ActionMode.Backup);
    }

    public bool IsShredMode => actionMode == ActionMode.Shred;

    public void SetShredMode(bool value)
    {
        if (value) SetMode(ActionMode.Shred);
    }

    public bool IsCleanupMode => actionMode == ActionMode.Cleanup;

    public void SetCleanupMode(bool value)
    {
        if (value) SetMode(ActionMode.Cleanup);
    }

    /// <summary>
    /// Raises all four Is*Mode properties, because one switch changes two of them at once and the
    /// view must see both.
    /// </summary>
    private void SetMode(ActionMode mode)
    {
        if (actionMode == mode) return;
        actionMode = mode;
        OnPropertyChanged(nameof(IsMigrateMode));
        OnPropertyChanged(nameof(IsBackupMode));
        OnPropertyChanged(nameof(IsShredMode));
        OnPropertyChanged(nameof(IsCleanupMode));
    }

    public IReadOnlyList<AppDataFootprintViewModel> Footprints => appFootprints;
    public bool HasFootprints => appFootprints.Count > 0;
    /// <summary>
    /// The count is placed between a prefix and a suffix; for example, three detected footprints
    /// give prefix + "3" + suffix.
    /// </summary>
    public string FootprintSummary => appFootprints.Count == 0
        ? UiStrings.SystemToolbox_FootprintSummaryEmpty
        : $"{UiStrings.SystemToolbox_FootprintSummaryPrefix}{appFootprints.Count}{UiStrings.SystemToolbox_FootprintSummarySuffix}";

    public AppDataFootprintViewModel? SelectedFootprint
    {
        get => selectedFootprint;
        // Returns early when the same item is assigned again, so reselecting neither touches the
        // IsSelected flags nor rebuilds the plan.
        private set
        {
            if (!SetProperty(ref selectedFootprint, value))
            {
                return;
            }

            // Flags exactly one item by reference identity, or none when value is null or not in
            // the current list.
            foreach (var item in appFootprints)
            {
                item.IsSelected = ReferenceEquals(item, value);
            }

            OnPropertyChanged(nameof(SelectedFootprintLabel));
            RebuildMigrationPlan();
        }
    }

    /// <summary>
    /// Ignores items that are not in the current list, such as an object kept from before a rescan
    /// replaced the view models.
    /// </summary>
    public void SelectFootprint(AppDataFootprintViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!appFootprints.Contains(item))
        {
            return;
        }

        SelectedFootprint = item;
    }

    public string SelectedFootprintLabel => selectedFootprint is null
        ? UiStrings.SystemToolbox_SelectedFootprintTitle
        : selectedFootprint.DisplayName + UiStrings.SystemToolbox_Slash + selectedFootprint.SourcePath;

    #region Migration

    public string DestinationPath => migrationTargetPath;

    public void SetDestinationPath(string value)
    {
        // Null becomes empty; the plan is rebuilt only when the text actually changed.
        if (SetProperty(ref migrationTargetPath, value ?? string.Empty, nameof(DestinationPath))) RebuildMigrationPlan();
    }

    public bool IsMigrationPlanReady => migrationPlan?.IsReady ?? false;
    public string MigrationPlanSummary => migrationPlan is null
        ? UiStrings.SystemToolbox_MigrationPlanEmpty
        : UiStrings.SystemToolbox_ItemsToMigratePrefix + FormatBytes(migrationPlan.SourceBytes) +
          UiStrings.SystemToolbox_RequiresSpace + FormatBytes(migrationPlan.RequiredTargetBytes) +
          UiStrings.SystemToolbox_AvailableSuffix + FormatBytes(migrationPlan.AvailableTargetBytes) +
          UiStrings.SystemToolbox_TargetDirectoryPrefix + migrationPlan.TargetPath;
    /// <summary>
    /// True only for a plan that exists but is not ready; with no plan at all the view shows the
    /// empty summary instead.
    /// </summary>
    public bool HasMigrationBlock => migrationPlan is not null && !migrationPlan.IsReady;
    public string MigrationBlockingReason => migrationPlan?.BlockingReason ?? string.Empty;

    public string MigrationStatus
    {
        get => migrationStatus;
        private set => SetProperty(ref migrationStatus, value);
    }

    public int ProgressPercent
    {
        get => migrationProgress;
        private set => SetProperty(ref migrationProgress, value);
    }

    /// <summary>
    /// True whenever lastBackupPath is non-empty; RemoveBackup, Rollback and their Can* predicates
    /// all key off this value.
    /// </summary>
    public bool HasBackup => lastBackupPath.Length > 0;
    public string BackupPathText => lastBackupPath.Length != 0
        ? UiStrings.SystemToolbox_BackupPathPrefix + lastBackupPath
        : string.Empty;

    public string SavedStatus
    {
        get => migrationResult;
        private set => SetProperty(ref migrationResult, value);
    }

    private async Task RefreshFootprintsAsync()
    {
        await RunOperationAsync(LoadFootprintsAsync, UiStrings.SystemToolbox_MigrationScanFailed);
    }

    /// <summary>
    /// Called after any change to selection or destination and after migration or rescans. It
    /// always raises the four plan-derived properties and re-queries commands, even when the plan
    /// became null.
    /// </summary>
    private void RebuildMigrationPlan()
    {
        if (selectedFootprint is null || string.IsNullOrWhiteSpace(migrationTargetPath))
        {
            migrationPlan = null;
        }
        else
        {
            try
            {
                // Only the four caught exception types become a null plan plus a status message;
                // any other exception leaves this method and reaches the caller, such as the
                // SelectedFootprint setter.
                migrationPlan = migrationEngine.BuildMigrationPlan(selectedFootprint.Footprint, migrationTargetPath, null);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                migrationPlan = null;
                StatusMessage = UiStrings.SystemToolbox_MigrationPlanFailedPrefix + exception.Message;
            }
        }

        OnPropertyChanged(nameof(IsMigrationPlanReady));
        OnPropertyChanged(nameof(MigrationPlanSummary));
        OnPropertyChanged(nameof(HasMigrationBlock));
        OnPropertyChanged(nameof(MigrationBlockingReason));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task StartMigrationAsync()
    {
        // Copies the field so that the plan checked here is the exact plan migrated, even if the
        // selection changes before the lambda runs.
        var plan = migrationPlan;
        if (plan is null || !plan.IsReady)
        {
            StatusMessage = UiStrings.SystemToolbox_MigrationPrerequisite;
            return;
        }

        await RunOperationAsync(cancellationToken => RunMigrationAsync(plan, cancellationToken), UiStrings.SystemToolbox_ExecuteFailed);
    }

    private async Task RunMigrationAsync(MigrationPlan plan, CancellationToken cancellationToken)
    {
        // The lease is taken before any work; a denied lease only shows the gate's message and is
        // still disposed by the finally block.
        var lease = await commercialGate.BeginLeaseAsync(UiStrings.Product_SystemToolboxModuleId, UiStrings.Product_SystemToolboxModuleId);
        try
        {
            if (!lease.Allowed)
            {
                StatusMessage = lease.DenyMessage;
                return;
            }

            IsBusy = false;
            // Resets to 0 so the bar does not keep the previous operation's value until the first
            // report arrives.
            ProgressPercent = 0;

            // Progress<T> posts each report to the synchronization context captured here, so the
            // bound properties are set on the thread that started the command.
            var progress = new Progress<(int percent, string message)>(value =>
            {
                ProgressPercent = value.percent;
                MigrationStatus = value.message;
                ProgressValue = value.percent;
                StatusMessage = UiStrings.SystemToolbox_MigrationProgressStatusPrefix + value.message;
            });
            var result = await migrationEngine.ExecuteMigrationAsync(plan, null, progress, cancellationToken);
            if (result.Success)
            {
                // Recording these paths enables RemoveBackup and Rollback until either of them
                // runs.
                lastSourcePath = result.SourcePath;
                lastTargetPath = result.TargetPath;
                lastBackupPath = result.BackupPath;
                SavedStatus = UiStrings.SystemToolbox_MigrationResultPrefix +
                              result.CopiedFiles.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                              UiStrings.SystemToolbox_ListSeparator + FormatBytes(result.CopiedBytes) +
                              UiStrings.SystemToolbox_MigrationResultSuffix;
                StatusMessage = UiStrings.SystemToolbox_MigrationDone;
                // The lease is completed only on success; the failure path below just disposes it.
                await lease.CompleteAsync();
                NotifyBackupChanged();
                // Clearing the selection rebuilds the plan through the setter; the explicit call
                // below covers the case where the selection was already null and the setter
                // returned early.
                SelectedFootprint = null;
                RebuildMigrationPlan();
                return;
            }

            // Without an engine message, the generic failure text is shown both as the saved
            // result and as the status.
            SavedStatus = result.ErrorMessage ?? UiStrings.SystemToolbox_MigrationFailed;
            StatusMessage = SavedStatus;
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The dialog runs before RunOperationAsync, so declining never creates a token source or
    /// changes the running state. RollbackMigrationAsync follows the same order.
    /// </summary>
    private async Task RemoveBackupAsync()
    {
        if (!HasBackup)
        {
            return;
        }

        if (MessageBox.Show(UiStrings.SystemToolbox_RemoveBackupConfirmPrompt, UiStrings.SystemToolbox_RemoveBackupConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(ConfirmBackupCleanupAsync, UiStrings.SystemToolbox_RemoveBackupFailed);
    }

    private async Task RollbackMigrationAsync()
    {
        if (!HasBackup)
        {
            return;
        }

        if (MessageBox.Show(UiStrings.SystemToolbox_RollbackConfirmPrompt, UiStrings.SystemToolbox_RollbackConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(RollbackMigrationCoreAsync, UiStrings.SystemToolbox_RollbackFailed);
    }

    /// <summary>
    /// Same detection and ordering as LoadFootprintsAsync, but it leaves nothing selected and sets
    /// neither IsBusy nor StatusMessage, so the rollback's own status stays visible.
    /// </summary>
    private async Task ReloadFootprintsAsync(CancellationToken cancellationToken)
    {
        var detected = await migrationEngine.DetectInstalledAppFootprintsAsync(cancellationToken: cancellationToken);
        // Largest TotalBytes first; each footprint is wrapped in a new view model, so any earlier
        // selected object is no longer in the list.
        appFootprints = detected
            .OrderByDescending(item => item.TotalBytes)
            .Select(item => new AppDataFootprintViewModel(item))
            .ToList()
            .AsReadOnly();
        OnPropertyChanged(nameof(Footprints));
        OnPropertyChanged(nameof(HasFootprints));
        OnPropertyChanged(nameof(FootprintSummary));
        SelectedFootprint = null;
        RebuildMigrationPlan();
    }

    /// <summary>
    /// lastBackupPath and the other recorded paths have no raising setter, so every change to them
    /// must be followed by this call.
    /// </summary>
    private void NotifyBackupChanged()
    {
        OnPropertyChanged(nameof(HasBackup));
        OnPropertyChanged(nameof(BackupPathText));
        OnPropertyChanged(nameof(SavedStatus));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Selects the first, and so the largest, footprint, so a plan is built at once if a
    /// destination is already set.
    /// </summary>
    private async Task LoadFootprintsAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = UiStrings.SystemToolbox_ScanningFootprints;
        var detected = await migrationEngine.DetectInstalledAppFootprintsAsync(cancellationToken: cancellationToken);
        appFootprints = detected
            .OrderByDescending(item => item.TotalBytes)
            .Select(item => new AppDataFootprintViewModel(item))
            .ToList()
            .AsReadOnly();
        OnPropertyChanged(nameof(Footprints));
        OnPropertyChanged(nameof(HasFootprints));
        OnPropertyChanged(nameof(FootprintSummary));
        // Assigning through the setter flags the item and rebuilds the plan; an empty result
        // assigns null.
        SelectedFootprint = appFootprints.FirstOrDefault();
        StatusMessage = appFootprints.Count == 0
            ? UiStrings.SystemToolbox_MigrationStatusNoneDetected
            : UiStrings.SystemToolbox_MigrationStatusSelectHint;
    }

    /// <summary>
    /// The engine call comes first; if it throws, the recorded paths stay in place and the backup
    /// can still be removed or rolled back.
    /// </summary>
    private async Task ConfirmBackupCleanupAsync(CancellationToken cancellationToken)
    {
        await migrationEngine.ConfirmAndCleanupBackupAsync(lastSourcePath, lastBackupPath, cancellationToken);
        lastBackupPath = UiStrings.SystemToolbox_ValueNone;
        lastSourcePath = UiStrings.SystemToolbox_ValueNone;
        lastTargetPath = UiStrings.SystemToolbox_ValueNone;
        SavedStatus = UiStrings.SystemToolbox_BackupRemovedResult;
        StatusMessage = UiStrings.SystemToolbox_BackupRemovedStatus;
        NotifyBackupChanged();
    }

    /// <summary>
    /// After the engine restores the data, the footprints are detected again because their sizes
    /// and locations changed.
    /// </summary>
    private async Task RollbackMigrationCoreAsync(CancellationToken cancellationToken)
    {
        await migrationEngine.RollbackMigrationAsync(lastSourcePath, lastTargetPath, lastBackupPath, null, cancellationToken);
        lastBackupPath = UiStrings.SystemToolbox_ValueNone;
        lastSourcePath = UiStrings.SystemToolbox_ValueNone;
        lastTargetPath = UiStrings.SystemToolbox_ValueNone;
        SavedStatus = UiStrings.SystemToolbox_RollbackResult;
        StatusMessage = UiStrings.SystemToolbox_RollbackDone;
        NotifyBackupChanged();
        await ReloadFootprintsAsync(cancellationToken);
    }

    #endregion

    #region System cleanup

    public IReadOnlyList<CleanupCategoryViewModel> Categories => cleanupCategories;

    public string CleanupSummary
    {
        get => cleanupStatus;
        private set => SetProperty(ref cleanupStatus, value);
    }

    /// <summary>
    /// Builds a new list on each read; CleanupTotalText, HasCleanableCategories, CanRunCleanup and
    /// RunCleanupAsync each filter afresh.
    /// </summary>
    private IReadOnlyList<CleanupCategoryViewModel> SelectedCategories => cleanupCategories
        .Where(category => category.IsSelected)
        .ToList();

    /// <summary>
    /// True when any selected category's Report.Tier differs from its default value. It picks the
    /// total's wording and decides whether RunCleanupCoreAsync takes a lease.
    /// </summary>
    public bool HasCleanableCategories => SelectedCategories.Any(category => category.Report.Tier != default);

    private async Task ScanCleanupCategoriesAsync()
    {
        await RunOperationAsync(ScanCleanupCategoriesCoreAsync, UiStrings.SystemToolbox_CleanupScanFailed);
    }

    private async Task ScanCleanupCategoriesCoreAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = UiStrings.SystemToolbox_ScanningCleanupItems;
        // Scan roots are the user profile, the temp folder, two chat cache folder names under
        // Documents, and the duplicate and large-file path texts as they stand at scan time.
        var categories = await cleanupEngine.ScanCleanupCategoriesAsync(new CleanupScanOptions
        {
            UserProfileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            TempDirectories = [Path.GetTempPath()],
            ChatCacheRootDirectories = new[] { "xwechat_files", "WeChat Files" }.Select(name => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name)).ToList(),
            DedupRootDirectories = [duplicateRoot],
            LargeFileRootDirectories = [largeFileRoot]
        }, cancellationToken);
        var items = new List<CleanupCategoryViewModel>(categories.Count);
        foreach (var category in categories)
        {
            // Each category gets NotifyCleanupSelectionChanged as its callback, so toggling it
            // refreshes the total and the command state.
            items.Add(new CleanupCategoryViewModel(category, NotifyCleanupSelectionChanged));
        }

        cleanupCategories = items.AsReadOnly();
        OnPropertyChanged(nameof(Categories));
        var reclaimable = categories.Sum(item => item.ReclaimableBytes);
        // The summary sums ItemCount and ReclaimableBytes over all scanned categories, selected or
        // not; the status hint depends only on whether anything is reclaimable.
        CleanupSummary = UiStrings.SystemToolbox_CleanupStatusFoundPrefix +
                         categories.Sum(item => item.ItemCount).ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                         UiStrings.SystemToolbox_CleanupStatusMidReclaimable + FormatBytes(reclaimable) + UiStrings.SystemToolbox_Period;
        StatusMessage = reclaimable == 0
            ? UiStrings.SystemToolbox_CleanupResultNone
            : UiStrings.SystemToolbox_CleanupResultCleanableHint;
        // Called once after the list is replaced, because the previous totals referred to the old
        // categories.
        NotifyCleanupSelectionChanged();
    }

    private void NotifyCleanupSelectionChanged()
    {
        OnPropertyChanged(nameof(CleanupTotalText));
        OnPropertyChanged(nameof(HasCleanableCategories));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Empty before the first scan. Otherwise it sums ReclaimableBytes of the selected categories,
    /// for example 200 MB and 50 MB give 250 MB, and picks the advanced or safe tail by
    /// HasCleanableCategories.
    /// </summary>
    public string CleanupTotalText
    {
        get
        {
            if (cleanupCategories.Count == 0)
            {
                return string.Empty;
            }

            var selectedBytes = SelectedCategories.Sum(item => item.Report.ReclaimableBytes);
            return UiStrings.SystemToolbox_CleanableTotalPrefix + FormatBytes(selectedBytes) +
                   UiStrings.SystemToolbox_CleanableCategoriesSuffix +
                   (HasCleanableCategories ? UiStrings.SystemToolbox_CleanableTailAdvanced : UiStrings.SystemToolbox_CleanableTailSafe);
        }
    }

    private async Task RunCleanupAsync()
    {
        // Flattens the selected categories' items now, so the count in the confirmation and the
        // list executed are the same snapshot.
        var items = SelectedCategories.SelectMany(category => category.Report.Items).ToList();
        if (items.Count == 0)
        {
            StatusMessage = UiStrings.SystemToolbox_CleanupNoCleanable;
            return;
        }

        // Negative sizes count as zero in the estimate; items of 10, -1 and 5 bytes estimate 15
        // bytes.
        var message = UiStrings.SystemToolbox_CleanupConfirmCandidatesPrefix +
                      items.Count.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                      UiStrings.SystemToolbox_CleanupConfirmEstimatedReclaim +
                      FormatBytes(items.Sum(item => Math.Max(0L, item.SizeBytes))) +
                      UiStrings.SystemToolbox_CleanupConfirmSuffix;
        if (MessageBox.Show(message, UiStrings.SystemToolbox_CleanupConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(cancellationToken => RunCleanupCoreAsync(items, cancellationToken), UiStrings.SystemToolbox_CleanupExecuteFailed);
    }

    private async Task RunCleanupCoreAsync(List<CleanupTargetItem> items, CancellationToken cancellationToken)
    {
        // A lease is needed only when some selected category has a non-default tier; otherwise
        // cleanup runs with lease left null.
        var requiresLease = HasCleanableCategories;
        DeliveryLease? lease = null;
        if (requiresLease)
        {
            lease = await commercialGate.BeginLeaseAsync(UiStrings.Product_SystemToolboxModuleId, UiStrings.Product_SystemToolboxModuleId);
            if (!lease.Allowed)
            {
                StatusMessage = lease.DenyMessage;
                // Disposed here at once because the try/finally below has not been entered yet.
                await lease.DisposeAsync();
                return;
            }
        }

        try
        {
            IsBusy = false;
            var progress = new Progress<(int percent, string message)>(value =>
            {
                ProgressValue = value.percent;
                StatusMessage = UiStrings.SystemToolbox_CleanupProgressPrefix + value.message;
            });
            var result = await cleanupEngine.ExecuteCleanupAsync(items, false, progress, cancellationToken);
            StatusMessage = UiStrings.SystemToolbox_CleanupResultDeletedPrefix +
                            result.DeletedItems.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                            UiStrings.SystemToolbox_CleanupResultReclaimedMid + FormatBytes(result.ReclaimedBytes) +
                            (result.SkippedPaths.Count > 0
                                ? UiStrings.SystemToolbox_CountNotePrefix + result.SkippedPaths.Count.ToString() + UiStrings.SystemToolbox_CleanupSkippedSuffix
                                : UiStrings.SystemToolbox_Period);
            // Completed only when a lease exists and at least one item was deleted.
            if (lease is not null && result.DeletedItems > 0)
            {
                await lease.CompleteAsync();
            }

            // Rescanning replaces the categories and overwrites StatusMessage, so the result is
            // written again afterwards, this time without the skipped-path note.
            await ScanCleanupCategoriesCoreAsync(cancellationToken);
            StatusMessage = UiStrings.SystemToolbox_CleanupResultDeletedPrefix +
                            result.DeletedItems.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                            UiStrings.SystemToolbox_CleanupResultReclaimedMid + FormatBytes(result.ReclaimedBytes) +
                            UiStrings.SystemToolbox_Period;
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Both deep-release commands share RunDeepReleaseAsync and differ only in the command id they
    /// look up.
    /// </summary>
    private Task StartDeepReleaseAsync()
    {
        return RunDeepReleaseAsync(UiStrings.SystemToolbox_DeepReleasePrimaryCommandId);
    }

    private Task StartAlternateDeepReleaseAsync()
    {
        return RunDeepReleaseAsync(UiStrings.SystemToolbox_DeepReleaseAlternateCommandId);
    }

    private async Task RunDeepReleaseAsync(string commandId)
    {
        // Looks up the spec by ordinal id among those built with both flags true; an id not
        // produced there reports a missing command instead of running anything.
        var commandSpec = SystemCleanupEngine.BuildDeepReleaseCommandSpec(true, true)
            .FirstOrDefault(item => string.Equals(item.CommandId, commandId, StringComparison.Ordinal));
        if (commandSpec is null)
        {
            StatusMessage = UiStrings.SystemToolbox_CleanupDeepReleaseMissing;
            return;
        }

        // The confirmation shows the spec's own title and description, so the user sees what will
        // run before agreeing.
        var message = commandSpec.Title + UiStrings.SystemToolbox_CleanupDeepReleaseConfirmLineA +
                      commandSpec.Description + UiStrings.SystemToolbox_CleanupDeepReleaseConfirmLineB;
        if (MessageBox.Show(message, UiStrings.SystemToolbox_CleanupDeepReleaseConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(cancellationToken => RunDeepReleaseCoreAsync(commandSpec, cancellationToken), UiStrings.SystemToolbox_CleanupDeepRelease);
    }

    /// <summary>
    /// Unlike the other core methods, this one sets IsBusy true around the engine call, which takes
    /// no progress reporter.
    /// </summary>
    private async Task RunDeepReleaseCoreAsync(DeepReleaseCommandSpec commandSpec, CancellationToken cancellationToken)
    {
        var lease = await commercialGate.BeginLeaseAsync(UiStrings.Product_SystemToolboxModuleId, UiStrings.Product_SystemToolboxModuleId);
        try
        {
            if (!lease.Allowed)
            {
                StatusMessage = lease.DenyMessage;
                return;
            }

            IsBusy = true;
            var result = await cleanupEngine.ExecuteDeepReleaseAsync(commandSpec, cancellationToken);
            IsBusy = false;
            // Executed false means the process did not run; a non-zero exit code means it ran but
            // reported failure. The lease is completed only for exit code 0.
            if (!result.Executed)
            {
                StatusMessage = result.ErrorMessage ?? UiStrings.SystemToolbox_CleanupDeepReleaseProcessFailed;
                return;
            }

            StatusMessage = result.ExitCode != 0
                ? UiStrings.SystemToolbox_CleanupDeepReleaseExitPrefix + result.ExitCode.ToString() + UiStrings.SystemToolbox_CleanupDeepReleaseExitSuffix
                : UiStrings.SystemToolbox_CleanupDeepReleaseCompletePrefix + commandSpec.Title;
            if (result.ExitCode == 0)
            {
                await lease.CompleteAsync();
            }
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    #endregion

    #region Duplicate scanner

    public string DuplicateSearchPath => duplicateRoot;

    /// <summary>
    /// Null becomes empty; only an actual change re-queries commands, since CanScanDuplicates reads
    /// the trimmed text.
    /// </summary>
    public void SetDuplicateSearchPath(string value)
    {
        if (SetProperty(ref duplicateRoot, value ?? string.Empty, nameof(DuplicateSearchPath)))
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public IReadOnlyList<DuplicateFileGroupViewModel> DuplicateGroups => duplicateGroups;

    public string DuplicateSummary
    {
        get => duplicateStatus;
        private set => SetProperty(ref duplicateStatus, value);
    }

    private async Task ScanDuplicatesAsync()
    {
        await RunOperationAsync(ScanDuplicatesCoreAsync, UiStrings.SystemToolbox_DuplicateScanFailed);
    }

    /// <summary>
    /// Rejects protected system paths before any scan and clears the previous groups, so
    /// CanCleanupDuplicates finds nothing selected until a valid scan runs.
    /// </summary>
    private async Task ScanDuplicatesCoreAsync(CancellationToken cancellationToken)
    {
        var root = duplicateRoot.Trim();
        if (ToolboxPathGuard.IsProtectedSystemPath(root))
        {
            duplicateGroups = Array.Empty<DuplicateFileGroupViewModel>();
            OnPropertyChanged(nameof(DuplicateGroups));
            OnDuplicateSelectionChanged();
            DuplicateSummary = UiStrings.SystemToolbox_DuplicateRejectProtected;
            StatusMessage = DuplicateSummary;
            return;
        }

        IsBusy = true;
        StatusMessage = UiStrings.SystemToolbox_DuplicateScanning;
        // Scans only this one root, passing 1,048,576 bytes (1024 × 1024) as the engine's size
        // argument.
        var groups = await cleanupEngine.FindDuplicateFilesAsync(new[] { root }, 1024L * 1024, cancellationToken);
        duplicateGroups = groups
            .Select(CreateDuplicateGroup)
            .ToList()
            .AsReadOnly();
        OnPropertyChanged(nameof(DuplicateGroups));
        OnDuplicateSelectionChanged();
        // With groups found, the summary shows the group count and the sum of each group's
        // ReclaimableBytes.
        DuplicateSummary = groups.Count == 0
            ? UiStrings.SystemToolbox_DuplicateNoGroups
            : UiStrings.SystemToolbox_DuplicateFoundPrefix +
              groups.Count.ToString() +
              UiStrings.SystemToolbox_DuplicateFoundMid +
              FormatBytes(groups.Sum(group => group.ReclaimableBytes)) +
              UiStrings.SystemToolbox_DuplicateFoundSuffix;
        StatusMessage = DuplicateSummary;
    }

    private void OnDuplicateSelectionChanged()
    {
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task CleanupDuplicatesAsync()
    {
        // Every path in DuplicatePaths of each selected group becomes a delete target carrying the
        // group's file size, the current UTC time and the duplicate category label.
        var selectedPaths = new List<CleanupTargetItem>();
        foreach (var group in duplicateGroups.Where(group => group.IsSelected))
        {
            foreach (var path in group.Group.DuplicatePaths)
            {
                selectedPaths.Add(new CleanupTargetItem(path, group.Group.FileSizeBytes, DateTimeOffset.UtcNow, UiStrings.SystemToolbox_DuplicateCategory, false));
            }
        }

        if (selectedPaths.Count == 0)
        {
            StatusMessage = UiStrings.SystemToolbox_DuplicateNothingToClean;
            return;
        }

        var message = UiStrings.SystemToolbox_DuplicateConfirmPrefix +
                      selectedPaths.Count.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                      UiStrings.SystemToolbox_DuplicateConfirmMid +
                      FormatBytes(selectedPaths.Sum(item => Math.Max(0L, item.SizeBytes))) +
                      UiStrings.SystemToolbox_DuplicateConfirmSuffix;
        // Declining ends the command here with no status change; the selected groups stay as they
        // were.
        if (MessageBox.Show(message, UiStrings.SystemToolbox_DuplicateConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(cancellationToken => CleanupDuplicatesCoreAsync(selectedPaths, cancellationToken), UiStrings.SystemToolbox_DuplicateCleanupFailed);
    }

    /// <summary>
    /// Unlike category cleanup, duplicate cleanup always requires an allowed lease.
    /// </summary>
    private async Task CleanupDuplicatesCoreAsync(List<CleanupTargetItem> selectedPaths, CancellationToken cancellationToken)
    {
        var lease = await commercialGate.BeginLeaseAsync(UiStrings.Product_SystemToolboxModuleId, UiStrings.Product_SystemToolboxModuleId);
        try
        {
            if (!lease.Allowed)
            {
                StatusMessage = lease.DenyMessage;
                return;
            }

            IsBusy = false;
            var progress = new Progress<(int percent, string message)>(value =>
            {
                ProgressValue = value.percent;
                StatusMessage = UiStrings.SystemToolbox_DuplicateProgressPrefix + value.message;
            });
            var result = await cleanupEngine.ExecuteCleanupAsync(selectedPaths, false, progress, cancellationToken);
            StatusMessage = UiStrings.SystemToolbox_DuplicateCleanupResultPrefix +
                            result.DeletedItems.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                            UiStrings.SystemToolbox_DuplicateCleanupResultMid + FormatBytes(result.ReclaimedBytes) +
                            UiStrings.SystemToolbox_Period;
            if (result.DeletedItems > 0)
            {
                await lease.CompleteAsync();
            }

            // Rescans the same root so deleted files leave the list; the scan's summary then
            // replaces the result message in StatusMessage.
            await ScanDuplicatesCoreAsync(cancellationToken);
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    private DuplicateFileGroupViewModel CreateDuplicateGroup(DuplicateFileGroup group)
    {
        return new DuplicateFileGroupViewModel(group, OnDuplicateSelectionChanged);
    }

    #endregion

    #region Large files

    public IReadOnlyList<LargeFileEntryViewModel> LargeFiles => largeFiles;

    public string LargeFileSearchPath => largeFileRoot;

    public void SetLargeFileSearchPath(string value)
    {
        if (SetProperty(ref largeFileRoot, value ?? string.Empty, nameof(LargeFileSearchPath)))
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string LargeFileSummary
    {
        get => largeFileStatus;
        private set => SetProperty(ref largeFileStatus, value);
    }

    private async Task ScanLargeFilesAsync()
    {
        await RunOperationAsync(ScanLargeFilesCoreAsync, UiStrings.SystemToolbox_LargeFileScanFailed);
    }

    /// <summary>
    /// Scans fixed roots from GetLargeFileRoots; the large-file path text is not a scan root here
    /// and only serves as the relocation destination.
    /// </summary>
    private async Task ScanLargeFilesCoreAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = UiStrings.SystemToolbox_LargeFileScanningCandidates;
        var roots = GetLargeFileRoots();
        // Keyed case-insensitively by full path, so a file reported by two roots is kept once,
        // with the later report winning.
        var items = new Dictionary<string, LargeFileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each root is scanned with 104,857,600 bytes (100 MiB) and 50 as arguments;
            // cancellation is checked between roots as well as inside the engine.
            var results = await cleanupEngine.ScanLargeFilesAsync(root, 100L * 1024 * 1024, 50, cancellationToken);
            foreach (var result in results)
            {
                items[result.FullPath] = result;
            }
        }

        // The merged results are cut back to 50: largest first, with ties broken by ordinal path,
        // so the order is stable across runs.
        var selected = items.Values
            .OrderByDescending(item => item.SizeBytes)
            .ThenBy(item => item.FullPath, StringComparer.Ordinal)
            .Take(50)
            .ToList();
        largeFiles = selected
            .Select(CreateLargeFileItem)
            .ToList()
            .AsReadOnly();
        OnPropertyChanged(nameof(LargeFiles));
        OnLargeFileSelectionChanged();
        // With no results, the summary still reports how many roots were scanned.
        LargeFileSummary = selected.Count == 0
            ? UiStrings.SystemToolbox_LargeFileNoResultsPrefix + roots.Count.ToString() + UiStrings.SystemToolbox_LargeFileNoResultsSuffix
            : UiStrings.SystemToolbox_LargeFileFoundPrefix +
              selected.Count.ToString() +
              UiStrings.SystemToolbox_LargeFileFoundMid +
              FormatBytes(selected.Sum(item => item.SizeBytes)) +
              UiStrings.SystemToolbox_LargeFileFoundMidScanned +
              roots.Count.ToString() +
              UiStrings.SystemToolbox_LargeFileFoundMidCommon;
        StatusMessage = LargeFileSummary;
    }

    private IReadOnlyList<string> GetLargeFileRoots()
    {
        var roots = new List<string>();
        var systemRoot = GetSystemDriveRoot();
        // An IO or access error ends the enumeration but keeps the folders already gathered; the
        // user folders below are still added.
        try
        {
            // Top-level folders of the system drive, skipping protected paths and reparse points
            // or links so the scan does not follow them elsewhere.
            foreach (var directory in Directory.EnumerateDirectories(systemRoot))
            {
                if (!ToolboxPathGuard.IsProtectedSystemPath(directory) && !migrationEngine.IsReparseOrLink(directory))
                {
                    roots.Add(directory);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Six user folders under the profile; each is added only if it exists and passes the same
        // protected-path and link checks.
        var folders = new[]
        {
            UiStrings.SystemToolbox_LargeFileUserFolder1,
            UiStrings.SystemToolbox_LargeFileUserFolder2,
            UiStrings.SystemToolbox_LargeFileUserFolder3,
            UiStrings.SystemToolbox_LargeFileUserFolder4,
            UiStrings.SystemToolbox_LargeFileUserFolder5,
            UiStrings.SystemToolbox_LargeFileUserFolder6
        };
        foreach (var folder in folders)
        {
            var path = Path.Combine(userProfile, folder);
            if (Directory.Exists(path) && !ToolboxPathGuard.IsProtectedSystemPath(path) && !migrationEngine.IsReparseOrLink(path))
            {
                roots.Add(path);
            }
        }

        // Removes case-insensitive repeats; these occur when GetSystemDriveRoot fell back to the
        // user profile, whose subfolders are then listed twice.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void OnLargeFileSelectionChanged()
    {
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RelocateLargeFilesAsync()
    {
        // largeFileRoot serves as the destination; an empty selection or a blank target stops with
        // a prompt before any lease is taken.
        var selected = largeFiles.Where(item => item.IsSelected).ToList();
        var targetRoot = largeFileRoot.Trim();
        if (selected.Count == 0 || targetRoot.Length == 0)
        {
            StatusMessage = UiStrings.SystemToolbox_RelocationPromptSelect;
            return;
        }

        await RunOperationAsync(cancellationToken => RelocateLargeFilesCoreAsync(selected, targetRoot, cancellationToken), UiStrings.SystemToolbox_RelocationFailed);
    }

    private async Task RelocateLargeFilesCoreAsync(List<LargeFileEntryViewModel> selected, string targetRoot, CancellationToken cancellationToken)
    {
        var lease = await commercialGate.BeginLeaseAsync(UiStrings.Product_SystemToolboxModuleId, UiStrings.Product_SystemToolboxModuleId);
        try
        {
            if (!lease.Allowed)
            {
                StatusMessage = lease.DenyMessage;
                return;
            }

            // movedCount and movedBytes count only entries whose relocation call returned, so the
            // result message and the lease decision reflect completed moves.
            IsBusy = false;
            var movedCount = 0;
            var movedBytes = 0L;

            for (var index = 0; index < selected.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = selected[index];
                // Progress counts the file about to move, so four files give 25, 50, 75 and 100;
                // long arithmetic keeps the product from overflowing int.
                ProgressValue = (int)((index + 1L) * 100L / selected.Count);
                StatusMessage = UiStrings.SystemToolbox_RelocationProgressPrefix + entry.Name;

                // An exception here ends the loop: files already moved stay moved, and the lease
                // is disposed without CompleteAsync.
                await cleanupEngine.RelocateLargeFileAsync(entry.FullPath, targetRoot, cancellationToken);

                movedCount++;
                movedBytes += entry.SizeBytes;
            }

            StatusMessage = UiStrings.SystemToolbox_RelocationResultPrefix +
                            movedCount.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                            UiStrings.SystemToolbox_RelocationResultMid + FormatBytes(movedBytes) +
                            UiStrings.SystemToolbox_RelocationResultSuffix;
            if (movedCount > 0)
            {
                await lease.CompleteAsync();
            }

            // Rescans so moved files leave the list; the scan's summary replaces the relocation
            // result in StatusMessage.
            await ScanLargeFilesCoreAsync(cancellationToken);
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns the root of the Windows folder, so C:\Windows gives C:\. If that is unavailable or
    /// missing, it falls back to the user profile folder.
    /// </summary>
    private static string GetSystemDriveRoot()
    {
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var root = string.IsNullOrEmpty(windowsPath) ? null : Path.GetPathRoot(windowsPath);
        if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
        {
            return root;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    private LargeFileEntryViewModel CreateLargeFileItem(LargeFileEntry entry)
    {
        return new LargeFileEntryViewModel(entry, OnLargeFileSelectionChanged);
    }

    #endregion

    #region Shredder

    public ObservableCollection<FileSnapshot> ShredFileList => shredQueue;
    public bool HasShredFiles => shredQueue.Count > 0;
    public int ShredPasses => shredPassCount;

    /// <summary>
    /// Any value other than 1 becomes 3, so 0, 2 or 7 all store 3. The related properties are
    /// raised only when the stored value changed.
    /// </summary>
    public void SetShredPasses(int value)
    {
        var normalized = value == 1 ? 1 : 3;
        if (SetProperty(ref shredPassCount, normalized, nameof(ShredPasses)))
        {
            OnPropertyChanged(nameof(IsSinglePass));
            OnPropertyChanged(nameof(IsThreePass));
            OnPropertyChanged(nameof(ShredModeText));
        }
    }

    public bool IsSinglePass => shredPassCount == 1;

    /// <summary>
    /// As with the mode setters, false is ignored, so only the option turned on decides the count.
    /// </summary>
    public void SetSinglePass(bool value)
    {
        if (value) SetShredPasses(1);
    }

    public bool IsThreePass => shredPassCount == 3;

    public void SetThreePass(bool value)
    {
        if (value) SetShredPasses(3);
    }

    /// <summary>
    /// Any count other than 1 shows the DoD label; only 1 shows the fast label.
    /// </summary>
    public string ShredModeText => shredPassCount != 1
        ? UiStrings.SystemToolbox_ShredIntensityDoD
        : UiStrings.SystemToolbox_ShredIntensityFast;

    public string ShredSummary
    {
        get => shredResult;
        private set => SetProperty(ref shredResult, value);
    }

    public void AddShredFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var added = 0;
        foreach (var path in paths)
        {
            // Blank entries and directories are skipped outright; only paths that resolve to
            // existing files are queued.
            if (string.IsNullOrWhiteSpace(path) || Directory.Exists(path))
            {
                continue;
            }

            string fullPath;
            try
            {
                // Normalises to a full path, so the same file given relatively and absolutely is
                // queued once; a malformed path is skipped instead of failing the batch.
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }

            if (File.Exists(fullPath) &&
                !shredQueue.Any(item => string.Equals(item.Path, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                shredQueue.Add(new FileSnapshot(fullPath));
                added++;
            }
        }

        // The summary is updated only when something was added; HasShredFiles and the commands are
        // refreshed regardless.
        if (added > 0)
        {
            ShredSummary = UiStrings.SystemToolbox_ShredQueuePrefix +
                           shredQueue.Count.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                           UiStrings.SystemToolbox_ShredQueueSuffix;
        }

        OnPropertyChanged(nameof(HasShredFiles));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Removal uses the collection's equality on FileSnapshot; an item that is not found changes
    /// nothing and raises no events.
    /// </summary>
    public void RemoveShredFile(FileSnapshot? item)
    {
        if (item is null || !shredQueue.Remove(item))
        {
            return;
        }

        if (shredQueue.Count == 0)
        {
            ShredSummary = UiStrings.SystemToolbox_ValueNone;
        }

        OnPropertyChanged(nameof(HasShredFiles));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task ShredFilesAsync()
    {
        if (shredQueue.Count == 0)
        {
            StatusMessage = UiStrings.SystemToolbox_ShredPromptEmptyQueue;
            return;
        }

        // The count is captured once, so the confirmation text and the shredding use the same
        // value.
        var passes = shredPassCount;
        var message = UiStrings.SystemToolbox_ShredConfirmPrefix +
                      shredQueue.Count.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                      UiStrings.SystemToolbox_ListSeparator +
                      passes.ToString() +
                      UiStrings.SystemToolbox_ShredConfirmSuffix;
        if (MessageBox.Show(message, UiStrings.SystemToolbox_ShredConfirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunOperationAsync(cancellationToken => ShredFilesCoreAsync(passes, cancellationToken), UiStrings.SystemToolbox_ShredFailed);
    }

    private async Task ShredFilesCoreAsync(int passes, CancellationToken cancellationToken)
    {
        var lease = await commercialGate.BeginLeaseAsync(UiStrings.Product_SystemToolboxModuleId, UiStrings.Product_SystemToolboxModuleId);
        try
        {
            if (!lease.Allowed)
            {
                StatusMessage = lease.DenyMessage;
                return;
            }

            IsBusy = false;
            var progress = new Progress<(int percent, string message)>(value =>
            {
                ProgressValue = value.percent;
                StatusMessage = UiStrings.SystemToolbox_ShredProgressPrefix + value.message;
            });
            // Paths are copied into a list before the call, so the engine gets a fixed set
            // independent of the bound collection.
            var result = await shredderEngine.ShredFilesAsync(shredQueue.Select(item => item.Path).ToList(), passes, progress, null, cancellationToken);
            StatusMessage = UiStrings.SystemToolbox_ShredResultPrefix +
                            result.ShreddedFiles.ToString(UiStrings.Format_Count, CultureInfo.InvariantCulture) +
                            UiStrings.SystemToolbox_ListSeparator + FormatBytes(result.ShreddedBytes) +
                            UiStrings.SystemToolbox_ShredResultBytesSuffix +
                            (result.FailedPaths.Count > 0
                                ? UiStrings.SystemToolbox_CountNotePrefix + result.FailedPaths.Count.ToString() + UiStrings.SystemToolbox_ShredResultFailureSuffix
                                : UiStrings.SystemToolbox_Period);
            // The queue is cleared after the call even when some paths failed; failed files appear
            // only as a count in the message.
            shredQueue.Clear();
            OnPropertyChanged(nameof(HasShredFiles));
            ShredSummary = UiStrings.SystemToolbox_ValueNone;
            if (result.ShreddedFiles > 0)
            {
                await lease.CompleteAsync();
            }
        }
        finally
        {
            if (lease is not null)
            {
                await lease.DisposeAsync();
            }
        }
    }

    #endregion

    #region Async operations

    /// <summary>
    /// When an operation is already running, this returns that operation's task instead of starting
    /// another, so a second request is dropped, not queued.
    /// </summary>
    private Task RunOperationAsync(Func<CancellationToken, Task> operation, string failurePrefix)
    {
        if (IsRunning)
        {
            return activeOperationTask;
        }

        // The token source is installed and the running state raised before the operation starts,
        // so IsIdle is already false during its first synchronous part.
        var cts = new CancellationTokenSource();
        activeOperationCts = cts;
        NotifyRunningChanged();
        return activeOperationTask = RunOperationCoreAsync(operation, failurePrefix, cts);
    }

    private async Task RunOperationCoreAsync(Func<CancellationToken, Task> operation, string failurePrefix, CancellationTokenSource cts)
    {
        // Cancellation is reported only when this operation's own token was cancelled; an
        // OperationCanceledException from elsewhere falls to the last catch and shows just
        // failurePrefix.
        try
        {
            await operation(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            StatusMessage = UiStrings.SystemToolbox_OperationCancelled;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            StatusMessage = failurePrefix + UiStrings.SystemToolbox_Space + exception.Message;
        }
        catch (Exception)
        {
            StatusMessage = failurePrefix;
        }
        finally
        {
            // Runs for every outcome: disposes the source, clears the field so IsRunning turns
            // false, resets IsBusy and re-queries every command.
            cts.Dispose();
            activeOperationCts = null;
            IsBusy = false;
            NotifyRunningChanged();
        }
    }

    private void NotifyRunningChanged()
    {
        // Raised after each start and end of an operation, since the view binds to IsRunning and
        // IsIdle.
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsIdle));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Negative input becomes 0. The value is divided by 1024 until it is below 1024 or reaches TB,
    /// so 1,572,864 gives 1.5 with the MB unit, and larger values stay in TB.
    /// </summary>
    internal static string FormatBytes(long value)
    {
        if (value < 0)
        {
            value = 0;
        }

        var units = new[] { UiStrings.SystemToolbox_UnitBytes, UiStrings.SystemToolbox_UnitKB, UiStrings.SystemToolbox_UnitMB, UiStrings.SystemToolbox_UnitGB, UiStrings.SystemToolbox_UnitTB };
        var size = (double)value;
        var index = 0;
        while (size >= 1024 && index < units.Length - 1)
        {
            size /= 1024;
            index++;
        }

        // Formatted with the invariant culture, so the decimal separator does not follow the
        // user's locale.
        return size.ToString(UiStrings.Format_GenericNumber, CultureInfo.InvariantCulture) + UiStrings.SystemToolbox_Space + units[index];
    }

    private bool CanRefreshFootprints()
    {
        return IsIdle;
    }

    /// <summary>
    /// A parameter of any other type is ignored, and the command completes at once.
    /// </summary>
    private Task SelectFootprintFromParameterAsync(object? parameter)
    {
        if (parameter is AppDataFootprintViewModel item)
        {
            SelectFootprint(item);
        }

        return Task.CompletedTask;
    }

    private bool CanSelectFootprint(object? parameter)
    {
        return IsIdle && parameter is AppDataFootprintViewModel;
    }

    private bool CanStartMigration()
    {
        return IsIdle && IsMigrationPlanReady;
    }

    private bool CanRemoveBackup()
    {
        return IsIdle && HasBackup;
    }

    private bool CanRollbackMigration()
    {
        return IsIdle && HasBackup;
    }

    private bool CanScanCleanupCategories()
    {
        return IsIdle;
    }

    private bool CanRunCleanup()
    {
        // Enabled with any selected category, even one without items; RunCleanupAsync then reports
        // that nothing is cleanable.
        return IsIdle && SelectedCategories.Count > 0;
    }

    private bool CanDeepRelease()
    {
        return IsIdle;
    }

    private bool CanAlternateDeepRelease()
    {
        return IsIdle;
    }

    private bool CanScanDuplicates()
    {
        // A whitespace-only path counts as empty.
        return IsIdle && DuplicateSearchPath.Trim().Length > 0;
    }

    private bool CanCleanupDuplicates()
    {
        return IsIdle && DuplicateGroups.Any(group => group.IsSelected);
    }

    private bool CanScanLargeFiles()
    {
        return IsIdle;
    }

    private bool CanRelocateLargeFiles()
    {
        // Needs a non-blank destination and at least one selected entry, the same checks
        // RelocateLargeFilesAsync repeats before running.
        return IsIdle && LargeFileSearchPath.Trim().Length > 0 && LargeFiles.Any(item => item.IsSelected);
    }

    private bool CanShredFiles()
    {
        return IsIdle && shredQueue.Count > 0;
    }

    private Task RemoveShredFileFromParameterAsync(object? parameter)
    {
        // A parameter that is not a FileSnapshot becomes null, which RemoveShredFile ignores.
        RemoveShredFile(parameter as FileSnapshot);
        return Task.CompletedTask;
    }

    private bool CanRemoveShredFile(object? parameter)
    {
        return IsIdle && parameter is FileSnapshot;
    }

    private bool CanCancel()
    {
        return IsRunning;
    }

    #endregion

    /// <summary>
    /// Migrate has the zero value and is therefore the initial mode.
    /// </summary>
    private enum ActionMode
    {
        Migrate = 0,
        Backup = 1,
        Shred = 2,
        Cleanup = 3,
    }
}
