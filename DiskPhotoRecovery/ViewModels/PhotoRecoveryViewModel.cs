/*
 * Drives a photo-recovery screen. It lists storage volumes and lets the user pick one and a
 * partition offset. It then runs a scan through DiskPhotoRecoveryOrchestrator and filters, ticks,
 * previews and exports the candidates that scan returns. A finished scan yields a
 * DiskPhotoScanSession whose items are wrapped in DiskPhotoItemViewModel rows; the session, the
 * full row array and the filtered array are the shared state that the count, summary and filter
 * properties read. Changing the disk path or offset, or starting a scan, goes through
 * ResetScanResults, so earlier results are dropped whenever the inputs change. Scans and exports
 * run on the thread pool inside StartGuardedRun and report back through Progress callbacks, while
 * previews load one at a time with their own cancellation source and a one-entry byte cache.
 */
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AdbBackup;
using App.DiskPhotos;
using Localization;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.Recovery;
using WeChatDecrypt.Recovery.Core.Recovery.Universal;

namespace DiskPhotoRecovery.ViewModels;

internal sealed class PhotoRecoveryViewModel : GatedViewModelBase
{
    /// <summary>
    /// Largest candidate, in bytes, that RefreshPreview will load: 8 * 1024 * 1024 = 8,388,608, so
    /// a file of exactly that size is previewed and one byte more is refused. The same limit is
    /// passed to ReadCandidatePreviewBytesAsync as the read cap.
    /// </summary>
    private const int MaxPreviewBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Width in pixels the preview bitmap is decoded to; when only the width is set WPF scales the
    /// height to keep the aspect ratio, so a 4000x3000 photo decodes to 360x270.
    /// </summary>
    private const int PreviewDecodePixelWidth = 360;
    /// <summary>
    /// Compared case-insensitively against the candidate's Format, so ".JPG" matches; any other
    /// format gets the unsupported-format preview status instead of a load.
    /// </summary>
    private static readonly HashSet<string> PreviewableFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp"
    };

    /// <summary>
    /// Ids of ticked candidates, kept in step by OnCandidateSelectionChanged. Because it is keyed
    /// by id and not by the visible rows, ticks survive filter and search changes, and export reads
    /// this set rather than the filtered list.
    /// </summary>
    private readonly HashSet<string> selectedCandidateIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until a scan finishes; ScanStateText, the summaries, preview and export all treat null
    /// as not scanned.
    /// </summary>
    private DiskPhotoScanSession? scanSession;
    private string selectedDiskPath = string.Empty;
    private string partitionOffset = UiStrings.DefaultPartitionOffset;
    private DiskPhotoFileSystemKind fileSystemKind;
    /// <summary>
    /// Every row from the last scan; filteredCandidates is rebuilt from it by
    /// RebuildFilteredCandidates and is what FilteredCandidates exposes.
    /// </summary>
    private IReadOnlyList<DiskPhotoItemViewModel> candidates = Array.Empty<DiskPhotoItemViewModel>();
    private IReadOnlyList<DiskPhotoItemViewModel> filteredCandidates = Array.Empty<DiskPhotoItemViewModel>();
    private DiskPhotoItemViewModel? selectedCandidate;
    private ScanPhase categoryFilter;
    private ItemKind removalFilter;
    private string searchText = string.Empty;
    private int deletedCount;
    private int categoryZeroCount;
    private int categoryOneCount;
    private int categoryTwoCount;
    private int categoryThreeCount;
    private int categoryFourCount;
    private int categoryFiveCount;
    private IReadOnlyList<StorageVolumeRow> volumes = Array.Empty<StorageVolumeRow>();
    private bool isProcessElevated;
    private int progressPercent;
    private bool isIndeterminate;
    private string scanStatus = string.Empty;
    /// <summary>
    /// Cancellation source of the preview load in flight, or null; RefreshPreview cancels it before
    /// starting another, and LoadPreviewAsync clears it when that load ends.
    /// </summary>
    private CancellationTokenSource? previewCancellation;
    private BitmapImage? previewImage;
    private string previewStatus = string.Empty;
    /// <summary>
    /// One-entry preview cache holding the bytes of the last successful read; it is only used while
    /// both the session object and the candidate id match.
    /// </summary>
    private DiskPhotoScanSession? cachedPreviewSession;
    private string? cachedPreviewId;
    private byte[]? cachedPreviewBytes;
    /// <summary>
    /// Set by ApplySelection while it ticks many rows, so each row's callback still updates the id
    /// set but does not raise SelectedCount and CanExportSelection every time.
    /// </summary>
    private bool selectionUpdatesSuppressed;

    /// <summary>
    /// Reads elevation, wires each command to its CanExecute predicate, and loads the volume list
    /// straight away so the picker has rows on first display.
    /// </summary>
    public PhotoRecoveryViewModel(DeliveryGate deliveryGate)
        : base(deliveryGate, UiStrings.DiskPhotoRecoveryModule)
    {
        isProcessElevated = PhysicalDriveCatalog.IsCurrentProcessElevated();
        StartScanCommand = new AsyncRelayCommand(StartScanAsync, CanStartScan);
        CancelScanCommand = new RelayCommand(CancelRun, CanCancelScan);
        RefreshVolumesCommand = new RelayCommand(LoadVolumes, CanRefreshVolumes);
        SelectVolumeCommand = new AsyncRelayCommand(SelectVolumeAsync, CanSelectVolume);
        ClearSearchCommand = new RelayCommand(ClearSearch, CanClearSearch);
        SelectAllCommand = new RelayCommand(SelectAll, CanSelectCandidates);
        SelectDeletedCommand = new RelayCommand(SelectDeleted, CanSelectCandidates);
        ClearSelectionCommand = new RelayCommand(ClearSelection, CanSelectCandidates);
        LoadVolumes();
    }

    /// <summary>
    /// True while the gate reports no membership for this module.
    /// </summary>
    public override bool IsMembershipRequired => !Gate.HasModuleMembership(UiStrings.DiskPhotoRecoveryModule);

    public ICommand StartScanCommand { get; }
    public ICommand CancelScanCommand { get; }
    public ICommand RefreshVolumesCommand { get; }
    public ICommand SelectVolumeCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SelectDeletedCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public IReadOnlyList<StorageVolumeRow> Volumes => volumes;

    public bool HasNoVolumes => volumes.Count == 0;

    public string VolumesSummary => volumes.Count == 0
        ? UiStrings.ScanVolumeEmpty
        : $"{UiStrings.CountPrefix}{volumes.Count}{UiStrings.VolumeCountSuffix}";

    /// <summary>
    /// Yields null as soon as a non-blank disk path is chosen; with no path it falls back to the
    /// first fixed drive in the volume list, or null if there is none.
    /// </summary>
    private StorageVolumeRow? MatchedVolume => !string.IsNullOrWhiteSpace(SelectedDiskPath)
        ? null
        : volumes.FirstOrDefault(static volume => volume.IsFixedDrive);

    public bool HasMatchedVolume => MatchedVolume is not null;

    public string MatchedVolumeDescription => MatchedVolume is { } volume
        ? $"{UiStrings.MatchedVolumePrefix}{volume.DisplayName}{UiStrings.Separator}{volume.TotalSizeText}{UiStrings.MatchedVolumeSuffix}"
        : UiStrings.Blank;

    /// <summary>
    /// NeedsElevation is true only for a raw volume path in a process that is not elevated; both
    /// are raised again when SelectedDiskPath changes or LoadVolumes re-reads elevation.
    /// </summary>
    public bool IsRawVolumeSelected => PhysicalDriveCatalog.IsRawVolumePath(SelectedDiskPath);

    public bool NeedsElevation => IsRawVolumeSelected && !isProcessElevated;

    public bool ShowElevationWarning => NeedsElevation;

    public string VolumeHelpText => UiStrings.VolumeHelpText;

    /// <summary>
    /// Rebuilds the volume rows from PhysicalDriveCatalog. A listing failure of the four caught
    /// kinds yields an empty list instead of an exception; any other exception propagates.
    /// Elevation is re-read on every refresh.
    /// </summary>
    public void LoadVolumes()
    {
        IReadOnlyList<StorageVolumeInfo> detected;
        try
        {
            detected = PhysicalDriveCatalog.ListVolumes();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            detected = Array.Empty<StorageVolumeInfo>();
        }

        isProcessElevated = PhysicalDriveCatalog.IsCurrentProcessElevated();
        // When the current selection is a raw volume path it is converted to a volume id, so the
        // matching new row comes back ticked after the refresh; otherwise no row is ticked.
        var targetVolumeId = IsRawVolumeSelected ? PhysicalDriveCatalog.ToRawVolumePath(SelectedDiskPath) : null;
        var nextVolumes = new List<StorageVolumeRow>(detected.Count);
        foreach (StorageVolumeInfo volume in detected)
        {
            var viewModel = new StorageVolumeRow(volume);
            if (targetVolumeId is not null
                && string.Equals(volume.VolumeId, targetVolumeId, StringComparison.OrdinalIgnoreCase))
            {
                viewModel.IsSelected = true;
            }

            nextVolumes.Add(viewModel);
        }

        // The list is replaced, not mutated, so the notifications below are what make bound views
        // pick up the new rows.
        volumes = nextVolumes.AsReadOnly();
        OnPropertyChanged(nameof(Volumes));
        OnPropertyChanged(nameof(HasNoVolumes));
        OnPropertyChanged(nameof(VolumesSummary));
        OnPropertyChanged(nameof(HasMatchedVolume));
        OnPropertyChanged(nameof(MatchedVolumeDescription));
        RaiseVolumeStateChanges();
    }

    /// <summary>
    /// Ticks only the rows whose id equals the chosen one, ignoring case, makes that id the disk
    /// path and resets the offset to its default; both setters clear scan results when the value
    /// actually changes.
    /// </summary>
    public void SelectVolume(StorageVolumeRow volume)
    {
        ArgumentNullException.ThrowIfNull(volume);
        string volumeId = volume.VolumeId;
        foreach (StorageVolumeRow row in volumes)
        {
            row.IsSelected = string.Equals(row.VolumeId, volumeId, StringComparison.OrdinalIgnoreCase);
        }

        SelectedDiskPath = volumeId;
        PartitionOffset = UiStrings.DefaultPartitionOffset;
        RaiseVolumeStateChanges();
        // Evaluated after SelectedDiskPath is set, so the elevation wording reflects the newly
        // chosen volume.
        string status = NeedsElevation
            ? $"{UiStrings.VolumeSelectedPrefix}{volume.DisplayName}{UiStrings.Separator}{volume.FileSystemLabel}{UiStrings.VolumeSelectedNeedsElevationSuffix}"
            : $"{UiStrings.VolumeSelectedPrefix}{volume.DisplayName}{UiStrings.Separator}{volume.FileSystemLabel}{UiStrings.VolumeSelectedSuffix}";
        StatusText = status;
    }

    public string SelectedDiskPath
    {
        get => selectedDiskPath;
        set
        {
            // Any real change invalidates earlier results, so ResetScanResults runs after the
            // dependent notifications; setting the same path again does nothing.
            if (SetProperty(ref selectedDiskPath, value))
            {
                OnPropertyChanged(nameof(DiskDisplayName));
                OnPropertyChanged(nameof(VolumeHelpText));
                RaiseVolumeStateChanges();
                OnPropertyChanged(nameof(HasMatchedVolume));
                OnPropertyChanged(nameof(MatchedVolumeDescription));
                ResetScanResults();
            }
        }
    }

    public string PartitionOffset
    {
        get => partitionOffset;
        set
        {
            // The offset is kept as raw text and parsed only by PartitionOffsetDisplay and
            // StartScanAsync; any change discards scan results.
            if (SetProperty(ref partitionOffset, value))
            {
                OnPropertyChanged(nameof(PartitionOffsetDisplay));
                ResetScanResults();
            }
        }
    }

    public string PartitionHint => IsRawVolumeSelected
        ? UiStrings.RawDevicePartitionHint
        : UiStrings.VolumePartitionHint;

    public string FileSystemName => fileSystemKind switch
    {
        DiskPhotoFileSystemKind.Fat => UiStrings.FileSystemFat,
        DiskPhotoFileSystemKind.ExFat => UiStrings.FileSystemExFat,
        DiskPhotoFileSystemKind.Ntfs => UiStrings.FileSystemNtfs,
        DiskPhotoFileSystemKind.Raw => UiStrings.FileSystemRaw,
        _ => UiStrings.FileSystemUnknown,
    };

    /// <summary>
    /// Unlike FileSystemName, NTFS and raw map to longer descriptive strings; this text leads the
    /// scan status lines.
    /// </summary>
    public string FileSystemDescription => fileSystemKind switch
    {
        DiskPhotoFileSystemKind.Fat => UiStrings.FileSystemFat,
        DiskPhotoFileSystemKind.ExFat => UiStrings.FileSystemExFat,
        DiskPhotoFileSystemKind.Ntfs => UiStrings.FileSystemNtfsDescription,
        DiskPhotoFileSystemKind.Raw => UiStrings.FileSystemRawDescription,
        _ => UiStrings.FileSystemUnknown,
    };

    public string DiskDisplayName => !string.IsNullOrWhiteSpace(SelectedDiskPath)
        ? SelectedDiskPath
        : UiStrings.NotChosen;

    public string PartitionOffsetDisplay
    {
        // Shows the invalid-offset text when parsing fails, the volume-start text for 0, and
        // otherwise the number formatted with OffsetFormat followed by the byte suffix.
        get
        {
            if (!DiskPhotoRecoveryOrchestrator.TryParsePartitionOffset(PartitionOffset, out long offset))
            {
                return UiStrings.InvalidOffset;
            }

            return offset != 0
                ? $"{offset.ToString(UiStrings.OffsetFormat)}{UiStrings.ByteOffsetSuffix}"
                : UiStrings.VolumeStartOffsetZero;
        }
    }

    public int ProgressPercent
    {
        get => progressPercent;
        private set => SetProperty(ref progressPercent, value);
    }

    public bool IsIndeterminate
    {
        get => isIndeterminate;
        private set => SetProperty(ref isIndeterminate, value);
    }

    public string ScanStatus
    {
        get => scanStatus;
        private set => SetProperty(ref scanStatus, value);
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is stored as empty, so HasSearchText and the trim in RebuildFilteredCandidates
            // always get a string; the requery call lets ClearSearchCommand enable or disable at
            // once.
            if (SetProperty(ref searchText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasSearchText));
                RebuildFilteredCandidates();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// True for whitespace-only text as well, although RebuildFilteredCandidates trims such text to
    /// nothing and applies no search filter.
    /// </summary>
    public bool HasSearchText => searchText.Length > 0;

    public IReadOnlyList<DiskPhotoItemViewModel> FilteredCandidates => filteredCandidates;

    public bool HasNoFilteredCandidates => filteredCandidates.Count == 0;

    /// <summary>
    /// Three states: no session, a session with rows, and a session that found nothing.
    /// </summary>
    public string ScanStateText => scanSession is null
        ? UiStrings.ScanStateNotScanned
        : candidates.Count != 0
            ? UiStrings.ScanStateHasResults
            : UiStrings.ScanStateNoResults;

    public int SelectedCount => selectedCandidateIds.Count;

    /// <summary>
    /// Also raised from OnPropertyChanged whenever IsIdle changes, since it depends on IsIdle.
    /// </summary>
    public bool CanExportSelection => IsIdle && SelectedCount > 0;

    public int CandidateCount => candidates.Count;

    public int DeletedCount => deletedCount;

    public int CategoryZeroCount => categoryZeroCount;

    public int CategoryOneCount => categoryOneCount;

    public int CategoryTwoCount => categoryTwoCount;

    public int CategoryThreeCount => categoryThreeCount;

    public int CategoryFourCount => categoryFourCount;

    public int CategoryFiveCount => categoryFiveCount;

    public string ScanSummaryText => scanSession is null
        ? UiStrings.NotScanned
        : $"{UiStrings.CountPrefix}{CandidateCount}{UiStrings.CandidateCountInfix}{DeletedCount}{UiStrings.CountSuffix()}";

    public string FilterSummaryText => scanSession is null
        ? UiStrings.NotScanned
        : $"{UiStrings.FilterSummaryPrefix}{filteredCandidates.Count}{UiStrings.Slash}{candidates.Count}{UiStrings.CountSuffix()}";

    public DiskPhotoItemViewModel? SelectedCandidate
    {
        get => selectedCandidate;
        set
        {
            // A changed selection refreshes every detail property and starts a new preview;
            // assigning the same row again does nothing.
            if (SetProperty(ref selectedCandidate, value))
            {
                RaiseSelectedCandidateChanges();
                RefreshPreview();
            }
        }
    }

    public bool HasSelectedCandidate => selectedCandidate is not null;

    public string SelectedFileName
    {
        get
        {
            if (selectedCandidate is null)
            {
                return UiStrings.NotAvailable;
            }

            // Path.GetFileName returns an empty string for a path ending in a separator, in which
            // case the full display path is shown instead.
            string fileName = Path.GetFileName(selectedCandidate.Candidate.DisplayPath);
            return fileName.Length > 0 ? fileName : selectedCandidate.Candidate.DisplayPath;
        }
    }

    public string SelectedFilePath => selectedCandidate?.Candidate.DisplayPath ?? UiStrings.NotAvailable;

    public string SelectedFormat => selectedCandidate?.Candidate.Format.ToUpperInvariant() ?? UiStrings.NotAvailable;

    public string SelectedSizeText => selectedCandidate?.CategoryLabel ?? UiStrings.NotAvailable;

    public string SelectedCandidateKey => selectedCandidate?.SizeText ?? UiStrings.NotAvailable;

    public string SelectedCandidateTitle => selectedCandidate?.SourceLabel ?? UiStrings.NotAvailable;

    public string SelectedStatusText => selectedCandidate is null
        ? UiStrings.NotAvailable
        : selectedCandidate.Candidate.IsDeleted
            ? UiStrings.SelectedStatusDeleted
            : UiStrings.SelectedStatusExisting;

    public bool SelectedIsDeleted => selectedCandidate?.Candidate.IsDeleted ?? false;

    public string SelectedSha256 => selectedCandidate is not null
        ? selectedCandidate.Candidate.Sha256
        : UiStrings.NotAvailable;

    public string SelectedId => selectedCandidate?.Candidate.Id ?? UiStrings.NotAvailable;

    public BitmapImage? PreviewImage
    {
        get => previewImage;
        private set
        {
            if (SetProperty(ref previewImage, value))
            {
                OnPropertyChanged(nameof(HasPreviewImage));
            }
        }
    }

    public bool HasPreviewImage => previewImage is not null;

    public string PreviewStatus
    {
        get => previewStatus;
        private set => SetProperty(ref previewStatus, value);
    }

    public bool IsAllFilter
    {
        // Only setting true acts; setting false is ignored, so a filter is left only by choosing
        // another one. The other filter flags below follow the same rule.
        get => categoryFilter == ScanPhase.All2;
        set
        {
            if (value)
            {
                SetCategoryFilter(ScanPhase.All2);
            }
        }
    }

    public bool IsCategoryZeroFilter
    {
        get => categoryFilter == ScanPhase.CategoryZero;
        set
        {
            if (value)
            {
                SetCategoryFilter(ScanPhase.CategoryZero);
            }
        }
    }

    public bool IsCategoryOneFilter
    {
        get => categoryFilter == ScanPhase.CategoryOne;
        set
        {
            if (value)
            {
                SetCategoryFilter(ScanPhase.CategoryOne);
            }
        }
    }

    public bool IsCategoryTwoFilter
    {
        get => categoryFilter == ScanPhase.CategoryTwo;
        set
        {
            if (value)
            {
                SetCategoryFilter(ScanPhase.CategoryTwo);
            }
        }
    }

    public bool IsCategoryThreeFilter
    {
        get => categoryFilter == ScanPhase.CategoryThree;
        set
        {
            if (value)
            {
                SetCategoryFilter(ScanPhase.CategoryThree);
            }
        }
    }

    public bool IsCategoryFourFilter
    {
        get => categoryFilter == ScanPhase.CategoryFour;
        set
        {
            if (value)
            {
                SetCategoryFilter(ScanPhase.CategoryFour);
            }
        }
    }

    public bool IsAllRemoval
    {
        get => removalFilter == ItemKind.All2;
        set
        {
            if (value)
            {
                SetRemovalFilter(ItemKind.All2);
            }
        }
    }

    public bool IsDeletedOnly
    {
        get => removalFilter == ItemKind.DeletedOnly;
        set
        {
            if (value)
            {
                SetRemovalFilter(ItemKind.DeletedOnly);
            }
        }
    }

    public bool IsExistingOnly
    {
        get => removalFilter == ItemKind.ExistingOnly;
        set
        {
            if (value)
            {
                SetRemovalFilter(ItemKind.ExistingOnly);
            }
        }
    }

    public string CategoryFilterLabel => categoryFilter switch
    {
        ScanPhase.CategoryZero => UiStrings.CategoryFilterUnknown,
        ScanPhase.CategoryOne => UiStrings.CategoryFilterImage,
        ScanPhase.CategoryTwo => UiStrings.CategoryFilterVideo,
        ScanPhase.CategoryThree => UiStrings.CategoryFilterVoice,
        ScanPhase.CategoryFour => UiStrings.CategoryFilterDocument,
        _ => UiStrings.CategoryFilterAll,
    };

    public string RemovalFilterLabel => removalFilter switch
    {
        ItemKind.DeletedOnly => UiStrings.RemovalFilterDeleted,
        ItemKind.ExistingOnly => UiStrings.RemovalFilterExisting,
        _ => UiStrings.RemovalFilterAll,
    };

    /// <summary>
    /// Does nothing while busy, with no ticks, or without a session. The disk path and a copy of
    /// the ticked ids are taken now, so later selection or path changes do not alter an export
    /// already started.
    /// </summary>
    public Task ExportSelectedFilesAsync(string destination)
    {
        if (!CanExportSelection || scanSession is not { } session)
        {
            return Task.CompletedTask;
        }

        string diskPath = SelectedDiskPath;
        string[] selectedIds = selectedCandidateIds.ToArray();
        return StartGuardedRun(
            cancellationToken => ExportAsync(session, diskPath, selectedIds, destination, cancellationToken),
            UiStrings.ExportOperationName);
    }

    private async Task ExportAsync(
        DiskPhotoScanSession session,
        string diskPath,
        string[] selectedIds,
        string destination,
        CancellationToken cancellationToken)
    {
        // Shows an indeterminate bar, then runs the export under RunLeasedAsync. Only an
        // ArgumentException whose parameter name matches the destination parameter becomes a
        // status message; every other exception leaves this method.
        try
        {
            IsIndeterminate = true;
            ProgressPercent = 0;
            ScanStatus = $"{UiStrings.ExportingPrefix}{selectedIds.Length}{UiStrings.ExportingSuffix}";
            await RunLeasedAsync(
                () => RunExportAsync(session, diskPath, selectedIds, destination, cancellationToken),
                UiStrings.ExportLeaseName,
                cancellationToken);
        }
        catch (ArgumentException exception) when (exception.ParamName == UiStrings.ExportDestinationParameter)
        {
            StatusText = UiStrings.ExportDestinationInvalid;
        }
    }

    private async Task<int> RunExportAsync(
        DiskPhotoScanSession session,
        string diskPath,
        string[] selectedIds,
        string destination,
        CancellationToken cancellationToken)
    {
        StatusText = UiStrings.ExportStarted;
        var exportProgress = new Progress<int>(ReportExportProgress);
        // Runs on the thread pool; progress reaches ReportExportProgress through Progress, which
        // posts to the synchronization context captured when it was created. Afterwards the bar is
        // set to a determinate 100 and the exported count is shown.
        IReadOnlyList<string> exported = await Task.Run(
            () => DiskPhotoRecoveryOrchestrator.ExportSelectedAsync(
                diskPath,
                session,
                selectedIds,
                destination,
                exportProgress,
                cancellationToken),
            cancellationToken);
        IsIndeterminate = false;
        ProgressPercent = 100;
        ScanStatus = $"{UiStrings.ExportedPrefix}{exported.Count}{UiStrings.CountSuffix()}";
        return exported.Count;
    }

    private void ReportExportProgress(int percent)
    {
        StatusText = $"{UiStrings.ExportingPrefix}{percent}{UiStrings.PercentSuffix}";
    }

    private Task StartScanAsync()
    {
        // An offset that fails to parse only sets a status message and keeps existing results; a
        // valid one clears previous results before the guarded run starts, and the path is
        // captured so the scan uses the value current at start.
        if (!DiskPhotoRecoveryOrchestrator.TryParsePartitionOffset(PartitionOffset, out long startOffset))
        {
            StatusText = UiStrings.ScanInvalidOffset;
            return Task.CompletedTask;
        }

        string devicePath = SelectedDiskPath;
        ResetScanResults();
        return StartGuardedRun(
            cancellationToken => RunScanAsync(devicePath, startOffset, cancellationToken),
            UiStrings.ScanOperationName);
    }

    private async Task RunScanAsync(string devicePath, long startOffset, CancellationToken cancellationToken)
    {
        StatusText = UiStrings.ScanStarted;
        var scanProgress = new Progress<DiskScanProgress>(ReportScanProgress);
        try
        {
            DiskPhotoScanSession session = await Task.Run(
                () => DiskPhotoRecoveryOrchestrator.ScanAsync(devicePath, startOffset, scanProgress, cancellationToken),
                cancellationToken);
            // Drops a session that arrives after cancellation, so a cancelled scan does not fill
            // the results that StartScanAsync cleared.
            cancellationToken.ThrowIfCancellationRequested();
            ApplyScanSession(session);
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = UiStrings.RawDiskAccessDenied;
        }
        catch (PlatformNotSupportedException)
        {
            StatusText = UiStrings.RawDiskUnsupported;
        }
        catch (IOException exception) when (!cancellationToken.IsCancellationRequested)
        {
            StatusText = IsRawVolumeSelected
                ? UiStrings.RawDiskReadFailed
                : UiStrings.ScanFailedPrefix + exception.GetType().Name + "。";
        }
    }

    private void ReportScanProgress(DiskScanProgress progress)
    {
        SetFileSystem(progress.FileSystem);
        // A non-positive TotalBytes switches the bar to indeterminate at 0. Otherwise the
        // percentage is ScannedBytes * 100 / TotalBytes clamped to 0..100: 512 MiB of 2 GiB gives
        // 536,870,912 * 100 / 2,147,483,648 = 25. The file system is applied first so the status
        // text uses a current description.
        bool indeterminate = progress.TotalBytes <= 0;
        IsIndeterminate = indeterminate;
        ProgressPercent = indeterminate ? 0 : (int)Math.Clamp(
            progress.ScannedBytes * 100 / progress.TotalBytes,
            0,
            100);
        ScanStatus = BuildScanProgressText(progress);
        StatusText = UiStrings.ScanningPrefix + DescribeScanPhase(progress.Phase) + UiStrings.Ellipsis;
    }

    private void ApplyScanSession(DiskPhotoScanSession session)
    {
        scanSession = session;
        SetFileSystem(session.FileSystem);
        // Each session item becomes a row that reports tick changes back through
        // OnCandidateSelectionChanged; the counts and the current filters and search are then
        // reapplied to the new rows.
        candidates = session.Items.Select(CreateItem).ToArray();
        RecountCategories();
        RebuildFilteredCandidates();
        RaiseCountChanges();
        OnPropertyChanged(nameof(ScanStateText));
        OnPropertyChanged(nameof(FilterSummaryText));
        OnPropertyChanged(nameof(CandidateCount));
        IsIndeterminate = false;
        ProgressPercent = 100;
        ScanStatus = $"{FileSystemDescription}{UiStrings.ScanResultInfix}{candidates.Count}{UiStrings.CountSuffix()}";
        // An unknown file system means the volume could not be read; otherwise an incomplete
        // session is reported as partial and a complete one as finished, each with the candidate
        // count.
        string status = session.FileSystem == DiskPhotoFileSystemKind.Unknown
            ? UiStrings.ScanVolumeReadFailed
            : !session.IsComplete
                ? $"{UiStrings.ScanPartialPrefix()}{candidates.Count}{UiStrings.ScanPartialSuffix}"
                : $"{UiStrings.ScanCompletePrefix}{candidates.Count}{UiStrings.ScanCompleteSuffix}";
        StatusText = status;
    }

    /// <summary>
    /// Maps the orchestrator's phase keys to display text; any other value, null included, is shown
    /// as the deleted-file phase.
    /// </summary>
    private static string DescribeScanPhase(string phase)
    {
        return phase switch
        {
            "mbr" => UiStrings.ScanPhaseMbr,
            "exfat" => UiStrings.ScanPhaseExFat,
            "fat" => UiStrings.ScanPhaseFat,
            "ntfs" => UiStrings.ScanPhaseNtfs,
            _ => UiStrings.ScanPhaseDeleted,
        };
    }

    private string BuildScanProgressText(DiskScanProgress progress)
    {
        string phase = DescribeScanPhase(progress.Phase);
        string found = $"{UiStrings.CountPrefix}{progress.FoundCount}{UiStrings.CountSuffix()}";
        // Without a known total the byte figures are left out; otherwise scanned and total bytes
        // are formatted by StorageVolumeRow.FormatByteSize around a slash.
        if (progress.TotalBytes <= 0)
        {
            return $"{FileSystemDescription}{UiStrings.PhaseSeparator}{phase}{UiStrings.Comma}{found}";
        }

        return $"{FileSystemDescription}{UiStrings.PhaseSeparator}{phase}{UiStrings.ScanProgressInfix}{StorageVolumeRow.FormatByteSize(progress.ScannedBytes)}{UiStrings.Slash}{StorageVolumeRow.FormatByteSize(progress.TotalBytes)}{UiStrings.Comma}{found}";
    }

    private bool CanSelectCandidates() => IsIdle && candidates.Count > 0;

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        // CanExportSelection depends on IsIdle, which the base class raises, so it is raised
        // alongside it here.
        if (propertyName == nameof(IsIdle))
        {
            base.OnPropertyChanged(nameof(CanExportSelection));
        }
    }

    /// <summary>
    /// Returns every scan-derived field to its empty state and raises the dependent notifications.
    /// The tick set is cleared before SelectedCandidate is set to null; that setter runs
    /// RefreshPreview, which cancels any preview load and, finding no selection, shows the
    /// no-selection text. The preview cache is dropped because it belongs to the old session.
    /// </summary>
    private void ResetScanResults()
    {
        scanSession = null;
        candidates = Array.Empty<DiskPhotoItemViewModel>();
        filteredCandidates = Array.Empty<DiskPhotoItemViewModel>();
        deletedCount = 0;
        categoryZeroCount = 0;
        categoryOneCount = 0;
        categoryTwoCount = 0;
        categoryThreeCount = 0;
        categoryFourCount = 0;
        categoryFiveCount = 0;
        ProgressPercent = 0;
        IsIndeterminate = false;
        ScanStatus = UiStrings.Blank;
        selectedCandidateIds.Clear();
        SelectedCandidate = null;
        ClearPreviewCache();
        StatusText = UiStrings.Blank;
        SetFileSystem(DiskPhotoFileSystemKind.Unknown);
        OnPropertyChanged(nameof(FilteredCandidates));
        OnPropertyChanged(nameof(HasNoFilteredCandidates));
        OnPropertyChanged(nameof(CandidateCount));
        RaiseCountChanges();
        OnPropertyChanged(nameof(ScanStateText));
        OnPropertyChanged(nameof(FilterSummaryText));
        UpdateSelectionPresentation();
        CommandManager.InvalidateRequerySuggested();
    }

    private void RecountCategories()
    {
        // Each count is a separate pass over all rows; DeletedCount is counted independently of
        // the categories, so one row can add to both.
        deletedCount = candidates.Count(static item => item.Candidate.IsDeleted);
        categoryZeroCount = candidates.Count(static item => item.Candidate.Category == DiskRecoveryFileCategory.Unknown);
        categoryOneCount = candidates.Count(static item => item.Candidate.Category == DiskRecoveryFileCategory.Image);
        categoryTwoCount = candidates.Count(static item => item.Candidate.Category == DiskRecoveryFileCategory.Video);
        categoryThreeCount = candidates.Count(static item => item.Candidate.Category == DiskRecoveryFileCategory.Voice);
        categoryFourCount = candidates.Count(static item => item.Candidate.Category == DiskRecoveryFileCategory.Document);
        categoryFiveCount = candidates.Count(static item => item.Candidate.Category == DiskRecoveryFileCategory.Other);
    }

    private void RaiseCountChanges()
    {
        OnPropertyChanged(nameof(DeletedCount));
        OnPropertyChanged(nameof(CategoryZeroCount));
        OnPropertyChanged(nameof(CategoryOneCount));
        OnPropertyChanged(nameof(CategoryTwoCount));
        OnPropertyChanged(nameof(CategoryThreeCount));
        OnPropertyChanged(nameof(CategoryFourCount));
        OnPropertyChanged(nameof(CategoryFiveCount));
        OnPropertyChanged(nameof(ScanSummaryText));
    }

    private void SetFileSystem(DiskPhotoFileSystemKind kind)
    {
        // Notifies only on a real change, so repeated progress reports with the same file system
        // raise nothing.
        if (fileSystemKind != kind)
        {
            fileSystemKind = kind;
            OnPropertyChanged(nameof(FileSystemName));
            OnPropertyChanged(nameof(FileSystemDescription));
        }
    }

    private void RaiseVolumeStateChanges()
    {
        OnPropertyChanged(nameof(IsRawVolumeSelected));
        OnPropertyChanged(nameof(NeedsElevation));
        OnPropertyChanged(nameof(ShowElevationWarning));
        OnPropertyChanged(nameof(PartitionHint));
    }

    private void SetCategoryFilter(ScanPhase filter)
    {
        if (categoryFilter == filter)
        {
            return;
        }

        // Choosing a category raises every category flag, since selecting one implicitly unselects
        // the previous one, then reapplies the filters.
        categoryFilter = filter;
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsCategoryZeroFilter));
        OnPropertyChanged(nameof(IsCategoryOneFilter));
        OnPropertyChanged(nameof(IsCategoryTwoFilter));
        OnPropertyChanged(nameof(IsCategoryThreeFilter));
        OnPropertyChanged(nameof(IsCategoryFourFilter));
        OnPropertyChanged(nameof(CategoryFilterLabel));
        RebuildFilteredCandidates();
    }

    private void SetRemovalFilter(ItemKind filter)
    {
        if (removalFilter == filter)
        {
            return;
        }

        removalFilter = filter;
        OnPropertyChanged(nameof(IsAllRemoval));
        OnPropertyChanged(nameof(IsDeletedOnly));
        OnPropertyChanged(nameof(IsExistingOnly));
        OnPropertyChanged(nameof(RemovalFilterLabel));
        RebuildFilteredCandidates();
    }

    private void RebuildFilteredCandidates()
    {
        // Filters run in order: category, then deleted or existing, then search. A category value
        // other than the five listed, All2 included, keeps every row.
        IEnumerable<DiskPhotoItemViewModel> items = categoryFilter switch
        {
            ScanPhase.CategoryZero => candidates.Where(static item => item.Candidate.Category == DiskRecoveryFileCategory.Unknown),
            ScanPhase.CategoryOne => candidates.Where(static item => item.Candidate.Category == DiskRecoveryFileCategory.Image),
            ScanPhase.CategoryTwo => candidates.Where(static item => item.Candidate.Category == DiskRecoveryFileCategory.Video),
            ScanPhase.CategoryThree => candidates.Where(static item => item.Candidate.Category == DiskRecoveryFileCategory.Voice),
            ScanPhase.CategoryFour => candidates.Where(static item => item.Candidate.Category == DiskRecoveryFileCategory.Document),
            _ => candidates,
        };

        if (removalFilter == ItemKind.DeletedOnly)
        {
            items = items.Where(static item => item.Candidate.IsDeleted);
        }
        else if (removalFilter == ItemKind.ExistingOnly)
        {
            items = items.Where(static item => !item.Candidate.IsDeleted);
        }

        // Search text is trimmed, so "  IMG " matches as "IMG", and whitespace-only text applies
        // no search filter.
        string trimmedSearch = searchText.Trim();
        if (trimmedSearch.Length > 0)
        {
            items = items.Where(item => item.MatchesSearch(trimmedSearch));
        }

        // Materialised once, so the Contains check, the counts and the exposed list all see the
        // same snapshot.
        filteredCandidates = items.ToArray();
        // A selected row hidden by the new filter is deselected, which also clears its preview
        // through the SelectedCandidate setter.
        if (selectedCandidate is not null && !filteredCandidates.Contains(selectedCandidate))
        {
            SelectedCandidate = null;
        }

        OnPropertyChanged(nameof(FilteredCandidates));
        OnPropertyChanged(nameof(HasNoFilteredCandidates));
        OnPropertyChanged(nameof(CandidateCount));
        OnPropertyChanged(nameof(FilterSummaryText));
    }

    private void ApplySelection(IReadOnlyList<string>? ids)
    {
        // Ticks exactly the rows whose id is in the list and unticks all others; null clears every
        // tick. Each row still updates selectedCandidateIds through its callback, but the
        // notifications are raised once at the end, and the finally block restores normal
        // notification even if a row setter throws.
        var idSet = new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.Ordinal);
        selectionUpdatesSuppressed = true;
        try
        {
            foreach (DiskPhotoItemViewModel item in candidates)
            {
                item.IsSelected = idSet.Contains(item.Candidate.Id);
            }
        }
        finally
        {
            selectionUpdatesSuppressed = false;
        }

        UpdateSelectionPresentation();
    }

    /// <summary>
    /// Callback handed to each row by CreateItem. HashSet Add and Remove ignore duplicates and
    /// missing ids, so repeated calls for the same tick state leave the set unchanged.
    /// </summary>
    private void OnCandidateSelectionChanged(DiskPhotoItemViewModel item)
    {
        if (item.IsSelected)
        {
            selectedCandidateIds.Add(item.Candidate.Id);
        }
        else
        {
            selectedCandidateIds.Remove(item.Candidate.Id);
        }

        if (!selectionUpdatesSuppressed)
        {
            UpdateSelectionPresentation();
        }
    }

    private void UpdateSelectionPresentation()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(CanExportSelection));
    }

    private void RaiseSelectedCandidateChanges()
    {
        OnPropertyChanged(nameof(HasSelectedCandidate));
        OnPropertyChanged(nameof(SelectedFileName));
        OnPropertyChanged(nameof(SelectedFilePath));
        OnPropertyChanged(nameof(SelectedFormat));
        OnPropertyChanged(nameof(SelectedSizeText));
        OnPropertyChanged(nameof(SelectedCandidateKey));
        OnPropertyChanged(nameof(SelectedCandidateTitle));
        OnPropertyChanged(nameof(SelectedStatusText));
        OnPropertyChanged(nameof(SelectedIsDeleted));
        OnPropertyChanged(nameof(SelectedSha256));
        OnPropertyChanged(nameof(SelectedId));
    }

    private void RefreshPreview()
    {
        // Cancels any load still running and clears the image before any check, so the previous
        // picture is gone at once. Each guard sets an explanatory status and stops; only a
        // session-backed, previewable, non-empty candidate of at most MaxPreviewBytes gets a new
        // cancellation source and a load.
        previewCancellation?.Cancel();
        previewCancellation = null;
        PreviewImage = null;
        DiskPhotoItemViewModel? candidate = selectedCandidate;
        if (candidate is null)
        {
            PreviewStatus = UiStrings.PreviewNoSelection;
            return;
        }

        DiskPhotoScanSession? session = scanSession;
        if (session is null)
        {
            PreviewStatus = UiStrings.PreviewNoSession;
            return;
        }

        if (!IsPreviewableFormat(candidate.Candidate.Format))
        {
            PreviewStatus = candidate.FormatLabel + UiStrings.PreviewUnsupportedSuffix;
            return;
        }

        if (candidate.Candidate.SizeBytes <= 0)
        {
            PreviewStatus = UiStrings.PreviewEmptyFile;
            return;
        }

        if (candidate.Candidate.SizeBytes > MaxPreviewBytes)
        {
            PreviewStatus = UiStrings.PreviewTooLarge;
            return;
        }

        var cancellation = new CancellationTokenSource();
        previewCancellation = cancellation;
        // Not awaited; LoadPreviewAsync catches its own exceptions, so the discarded task does not
        // end faulted from a failed read or decode.
        _ = LoadPreviewAsync(session, candidate, cancellation);
    }

    private async Task LoadPreviewAsync(
        DiskPhotoScanSession session,
        DiskPhotoItemViewModel candidate,
        CancellationTokenSource cancellation)
    {
        CancellationToken cancellationToken = cancellation.Token;
        try
        {
            PreviewStatus = UiStrings.PreviewLoading;
            byte[]? bytes;
            // A cache hit needs the same session object and the same id, so a new scan with
            // identical ids still reads from disk.
            if (ReferenceEquals(cachedPreviewSession, session)
                && string.Equals(cachedPreviewId, candidate.Candidate.Id, StringComparison.Ordinal))
            {
                bytes = cachedPreviewBytes;
            }
            else
            {
                bytes = await DiskPhotoRecoveryOrchestrator.ReadCandidatePreviewBytesAsync(
                    SelectedDiskPath,
                    session,
                    candidate.Candidate.Id,
                    MaxPreviewBytes,
                    cancellationToken);
            }

            // Checked after the read because the user may have picked another row meanwhile; a
            // late result for an old row is discarded without a status change.
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(selectedCandidate, candidate))
            {
                return;
            }

            if (bytes is null || bytes.Length == 0)
            {
                PreviewStatus = UiStrings.PreviewUnavailable;
                return;
            }

            // Only a non-empty read is cached, so a read that returned nothing is attempted again
            // the next time the row is selected.
            cachedPreviewSession = session;
            cachedPreviewId = candidate.Candidate.Id;
            cachedPreviewBytes = bytes;
            PreviewImage = DecodePreviewImage(bytes);
            PreviewStatus = UiStrings.Blank;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors are reported only when the load was not cancelled; a source-changed error
            // gets its own message, any other error the generic failure text.
            if (!cancellationToken.IsCancellationRequested)
            {
                PreviewStatus = exception is ImageSourceChangedException
                    ? UiStrings.PreviewSourceChanged
                    : UiStrings.PreviewFailed;
            }
        }
        finally
        {
            // The field is cleared only if no newer load has replaced it, and before Dispose, so
            // it does not keep pointing at a disposed source that RefreshPreview would later
            // cancel.
            if (ReferenceEquals(previewCancellation, cancellation))
            {
                previewCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    private static BitmapImage DecodePreviewImage(byte[] bytes)
    {
        var image = new BitmapImage();
        using (var stream = new MemoryStream(bytes, false))
        {
            image.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed on
            // return; Freeze makes the bitmap immutable and usable from any thread, and decoding
            // at PreviewDecodePixelWidth keeps large photos small in memory.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.DecodePixelWidth = PreviewDecodePixelWidth;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }

    private static bool IsPreviewableFormat(string format)
    {
        return PreviewableFormats.Contains(format);
    }

    private void ClearPreviewCache()
    {
        cachedPreviewSession = null;
        cachedPreviewId = null;
        cachedPreviewBytes = null;
    }

    private bool CanStartScan()
    {
        // Needs an idle view model and a non-empty disk path; offset validity is checked only when
        // the scan starts.
        return IsIdle && SelectedDiskPath.Length > 0;
    }

    private bool CanCancelScan() => IsRunning;

    private bool CanRefreshVolumes() => IsIdle;

    private Task SelectVolumeAsync(object? parameter)
    {
        // Parameters that are not a StorageVolumeRow are ignored; CanSelectVolume already disables
        // the command for them.
        if (parameter is StorageVolumeRow volume)
        {
            SelectVolume(volume);
        }

        return Task.CompletedTask;
    }

    private bool CanSelectVolume(object? parameter) => IsIdle && parameter is StorageVolumeRow;

    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    private bool CanClearSearch() => searchText.Length > 0;

    private void SelectAll()
    {
        // The id list comes from the session's GetSelection, not from the filtered rows, so
        // ApplySelection can tick rows the filters currently hide; with no session the null list
        // clears every tick.
        ApplySelection(scanSession?.GetSelection(false));
    }

    private void SelectDeleted()
    {
        ApplySelection(scanSession?.GetSelection(true));
    }

    private void ClearSelection()
    {
        ApplySelection(null);
    }

    private DiskPhotoItemViewModel CreateItem(DiskPhotoCandidateItem candidate)
    {
        return new DiskPhotoItemViewModel(candidate, OnCandidateSelectionChanged);
    }
}
