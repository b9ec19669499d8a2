using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acceptance;
using AdbBackup;
using App.Records;
using Localization;
using Records;
using WeChatDecrypt.Desktop.ViewModels;

namespace App.DiskPhotos;

internal sealed class ExtractionViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Also the largest selection one export accepts.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// A confirmed device stays usable for 30 minutes unless a full load or a successful export
    /// extends it.
    /// </summary>
    private static readonly TimeSpan ConfirmationLifetime = TimeSpan.FromMinutes(30d);

    private readonly object _stateSync = new object();

    private readonly LoaderBase _loader;

    private IAlbumQuery _albumQuery;

    private readonly IRecordStore _recordStore;

    private IStepRunner _stepRunner;

    private readonly ITokenRequester _tokenRequester;

    private readonly IAsyncLoader _confirmationLoader;

    private readonly IActionRunner _uiRunner;

    private readonly TimeProvider _timeProvider;

    private readonly IWindowProvider _windowProvider;

    private readonly IWindowLifetime _windowLifetime;

    private readonly HashSet<string> _selectedKeys = new HashSet<string>(StringComparer.Ordinal);

    private IReadOnlyList<AlbumTrack> _photos = Array.Empty<AlbumTrack>();

    private IReadOnlyList<PhotoItemViewModel> _items = Array.Empty<PhotoItemViewModel>();

    private IReadOnlyList<AlbumItem> _entries = Array.Empty<AlbumItem>();

    private IReadOnlyList<Album> _albums = Array.Empty<Album>();

    private SyncStage _stage;

    private int _pageIndex = 1;

    private FlushKind _sourceKind;

    private string _selectedAlbumId;

    private string _filterText = string.Empty;

    private string _emptyMessage = UiStrings.NoContentMessage();

    private string _statusMessage = UiStrings.InitialStatus();

    private bool _isBusy;

    private bool _exportAllowed;

    private string _token;

    private TokenSession _session;

    private Priority? _device;

    private CloudRelayWeChatKeyResult? _deviceFingerprint;

    private bool _isConfirmed;

    private DateTimeOffset? _confirmedUntil;

    private ISessionHandle _sessionHandle;

    private CancellationTokenSource _operationCancellation;

    private Task _operationTask = Task.CompletedTask;

    private bool _operationRunning;

    /// <summary>
    /// Incremented by every exclusive operation and by release and disposal. Async work compares
    /// against it to drop stale results.
    /// </summary>
    private long _generation;

    private CancellationTokenSource _previewCancellation;

    private Task _previewTask = Task.CompletedTask;

    private Guid _exportId;

    private bool _disposed;

    private Snapshot _pageCache;

    private PreviewRecord _pageResult;

    private ExportRecord _exportResult;

    private long? _pageCacheSequence;

    /// <summary>
    /// The state revision changes on any change to confirmation, cache or selection. The selection
    /// revision changes only on selection changes. Tickets capture both.
    /// </summary>
    private long _stateRevision;

    private long _selectionRevision;

    private readonly ICommand _extractCommand;

    private readonly ICommand _disconnectCommand;

    private readonly ICommand _readPasswordCommand;

    private readonly ICommand _finishCommand;

    private readonly ICommand _reloadCommand;

    private readonly ICommand _nextPageCommand;

    private readonly ICommand _previousPageCommand;

    private readonly ICommand _selectPageCommand;

    private readonly ICommand _clearSelectionCommand;

    private readonly ICommand _exportCommand;

    private readonly ICommand _cancelCommand;

    private readonly ICommand _closeCommand;

    /// <summary>
    /// Order of the target options offered to the view.
    /// </summary>
    private readonly IReadOnlyList<FlushKind> _sourceKinds = new FlushKind[] { FlushKind.Zero, FlushKind.One };

    internal ExtractionViewModel(
        LoaderBase loader,
        IAlbumQuery albumQuery,
        IRecordStore recordStore,
        IStepRunner stepRunner,
        ITokenRequester tokenRequester,
        IAsyncLoader confirmationLoader,
        IActionRunner uiRunner,
        TimeProvider timeProvider)
        : this(loader, albumQuery, recordStore, stepRunner, tokenRequester, confirmationLoader, uiRunner, timeProvider, null, null)
    {
    }

    private ExtractionViewModel(
        LoaderBase loader,
        IAlbumQuery albumQuery,
        IRecordStore recordStore,
        IStepRunner stepRunner,
        ITokenRequester tokenRequester,
        IAsyncLoader confirmationLoader,
        IActionRunner uiRunner,
        TimeProvider timeProvider,
        IWindowProvider sessionBindingFactory,
        IWindowLifetime windowLifetime)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _albumQuery = albumQuery ?? throw new ArgumentNullException(nameof(albumQuery));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _stepRunner = stepRunner ?? throw new ArgumentNullException(nameof(stepRunner));
        _tokenRequester = tokenRequester ?? throw new ArgumentNullException(nameof(tokenRequester));
        _confirmationLoader = confirmationLoader ?? throw new ArgumentNullException(nameof(confirmationLoader));
        _uiRunner = uiRunner ?? throw new ArgumentNullException(nameof(uiRunner));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // The internal constructor passes null for both. The session is then used without a
        // handle, and the album query and step runner passed in stay in use.
        _windowProvider = sessionBindingFactory;
        _windowLifetime = windowLifetime;

        _extractCommand = new AsyncRelayCommand(StartExtractAsync, CanExtract);
        _disconnectCommand = new AsyncRelayCommand(StartCancelAsync, CanDisconnect);
        _readPasswordCommand = new AsyncRelayCommand(StartReadPasswordAsync, CanReadPassword);
        _finishCommand = new AsyncRelayCommand(StartFinishAsync, CanFinish);
        _reloadCommand = new AsyncRelayCommand(StartReloadAsync, CanReload);
        _nextPageCommand = new RelayCommand(GoToNextPage, CanGoToNextPage);
        _previousPageCommand = new RelayCommand(GoToPreviousPage, CanGoToPreviousPage);
        _selectPageCommand = new RelayCommand(SelectPage, HasItems);
        _clearSelectionCommand = new RelayCommand(ClearSelection, HasSelection);
        _exportCommand = new AsyncRelayCommand(StartValidateAsync, CanExport);
        _cancelCommand = new RelayCommand(CancelOperation, CanCancel);
        _closeCommand = new RelayCommand(Close, CanClose);
    }

    internal static ExtractionViewModel CreateForTesting(
        LoaderBase loader,
        IAlbumQuery albumQuery,
        IRecordStore recordStore,
        IStepRunner stepRunner,
        ITokenRequester tokenRequester,
        IAsyncLoader confirmationLoader,
        IActionRunner uiRunner,
        TimeProvider timeProvider,
        IWindowProvider sessionBindingFactory)
    {
        return new ExtractionViewModel(
            loader,
            albumQuery,
            recordStore,
            stepRunner,
            tokenRequester,
            confirmationLoader,
            uiRunner,
            timeProvider,
            sessionBindingFactory ?? throw new ArgumentNullException(nameof(sessionBindingFactory)),
            null);
    }

    internal static ExtractionViewModel CreateForTesting(
        LoaderBase loader,
        IAlbumQuery albumQuery,
        IRecordStore recordStore,
        IStepRunner stepRunner,
        ITokenRequester tokenRequester,
        IAsyncLoader confirmationLoader,
        IActionRunner uiRunner,
        TimeProvider timeProvider,
        IWindowProvider sessionBindingFactory,
        IWindowLifetime windowLifetime)
    {
        return new ExtractionViewModel(
            loader,
            albumQuery,
            recordStore,
            stepRunner,
            tokenRequester,
            confirmationLoader,
            uiRunner,
            timeProvider,
            sessionBindingFactory ?? throw new ArgumentNullException(nameof(sessionBindingFactory)),
            windowLifetime ?? throw new ArgumentNullException(nameof(windowLifetime)));
    }

    public event EventHandler CloseRequested;

    public ICommand ExtractCommand => _extractCommand;

    public ICommand DisconnectCommand => _disconnectCommand;

    public ICommand ReadPasswordCommand => _readPasswordCommand;

    public ICommand FinishCommand => _finishCommand;

    public ICommand ReloadCommand => _reloadCommand;

    public ICommand NextPageCommand => _nextPageCommand;

    public ICommand PreviousPageCommand => _previousPageCommand;

    public ICommand SelectPageCommand => _selectPageCommand;

    public ICommand ClearSelectionCommand => _clearSelectionCommand;

    public ICommand ExportCommand => _exportCommand;

    public ICommand CancelCommand => _cancelCommand;

    public ICommand CloseCommand => _closeCommand;

    public IReadOnlyList<PhotoItemViewModel> Items => _items;

    public IReadOnlyList<AlbumItem> Entries => _entries;

    public IReadOnlyList<Album> Albums => _albums;

    public IReadOnlyList<FlushKind> SourceKinds => _sourceKinds;

    public SyncStage Stage => _stage;

    public int PageIndexValue => _pageIndex;

    /// <summary>
    /// Ceiling division with a floor of one page: 0 or 100 photos give 1 page, 101 give 2, 250 give
    /// 3.
    /// </summary>
    public int PageCount => Math.Max(1, (_photos.Count + PageSize - 1) / PageSize);

    public bool CanGoNext => !IsBusyValue && PageIndexValue < PageCount;

    public bool CanGoPrevious => !IsBusyValue && PageIndexValue > 1;

    public FlushKind SourceKind
    {
        get
        {
            return _sourceKind;
        }
        set
        {
            // A change of target kind invalidates the selection revision, so a ticket taken for
            // the old target cannot be committed.
            if (SetProperty(ref _sourceKind, value, nameof(SourceKind)))
            {
                InvalidateSelection();
                RefreshCommands();
            }
        }
    }

    public string Run
    {
        get
        {
            return _selectedAlbumId;
        }
        set
        {
            if (SetProperty(ref _selectedAlbumId, value, nameof(Run)))
            {
                InvalidateSelection();
                RefreshCommands();
            }
        }
    }

    public string FilterTextValue
    {
        get
        {
            return _filterText;
        }
        set
        {
            // A null value is stored as empty text.
            if (SetProperty(ref _filterText, value ?? string.Empty, nameof(FilterTextValue)))
            {
                InvalidateSelection();
                RefreshCommands();
            }
        }
    }

    public int SelectedCount => _selectedKeys.Count;

    public string EmptyMessageValue => _emptyMessage;

    public string StatusMessageValue => _statusMessage;

    public bool IsBusyValue => _isBusy;

    internal Snapshot PageCacheValue
    {
        get
        {
            lock (_stateSync)
            {
                return _pageCache;
            }
        }
    }

    internal PreviewRecord PageResultValue
    {
        get
        {
            lock (_stateSync)
            {
                return _pageResult;
            }
        }
    }

    internal Guid ExportId
    {
        get
        {
            lock (_stateSync)
            {
                return _exportId;
            }
        }
    }

    internal ExportRecord ExportResultValue
    {
        get
        {
            lock (_stateSync)
            {
                return _exportResult;
            }
        }
    }

    internal bool TryGetSession => TryGetTicket(out _);

    internal bool IsCryptoSession => _loader is ICryptoSessionSource source && source.IsCryptoSession();

    internal FetchResult FetchResultValue => (_loader as ICryptoSessionSource)?.GetFetchResult();

    /// <summary>
    /// Drops confirmation and cached results and cancels running work before the window closes. The
    /// generation bump makes any in-flight continuation discard its result. Cancellation and
    /// release happen outside the lock.
    /// </summary>
    internal void ReleaseSession()
    {
        CancellationTokenSource operationCancellation;
        CancellationTokenSource previewCancellation;
        TokenSession session;
        lock (_stateSync)
        {
            Interlocked.Increment(ref _generation);
            operationCancellation = _operationCancellation;
            previewCancellation = _previewCancellation;
            session = _session;
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
        }
        ResetRecordStore();
        CancelQuietly(operationCancellation);
        CancelQuietly(previewCancellation);
        session?.Release();
        _ = RunGuardedAsync(ClearThumbnails);
    }

    /// <summary>
    /// Idempotent: only the first call tears down. Running tasks are cancelled and awaited before
    /// disconnecting, so no operation is still using the loader or session while they are disposed.
    /// Every cleanup step swallows its own failure so the remaining steps still run.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task operationTask;
        Task previewTask;
        CancellationTokenSource operationCancellation;
        CancellationTokenSource previewCancellation;
        lock (_stateSync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Interlocked.Increment(ref _generation);
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
            operationTask = _operationTask;
            previewTask = _previewTask;
            operationCancellation = _operationCancellation;
            previewCancellation = _previewCancellation;
        }
        ResetRecordStore();
        CancelQuietly(operationCancellation);
        CancelQuietly(previewCancellation);
        await AwaitQuietlyAsync(operationTask).ConfigureAwait(false);
        await AwaitQuietlyAsync(previewTask).ConfigureAwait(false);
        try
        {
            await _loader.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
        await DisposeSessionHandleAsync().ConfigureAwait(false);
        TokenSession session = Interlocked.Exchange(ref _session, null);
        session?.Release();
        session?.Dispose();
        try
        {
            await _loader.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
        if (_windowLifetime != null)
        {
            try
            {
                await _windowLifetime.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
        await RunGuardedAsync(ResetAfterDispose).ConfigureAwait(false);
        // The cancellation sources are disposed last, after both tasks have finished, so no
        // pending Cancel call reaches a disposed source.
        operationCancellation?.Dispose();
        previewCancellation?.Dispose();
        CloseRequested = null;
    }

    private bool CanExtract()
    {
        return !IsBusyValue && IsIdle() && Stage == SyncStage.Idle;
    }

    private bool CanFinish()
    {
        bool canFinish = !IsBusyValue && _session != null && IsIdle();
        if (canFinish)
        {
            SyncStage stage = Stage;
            canFinish = stage == SyncStage.Connected || stage == SyncStage.Failed;
        }
        return canFinish;
    }

    private bool CanReload()
    {
        bool canReload = !IsBusyValue && _session != null && _device.HasValue && IsIdle();
        if (canReload)
        {
            SyncStage stage = Stage;
            canReload = stage is SyncStage.Ready or SyncStage.Completed or SyncStage.CompletedWithWarnings or SyncStage.Failed or SyncStage.Cancelled;
        }
        return canReload;
    }

    private bool IsIdle()
    {
        lock (_stateSync)
        {
            return !_disposed && !_operationRunning;
        }
    }

    /// <summary>
    /// A clock that throws counts as expired. Confirmed at 10:00 means live until 10:30, with the
    /// boundary instant included.
    /// </summary>
    private bool IsConfirmationLive()
    {
        DateTimeOffset now;
        try
        {
            now = _timeProvider.GetUtcNow();
        }
        catch
        {
            return false;
        }
        lock (_stateSync)
        {
            return _isConfirmed && _confirmedUntil.HasValue && now <= _confirmedUntil.Value;
        }
    }

    /// <summary>
    /// Returns null when the clock throws. A null deadline makes IsConfirmationLive false, so
    /// confirmation cannot be granted without a working clock.
    /// </summary>
    private DateTimeOffset? ComputeConfirmationDeadline()
    {
        try
        {
            return _timeProvider.GetUtcNow() + ConfirmationLifetime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The new deadline is read from the clock before locking. It is applied only if the same
    /// device is still confirmed in the same generation.
    /// </summary>
    private void ExtendConfirmation(long generation, Priority device)
    {
        DateTimeOffset? deadline = ComputeConfirmationDeadline();
        lock (_stateSync)
        {
            if (!_disposed && _generation == generation && _isConfirmed && _device == device)
            {
                _confirmedUntil = deadline;
            }
        }
    }

    private void ResetRecordStore()
    {
        try
        {
            _recordStore.Remove(Guid.NewGuid());
        }
        catch
        {
        }
    }

    private void ClearThumbnails()
    {
        foreach (PhotoItemViewModel item in _items)
        {
            item.SetThumbnail(null);
        }
    }

    private Task StartExtractAsync()
    {
        return RunExclusiveAsync(ExtractAsync);
    }

    private Task StartReadPasswordAsync()
    {
        return RunExclusiveAsync(ReadPasswordAsync);
    }

    private Task StartFinishAsync()
    {
        return RunExclusiveAsync(FinishAsync);
    }

    private Task StartReloadAsync()
    {
        return RunExclusiveAsync(LoadPageAsync);
    }

    /// <summary>
    /// Loads catalog entries, photos and albums for the confirmed device. A session-lost error from
    /// any of the three scans resets everything to Idle. The page cache is kept only if all three
    /// scans succeeded and the fingerprint held steady through every await.
    /// </summary>
    private async Task LoadPageAsync(long generation, CancellationToken cancellationToken)
    {
        Priority device;
        lock (_stateSync)
        {
            if (_disposed || _generation != generation || !_device.HasValue)
            {
                return;
            }
            device = _device.Value;
            // Old cached results are dropped before any awaits, so nothing stale survives a load
            // that fails halfway.
            ClearCachedResultsLocked();
        }
        bool fingerprintStable = TryGetFingerprint(generation, device, out CloudRelayWeChatKeyResult fingerprint);

        PageLoadResult<AlbumItem> entries = await _albumQuery.GetItemsAsync(device, cancellationToken).ConfigureAwait(false);
        // The fingerprint is re-verified after each scan. A single mismatch keeps
        // fingerprintStable false for the rest of the load.
        fingerprintStable = fingerprintStable && FingerprintMatches(generation, device, fingerprint);
        cancellationToken.ThrowIfCancellationRequested();
        if (IsSessionLost(entries.Error))
        {
            await ResetAsync(generation, device).ConfigureAwait(false);
            return;
        }

        PageLoadResult<AlbumTrack> photos = await _albumQuery.GetAlbumTracksAsync(device, null, cancellationToken).ConfigureAwait(false);
        fingerprintStable = fingerprintStable && FingerprintMatches(generation, device, fingerprint);
        cancellationToken.ThrowIfCancellationRequested();
        if (IsSessionLost(photos.Error))
        {
            await ResetAsync(generation, device).ConfigureAwait(false);
            return;
        }

        PageLoadResult<Album> albums = await _albumQuery.GetAlbumPhotos(device, cancellationToken).ConfigureAwait(false);
        fingerprintStable = fingerprintStable && FingerprintMatches(generation, device, fingerprint);
        cancellationToken.ThrowIfCancellationRequested();
        if (IsSessionLost(albums.Error))
        {
            await ResetAsync(generation, device).ConfigureAwait(false);
            return;
        }

        // Confirmation is extended only when all three scans returned no error. A partial load
        // still shows its data but does not lengthen the confirmation window.
        bool complete = entries.Error == null && photos.Error == null && albums.Error == null;
        if (complete)
        {
            ExtendConfirmation(generation, device);
        }
        if (!IsCurrent(generation))
        {
            return;
        }
        AlbumTrack[] allPhotos = photos.Items?.ToArray() ?? Array.Empty<AlbumTrack>();
        HashSet<string> keys = allPhotos.Select(BuildKey).ToHashSet(StringComparer.Ordinal);

        await RunOnUiAsync(() =>
        {
            if (!IsCurrent(generation))
            {
                return;
            }
            // Drops selected keys whose photos are no longer present, so the selection count and
            // later exports only refer to photos in this load.
            _selectedKeys.IntersectWith(keys);
            lock (_stateSync)
            {
                // The cache records the generation as its sequence. TryGetCacheSequence later
                // demands that the two still agree.
                _pageCache = fingerprintStable && complete ? new Snapshot(entries, photos, albums, fingerprint, generation) : null;
                _pageCacheSequence = _pageCache != null ? generation : null;
                _pageResult = null;
                _exportResult = null;
                BumpStateRevision();
            }
            _photos = allPhotos;
            _entries = entries.Items?.ToArray() ?? Array.Empty<AlbumItem>();
            _albums = albums.Items?.ToArray() ?? Array.Empty<Album>();
            _exportAllowed = photos.IsComplete;
            _emptyMessage = DescribeScan(photos);
            _statusMessage = photos.Error == null ? UiStrings.ScanReadyStatus() : UiStrings.ScanIncompleteStatus();
            _stage = photos.Scope == SearchScope.Failed ? SyncStage.Failed : SyncStage.Ready;
            // Keeps the current page when it still exists. For example, with page 5 selected and
            // 230 photos loaded, PageCount is 3, so the index becomes 3.
            _pageIndex = Math.Clamp(_pageIndex, 1, PageCount);
            OnPropertyChanged(nameof(Entries));
            OnPropertyChanged(nameof(Albums));
            OnPropertyChanged(nameof(EmptyMessageValue));
            OnPropertyChanged(nameof(StatusMessageValue));
            OnPropertyChanged(nameof(Stage));
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(SelectedCount));
        }, cancellationToken).ConfigureAwait(false);

        // Page items are built only when the scan is usable. A failed scan leaves the previous
        // item list in place.
        if (Stage == SyncStage.Ready)
        {
            await RefreshAsync(generation, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A missing error or code never counts as a lost session.
    /// </summary>
    private static bool IsSessionLost(ErrorInfo error)
    {
        return string.Equals(error?.Code, UiStrings.SessionLostCode(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Handles a session-lost error. The session and handle are detached under the lock, but only
    /// if generation and device still match. They are then released, disconnected and disposed, and
    /// the screen returns to Idle.
    /// </summary>
    private async Task ResetAsync(long generation, Priority device)
    {
        TokenSession session;
        ISessionHandle handle;
        lock (_stateSync)
        {
            if (_disposed || _generation != generation || _device != device)
            {
                return;
            }
            session = _session;
            handle = _sessionHandle;
            _session = null;
            _sessionHandle = null;
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
        }
        session?.Release();
        ResetRecordStore();
        if (handle != null)
        {
            try
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
        try
        {
            await _loader.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
        session?.Dispose();
        await RunGuardedAsync(ResetToIdle).ConfigureAwait(false);
    }

    private void ChangePage(int delta)
    {
        if (IsBusyValue)
        {
            return;
        }
        // Clamped, so a step past either end is ignored and no refresh starts.
        int targetPage = Math.Clamp(PageIndexValue + delta, 1, PageCount);
        if (targetPage != PageIndexValue)
        {
            _ = SetPageAsync(targetPage);
        }
    }

    private async Task SetPageAsync(int pageIndex)
    {
        await RunGuardedAsync(() =>
        {
            _pageIndex = pageIndex;
            OnPropertyChanged(nameof(PageIndexValue));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
        }).ConfigureAwait(false);
        // Page changes run outside the exclusive gate. They use the generation current at this
        // moment and cannot be cancelled by the Cancel command.
        await RefreshAsync(Volatile.Read(ref _generation), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the items for the current page and starts loading their previews. Each refresh gets
    /// a new export id and preview cancellation source. A preview still running for an older page
    /// can therefore neither cancel the new one nor write into its items.
    /// </summary>
    private async Task RefreshAsync(long generation, CancellationToken cancellationToken)
    {
        CancellationTokenSource previewCancellation = new CancellationTokenSource();
        Guid exportId = Guid.NewGuid();
        CancellationTokenSource previous;
        lock (_stateSync)
        {
            previous = _previewCancellation;
            _previewCancellation = previewCancellation;
            _exportId = exportId;
            _pageResult = null;
            BumpStateRevision();
            // Also bumps the selection revision, which bumps the state revision too. Any ticket
            // issued before the refresh becomes stale.
            BumpSelectionRevision();
        }
        // The old preview load is cancelled outside the lock. Its source is disposed only after
        // the new one has been installed.
        CancelQuietly(previous);
        previous?.Dispose();
        _recordStore.Remove(exportId);

        // Page slice: page 3 skips 200 photos and takes up to 100. The last page may hold fewer.
        AlbumTrack[] pagePhotos = _photos.Skip((PageIndexValue - 1) * PageSize).Take(PageSize).ToArray();
        List<PhotoItemViewModel> items = new List<PhotoItemViewModel>(pagePhotos.Length);
        foreach (AlbumTrack photo in pagePhotos)
        {
            PhotoItemViewModel item = new PhotoItemViewModel(photo);
            item.SetSelected(_selectedKeys.Contains(BuildKey(photo)));
            item.SetSelectionHandler(OnItemSelectionChanged);
            items.Add(item);
        }

        await RunOnUiAsync(() =>
        {
            DetachItems();
            _items = items;
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(PageIndexValue));
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoPrevious));
        }, cancellationToken).ConfigureAwait(false);

        Task loadTask = LoadItemsAsync(generation, exportId, items, pagePhotos, previewCancellation.Token);
        // Another refresh may have started while this one awaited the UI, so only the refresh that
        // still owns the export id records its task.
        lock (_stateSync)
        {
            if (_exportId == exportId)
            {
                _previewTask = loadTask;
            }
        }
        // The load task is observed here so that its cancellation or failure is not left
        // unobserved.
        _ = AwaitQuietlyAsync(loadTask);
    }

    /// <summary>
    /// Loads one thumbnail per item from the first media source of its photo. Photos without a
    /// source and failed loads are skipped without stopping the loop.
    /// </summary>
    private async Task LoadItemsAsync(long generation, Guid exportId, IReadOnlyList<PhotoItemViewModel> items, IReadOnlyList<AlbumTrack> photos, CancellationToken cancellationToken)
    {
        for (int i = 0; i < items.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            MediaAssetContract source = photos[i].Sources()?.FirstOrDefault();
            if (source == null)
            {
                continue;
            }
            ResolutionResult<MediaPayload> loaded = await _recordStore.LoadRecordAsync(exportId, source, cancellationToken).ConfigureAwait(false);
            if (!loaded.IsSuccess || loaded.Value == null)
            {
                continue;
            }
            byte[] bytes = loaded.Value.Payload.ToArray();
            OriginAcceptance evidence = loaded.Value.AcceptanceEvidence;
            bool fingerprintKnown = TryGetFingerprint(generation, out CloudRelayWeChatKeyResult fingerprint);
            int index = i;
            try
            {
                await RunOnUiAsync(() =>
                {
                    // The thumbnail is applied only if the generation and export id are unchanged
                    // and the item is still on screen. A later refresh replaces _items, so the
                    // check catches items from a page that is gone.
                    if (!IsCurrent(generation) || _exportId != exportId || !_items.Contains(items[index]))
                    {
                        return;
                    }
                    items[index].SetThumbnail(bytes);
                    // A preview result is recorded only when the evidence is verified and
                    // non-empty. It must also be tied to this export id, match the payload length,
                    // and name the same IDN host as the source location.
                    bool evidenceMatches = evidence != null
                        && evidence.IsVerified
                        && evidence.Length > 0
                        && evidence.ExportId == exportId
                        && evidence.Length == bytes.Length
                        && string.Equals(evidence.Host, source.Location.IdnHost, StringComparison.Ordinal);
                    if (evidenceMatches && fingerprintKnown && FingerprintMatches(generation, fingerprint))
                    {
                        lock (_stateSync)
                        {
                            _pageResult = new PreviewRecord(new LabelPair(items[index].ItemId(), items[index].GroupId()), evidence, fingerprint);
                            BumpStateRevision();
                        }
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The local payload copy is zeroed after the UI step, whether it ran, returned
                // early or threw.
                Array.Clear(bytes);
            }
        }
    }

    private void SelectPage()
    {
        _ = RunGuardedAsync(SelectAllOnPage);
    }

    private void ClearSelection()
    {
        _ = RunGuardedAsync(ClearAll);
    }

    private void OnItemSelectionChanged(PhotoItemViewModel item, bool selected)
    {
        _ = RunGuardedAsync(() =>
        {
            string key = BuildKey(item.GroupId(), item.ItemId());
            if (selected)
            {
                _selectedKeys.Add(key);
            }
            else
            {
                _selectedKeys.Remove(key);
            }
            InvalidateSelection();
            OnPropertyChanged(nameof(SelectedCount));
            RefreshCommands();
        });
    }

    private bool CanExport()
    {
        return !IsBusyValue && IsIdle() && IsExportReady();
    }

    private bool IsExportReady()
    {
        if (Stage != SyncStage.Ready || !IsConfirmationLive() || !_device.HasValue || _session == null || !_exportAllowed)
        {
            return false;
        }
        int count = SelectedCount;
        if (count < 1 || count > PageSize)
        {
            return false;
        }
        return HasValidTarget();
    }

    private bool HasValidTarget()
    {
        if (SourceKind == FlushKind.Zero)
        {
            return !string.IsNullOrEmpty(Run) && Albums.Any(album => string.Equals(album.GetId(), Run, StringComparison.Ordinal));
        }
        return IsValidFilterText(FilterTextValue);
    }

    private Task StartValidateAsync()
    {
        return RunExclusiveAsync(ValidateAsync);
    }

    /// <summary>
    /// Builds the export request and the confirmation prompt from the current selection and target.
    /// It returns false when export is not ready or the selection size falls outside 1 to PageSize.
    /// </summary>
    private bool TryBuildExport(out Section section, out ExportPrompt prompt)
    {
        section = null;
        prompt = null;
        if (!IsExportReady() || !_device.HasValue)
        {
            return false;
        }
        // The selection follows the order of the loaded photos, not the order of clicks. Taking
        // PageSize + 1 is enough to detect an oversized selection without collecting it all.
        LabelPair[] selected = _photos
            .Where(photo => _selectedKeys.Contains(BuildKey(photo)))
            .Select(photo => new LabelPair(photo.ItemId(), photo.GroupId()))
            .Take(PageSize + 1)
            .ToArray();
        if (selected.Length < 1 || selected.Length > PageSize)
        {
            return false;
        }
        string label;
        if (SourceKind == FlushKind.Zero)
        {
            // HasValidTarget has checked that a matching album exists. Single also throws if two
            // albums share the id.
            Album album = Albums.Single(candidate => string.Equals(candidate.GetId(), Run, StringComparison.Ordinal));
            label = string.IsNullOrWhiteSpace(album.Name) ? UiStrings.UntitledAlbum() : album.Name;
        }
        else
        {
            label = FilterTextValue;
        }
        // The second count is the number of distinct group ids among the selected pairs. The flag
        // marks the filter-text target.
        prompt = new ExportPrompt(
            selected.Length,
            selected.Select(pair => pair.Value).Distinct(StringComparer.Ordinal).Count(),
            SourceKind,
            label,
            SourceKind == FlushKind.One);
        // Only the field for the active target kind is set: the album id for Zero, the filter text
        // for One. The other is null.
        section = new Section(
            _device.Value,
            selected,
            new PageLink(SourceKind, SourceKind == FlushKind.Zero ? Run : null, SourceKind == FlushKind.One ? FilterTextValue : null));
        return true;
    }

    /// <summary>
    /// Checks that the session can still be claimed for the section's device before exporting. The
    /// state is read under the lock, and the claim itself is made outside it.
    /// </summary>
    private bool TryClaimSession(long generation, Section section, out string errorCode)
    {
        TokenSession session;
        lock (_stateSync)
        {
            if (_disposed || _generation != generation || !_isConfirmed || !_device.HasValue || _device.Value != section.Root || _session == null)
            {
                errorCode = UiStrings.StaleSessionCode();
                return false;
            }
            session = _session;
        }
        // The claim only proves the session is usable. Its value is disposed at once and holds
        // nothing during the export.
        ResolutionResult<ApiSession> claim = session.Claim(section.Root, true);
        if (!claim.IsSuccess || claim.Value == null)
        {
            errorCode = claim.Error?.Code ?? UiStrings.StaleSessionCode();
            lock (_stateSync)
            {
                // A refused claim ends the confirmation, but only if the session has not been
                // replaced in the meantime. A newer session keeps its own confirmation.
                if (ReferenceEquals(_session, session))
                {
                    _isConfirmed = false;
                    _confirmedUntil = null;
                }
            }
            return false;
        }
        claim.Value.Dispose();
        errorCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Maps the result kind to a stage and a status. Zero means completed; One and Four complete
    /// with warnings, each with its own status; Three means cancelled; anything else is a failure.
    /// </summary>
    private Task ApplyExportResultAsync(BatchRequest result, long generation, CancellationToken cancellationToken)
    {
        SyncStage stage;
        switch (result.GetConnection())
        {
            case ExportResultKind.Zero:
                stage = SyncStage.Completed;
                break;
            case ExportResultKind.One:
            case ExportResultKind.Four:
                stage = SyncStage.CompletedWithWarnings;
                break;
            case ExportResultKind.Three:
                stage = SyncStage.Cancelled;
                break;
            default:
                stage = SyncStage.Failed;
                break;
        }
        string status;
        switch (result.GetConnection())
        {
            case ExportResultKind.Zero:
                status = UiStrings.ExportCompletedStatus();
                break;
            case ExportResultKind.One:
                status = UiStrings.ExportPartialStatus();
                break;
            case ExportResultKind.Four:
                status = UiStrings.ExportWarningStatus();
                break;
            case ExportResultKind.Three:
                status = UiStrings.ExportCancelledStatus();
                break;
            default:
                status = UiStrings.ExportFailedStatus();
                break;
        }
        return SetStatusAsync(stage, status, DescribeBatches(result), generation, cancellationToken);
    }

    private Task StartCancelAsync()
    {
        return RunExclusiveAsync(CancelAsync);
    }

    /// <summary>
    /// Disconnects and returns to an empty screen. The preview load is cancelled and awaited before
    /// the disconnect, so no thumbnail arrives after the content is cleared.
    /// </summary>
    private async Task CancelAsync(long generation, CancellationToken cancellationToken)
    {
        TokenSession session;
        Task previewTask;
        CancellationTokenSource previewCancellation;
        lock (_stateSync)
        {
            if (_disposed || _generation != generation)
            {
                return;
            }
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
            session = _session;
            previewTask = _previewTask;
            previewCancellation = _previewCancellation;
        }
        session?.Release();
        ResetRecordStore();
        CancelQuietly(previewCancellation);
        await RunGuardedAsync(ClearThumbnails).ConfigureAwait(false);
        await AwaitQuietlyAsync(previewTask).ConfigureAwait(false);
        string failureCode = null;
        try
        {
            // Uses the operation token, so the Cancel command can interrupt a slow disconnect.
            // That ends in Cancelled instead of Failed.
            await _loader.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            failureCode = UiStrings.CancelledCode();
        }
        catch
        {
            failureCode = UiStrings.DisconnectFailedCode();
        }
        await DisposeSessionHandleAsync().ConfigureAwait(false);
        lock (_stateSync)
        {
            // The field is cleared only if it still holds the session captured above, so a session
            // installed meanwhile is left alone.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
            }
        }
        session?.Dispose();
        await RunGuardedAsync(() =>
        {
            ResetContent();
            // Stage mapping: cancelled goes to Cancelled, a clean disconnect to Idle, any other
            // disconnect error to Failed.
            bool cancelled = cancellationToken.IsCancellationRequested || failureCode == UiStrings.CancelledCode();
            _stage = cancelled ? SyncStage.Cancelled : (failureCode == null ? SyncStage.Idle : SyncStage.Failed);
            _statusMessage = cancelled
                ? UiStrings.DisconnectCancelledStatus()
                : (failureCode == null ? UiStrings.DisconnectedStatus() : UiStrings.DisconnectFailedStatus());
            _emptyMessage = UiStrings.NoContentMessage();
            OnPropertyChanged(nameof(Stage));
            OnPropertyChanged(nameof(StatusMessageValue));
            OnPropertyChanged(nameof(EmptyMessageValue));
            RefreshCommands();
        }).ConfigureAwait(false);
    }

    private void CancelOperation()
    {
        CancellationTokenSource operationCancellation;
        lock (_stateSync)
        {
            operationCancellation = _operationCancellation;
        }
        CancelQuietly(operationCancellation);
    }

    private void Close()
    {
        if (!IsBusyValue && IsIdle())
        {
            ReleaseSession();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Starts at most one exclusive operation at a time. A request made while another is running,
    /// or after disposal, gets a completed task and is dropped, not queued.
    /// </summary>
    private Task RunExclusiveAsync(Func<long, CancellationToken, Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation, nameof(operation));
        TaskCompletionSource<bool> completion;
        CancellationToken cancellationToken;
        long generation;
        lock (_stateSync)
        {
            if (_disposed || _operationRunning)
            {
                return Task.CompletedTask;
            }
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // The previous source belongs to an operation that has already finished, because
            // _operationRunning was false, so it can be disposed here.
            _operationCancellation?.Dispose();
            _operationCancellation = cancellation;
            // Taking a new generation makes every pending continuation of earlier work fail its
            // IsCurrent check and drop its result.
            generation = Interlocked.Increment(ref _generation);
            cancellationToken = cancellation.Token;
            _operationRunning = true;
            // Continuations run asynchronously, so callers awaiting the command are not resumed
            // inline on whatever thread finishes the operation.
            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _operationTask = completion.Task;
        }
        _ = TrackedRunAsync(operation, generation, cancellationToken, completion);
        return completion.Task;
    }

    private async Task TrackedRunAsync(Func<long, CancellationToken, Task> operation, long generation, CancellationToken cancellationToken, TaskCompletionSource<bool> completion)
    {
        try
        {
            await RunWithRetryAsync(operation, generation, cancellationToken).ConfigureAwait(false);
            completion.TrySetResult(true);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Marks the view busy, runs the operation and turns its outcome into a stage. Cancellation and
    /// failure also clear cached results, but only for the generation that was running.
    /// </summary>
    private async Task RunWithRetryAsync(Func<long, CancellationToken, Task> operation, long generation, CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                await RunOnUiAsync(() =>
                {
                    _isBusy = true;
                    OnPropertyChanged(nameof(IsBusyValue));
                    RefreshCommands();
                }, cancellationToken).ConfigureAwait(false);
                await operation(generation, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                InvalidateResults(generation);
                await RunGuardedAsync(() =>
                {
                    if (IsCurrent(generation))
                    {
                        _stage = SyncStage.Cancelled;
                        _statusMessage = UiStrings.OperationCancelledStatus();
                        OnPropertyChanged(nameof(Stage));
                        OnPropertyChanged(nameof(StatusMessageValue));
                    }
                }).ConfigureAwait(false);
            }
            catch
            {
                InvalidateResults(generation);
                await RunGuardedAsync(() =>
                {
                    if (IsCurrent(generation))
                    {
                        _stage = SyncStage.Failed;
                        _statusMessage = UiStrings.OperationFailedStatus();
                        OnPropertyChanged(nameof(Stage));
                        OnPropertyChanged(nameof(StatusMessageValue));
                    }
                }).ConfigureAwait(false);
            }
        }
        finally
        {
            await RunGuardedAsync(() =>
            {
                // Busy state is cleared on the UI thread only while this operation is still
                // current. A newer generation owns the busy flag and its own command refresh.
                if (IsCurrent(generation))
                {
                    lock (_stateSync)
                    {
                        _operationRunning = false;
                    }
                    _isBusy = false;
                    OnPropertyChanged(nameof(IsBusyValue));
                    RefreshCommands();
                }
            }).ConfigureAwait(false);
            // Cleared again outside the UI callback. The flag still drops when the generation has
            // moved on or when the UI runner failed and RunGuardedAsync swallowed the error.
            lock (_stateSync)
            {
                _operationRunning = false;
            }
        }
    }

    private void InvalidateResults(long generation)
    {
        lock (_stateSync)
        {
            if (!_disposed && _generation == generation)
            {
                ClearCachedResultsLocked();
            }
        }
    }

    /// <summary>
    /// Skipped when the generation is stale, so a superseded operation cannot overwrite the status
    /// of a newer one.
    /// </summary>
    private Task SetStatusAsync(SyncStage stage, string status, string emptyMessage, long generation, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(() =>
        {
            if (!IsCurrent(generation))
            {
                return;
            }
            _stage = stage;
            _statusMessage = status;
            _emptyMessage = emptyMessage;
            OnPropertyChanged(nameof(Stage));
            OnPropertyChanged(nameof(StatusMessageValue));
            OnPropertyChanged(nameof(EmptyMessageValue));
            RefreshCommands();
        }, cancellationToken);
    }

    private Task RunOnUiAsync(Action action, CancellationToken cancellationToken)
    {
        return _uiRunner.RunAsync(action, cancellationToken);
    }

    /// <summary>
    /// Exceptions from the UI runner are swallowed, so cleanup paths that use this helper always
    /// keep going.
    /// </summary>
    private async Task RunGuardedAsync(Action action)
    {
        try
        {
            await _uiRunner.RunAsync(action, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The generation is read with Volatile because callers run on both the UI thread and
    /// thread-pool continuations.
    /// </summary>
    private bool IsCurrent(long generation)
    {
        return !_disposed && Volatile.Read(ref _generation) == generation;
    }

    /// <summary>
    /// Issues a ticket only when confirmation is live, no operation is running, a fingerprint is
    /// recorded and a page cache is valid. The ticket captures both revisions, the generation and
    /// the cache sequence. A later change to any of these makes IsTicketCurrent and TryCommit
    /// reject it.
    /// </summary>
    internal bool TryGetTicket(out SessionTicket ticket)
    {
        ticket = default(SessionTicket);
        if (!IsConfirmationLive())
        {
            return false;
        }
        Priority device;
        long generation;
        long sequence;
        lock (_stateSync)
        {
            if (_disposed || _operationRunning || _isBusy || !_isConfirmed || !_device.HasValue || _session == null || !_deviceFingerprint.HasValue || !TryGetCacheSequence(out sequence))
            {
                return false;
            }
            device = _device.Value;
            generation = _generation;
        }
        if (!TryGetFingerprint(generation, device, out CloudRelayWeChatKeyResult fingerprint))
        {
            return false;
        }
        // Second pass after the unlocked Verify. Everything read in the first pass must be
        // unchanged, including the cache sequence, or the ticket would describe state that has
        // already moved on.
        lock (_stateSync)
        {
            if (_disposed || _operationRunning || _isBusy || _generation != generation || _device != device || _deviceFingerprint != fingerprint || !TryGetCacheSequence(out long currentSequence) || currentSequence != sequence)
            {
                return false;
            }
            ticket = new SessionTicket(fingerprint, _stateRevision, _selectionRevision, generation, sequence);
            return true;
        }
    }

    internal bool IsTicketCurrent(SessionTicket ticket)
    {
        return TryGetTicket(out SessionTicket current) && current == ticket;
    }

    internal bool IsSelectionCurrent(SessionTicket ticket)
    {
        lock (_stateSync)
        {
            return _selectionRevision == ticket.SelectionRevision();
        }
    }

    /// <summary>
    /// Runs the caller's commit only if the ticket still describes the current state. The whole
    /// check and the commit run while _stateSync is held, so nothing can change in between. The
    /// commit delegate therefore must not wait on work that needs this lock on another thread.
    /// </summary>
    internal bool TryCommit(SessionTicket ticket, bool selectionOnly, Func<bool> commit)
    {
        ArgumentNullException.ThrowIfNull(commit, nameof(commit));
        lock (_stateSync)
        {
            if (_selectionRevision != ticket.SelectionRevision())
            {
                return false;
            }
            if (selectionOnly)
            {
                // A selection-only commit needs just an unchanged selection revision. Generation,
                // state revision, fingerprint and cache are not checked on this path.
                return commit();
            }
            if (_disposed || _operationRunning || _isBusy || !_isConfirmed || _session == null || !_device.HasValue || _generation != ticket.Generation() || _stateRevision != ticket.StateRevision())
            {
                return false;
            }
            if (_deviceFingerprint != ticket.Fingerprint())
            {
                return false;
            }
            if (_device.Value.ServerAccountId != ticket.Fingerprint().ServerAccountId || _device.Value.SiteAccountId != ticket.Fingerprint().SiteAccountId)
            {
                return false;
            }
            if (!TryGetCacheSequence(out long sequence) || sequence != ticket.Sequence())
            {
                return false;
            }
            // The session is verified again while the lock is still held. The device must still
            // resolve to the ticket's fingerprint at the moment of committing, not only when the
            // ticket was issued.
            ResolutionResult<CloudRelayWeChatKeyResult> verified = _session.Verify(_device.Value);
            return verified.IsSuccess && verified.Value == ticket.Fingerprint() && commit();
        }
    }

    /// <summary>
    /// Reads several fields without taking the lock, so every caller must already hold _stateSync.
    /// The cache counts only in Ready or Completed. It must also have been stored with the recorded
    /// sequence and belong to the current device fingerprint.
    /// </summary>
    private bool TryGetCacheSequence(out long sequence)
    {
        sequence = 0L;
        SyncStage stage = _stage;
        bool cacheStage = stage == SyncStage.Ready || stage == SyncStage.Completed;
        if (cacheStage && _pageCacheSequence.HasValue && _pageCache != null && _pageCache.Sequence == _pageCacheSequence.Value && _pageCache.Owner == _deviceFingerprint)
        {
            sequence = _pageCacheSequence.Value;
            // The sequence is the generation of the load that filled the cache. Generations start
            // at 0 and every exclusive operation increments the counter first, so a real cache
            // always has a sequence of 1 or more.
            return sequence > 0L;
        }
        return false;
    }

    private bool TryGetFingerprint(long generation, out CloudRelayWeChatKeyResult fingerprint)
    {
        Priority device;
        lock (_stateSync)
        {
            if (!_device.HasValue)
            {
                fingerprint = default(CloudRelayWeChatKeyResult);
                return false;
            }
            device = _device.Value;
        }
        return TryGetFingerprint(generation, device, out fingerprint);
    }

    private bool FingerprintMatches(long generation, CloudRelayWeChatKeyResult fingerprint)
    {
        return TryGetFingerprint(generation, out CloudRelayWeChatKeyResult current) && current == fingerprint;
    }

    private bool FingerprintMatches(long generation, Priority device, CloudRelayWeChatKeyResult fingerprint)
    {
        return TryGetFingerprint(generation, device, out CloudRelayWeChatKeyResult current) && current == fingerprint;
    }

    /// <summary>
    /// Confirms that the session still reports the same fingerprint for the device. Verify runs
    /// outside the lock, so the state is read once before the call and checked again after it. The
    /// result counts only if the generation, the session instance, the device and the stored
    /// fingerprint were all unchanged across the call.
    /// </summary>
    private bool TryGetFingerprint(long generation, Priority device, out CloudRelayWeChatKeyResult fingerprint)
    {
        fingerprint = default(CloudRelayWeChatKeyResult);
        TokenSession session;
        CloudRelayWeChatKeyResult? expected;
        lock (_stateSync)
        {
            if (_disposed || _generation != generation || !_isConfirmed || _device != device || _session == null || !_deviceFingerprint.HasValue)
            {
                return false;
            }
            session = _session;
            expected = _deviceFingerprint;
        }
        ResolutionResult<CloudRelayWeChatKeyResult> verified = session.Verify(device);
        if (!verified.IsSuccess)
        {
            return false;
        }
        CloudRelayWeChatKeyResult current = verified.Value;
        if (current != expected.Value)
        {
            return false;
        }
        lock (_stateSync)
        {
            // Re-checks after Verify. A session swapped in by a concurrent connect or reset is
            // compared by reference, so it cannot vouch for a fingerprint captured from the
            // session it replaced.
            if (_disposed || _generation != generation || !ReferenceEquals(_session, session) || _device != device || _deviceFingerprint != current)
            {
                return false;
            }
            fingerprint = current;
            return true;
        }
    }

    private async ValueTask DisposeSessionHandleAsync()
    {
        ISessionHandle handle = Interlocked.Exchange(ref _sessionHandle, null);
        if (handle == null)
        {
            return;
        }
        try
        {
            await handle.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private void ClearConfirmationLocked()
    {
        _device = null;
        _deviceFingerprint = null;
        _isConfirmed = false;
        _confirmedUntil = null;
        BumpStateRevision();
    }

    private void ClearCachedResultsLocked()
    {
        _pageCache = null;
        _pageResult = null;
        _exportResult = null;
        _pageCacheSequence = null;
        BumpStateRevision();
    }

    private void BumpStateRevision()
    {
        _stateRevision++;
    }

    /// <summary>
    /// A selection change also bumps the state revision, so it invalidates full tickets as well as
    /// selection-only ones.
    /// </summary>
    private void BumpSelectionRevision()
    {
        BumpStateRevision();
        _selectionRevision++;
    }

    private void InvalidateSelection()
    {
        lock (_stateSync)
        {
            BumpSelectionRevision();
        }
    }

    /// <summary>
    /// The album id and filter text are reset through their fields, so the setters' selection
    /// invalidation does not run. ClearConfirmationLocked still bumps the state revision.
    /// </summary>
    private void ResetContent()
    {
        DetachItems();
        _photos = Array.Empty<AlbumTrack>();
        _entries = Array.Empty<AlbumItem>();
        _albums = Array.Empty<Album>();
        _selectedKeys.Clear();
        _pageIndex = 1;
        _exportAllowed = false;
        _selectedAlbumId = null;
        _filterText = string.Empty;
        lock (_stateSync)
        {
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
        }
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(Entries));
        OnPropertyChanged(nameof(Albums));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(PageIndexValue));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(Run));
        OnPropertyChanged(nameof(FilterTextValue));
    }

    private void DetachItems()
    {
        foreach (PhotoItemViewModel item in _items)
        {
            item.Detach();
        }
        _items = Array.Empty<PhotoItemViewModel>();
    }

    /// <summary>
    /// WPF requeries every command's CanExecute. The paging flags are raised separately because
    /// they feed bindings directly.
    /// </summary>
    private void RefreshCommands()
    {
        CommandManager.InvalidateRequerySuggested();
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoPrevious));
    }

    private static string BuildKey(AlbumTrack photo)
    {
        return BuildKey(photo.GroupId(), photo.ItemId());
    }

    /// <summary>
    /// Selection keys join the group id and item id with a separator and are compared ordinally.
    /// </summary>
    private static string BuildKey(string groupId, string itemId)
    {
        return string.Concat(groupId, UiStrings.KeySeparator(), itemId);
    }

    /// <summary>
    /// The stored record gets its own arrays and property dictionaries. Later changes to the
    /// section or batch result passed in cannot alter it. The copied dictionaries compare keys
    /// ordinally.
    /// </summary>
    private static ExportRecord CreateExportRecord(Section section, BatchRequest result, CloudRelayWeChatKeyResult fingerprint)
    {
        Section sectionCopy = new Section(
            section.Root,
            section.Items.Select(pair => new LabelPair(pair.Key, pair.Value)).ToArray(),
            new PageLink(section.Link.Page, section.Link.Title, section.Link.Url));
        PageLayout[] batches = result.Batches
            .Select(batch => new PageLayout(
                batch.PageNumber,
                batch.PageSize,
                batch.Title,
                batch.Tags.ToArray(),
                batch.Rows,
                batch.Columns,
                batch.Layout,
                batch.Mode,
                new Dictionary<string, RetryPolicy>(batch.Properties, StringComparer.Ordinal)))
            .ToArray();
        BatchRequest resultCopy = result with { Batches = batches };
        return new ExportRecord(sectionCopy, resultCopy, fingerprint);
    }

    /// <summary>
    /// Accepts 1 to 30 Unicode scalar values, not UTF-16 chars. For example, 30 characters outside
    /// the BMP take 60 chars and pass, while 31 of them fail.
    /// </summary>
    private static bool IsValidFilterText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        int count = 0;
        ReadOnlySpan<char> remaining = text.AsSpan();
        while (!remaining.IsEmpty)
        {
            // An unpaired surrogate makes DecodeFromUtf16 report invalid data, so malformed UTF-16
            // is rejected instead of counted.
            if (Rune.DecodeFromUtf16(remaining, out Rune rune, out int consumed) != OperationStatus.Done || consumed <= 0)
            {
                return false;
            }
            // Control characters are rejected. The counter stops the scan as soon as the 31st
            // scalar value is seen.
            if (Rune.IsControl(rune) || ++count > 30)
            {
                return false;
            }
            remaining = remaining.Slice(consumed);
        }
        return count >= 1;
    }

    private static string DescribeScan(PageLoadResult<AlbumTrack> result)
    {
        switch (result.Scope)
        {
            case SearchScope.Complete:
                return UiStrings.ScanCompleteMessage();
            case SearchScope.Partial:
                // Partial and limited scans report how many photos were returned.
                return $"{UiStrings.ScanPartialPrefix()}{result.Items.Count}{UiStrings.ScanCountSuffix()}";
            case SearchScope.Limited:
                return $"{UiStrings.ScanLimitedPrefix()}{result.Items.Count}{UiStrings.ScanCountSuffix()}";
            case SearchScope.Empty:
                return UiStrings.ScanEmptyMessage();
            case SearchScope.Denied:
                return UiStrings.ScanDeniedMessage();
            case SearchScope.Unavailable:
                return UiStrings.ScanUnavailableMessage();
            default:
                return UiStrings.ScanFailedMessage();
        }
    }

    private static string DescribeBatches(BatchRequest result)
    {
        // Counts the batches with layout Three or Four and tallies each retry policy across all
        // batch properties.
        int flaggedBatches = result.Batches.Count(batch => batch.Layout is SinkKind.Three or SinkKind.Four);
        int zeroCount = result.Batches.Sum(batch => batch.Properties.Values.Count(policy => policy == RetryPolicy.Zero));
        int oneCount = result.Batches.Sum(batch => batch.Properties.Values.Count(policy => policy == RetryPolicy.One));
        int twoCount = result.Batches.Sum(batch => batch.Properties.Values.Count(policy => policy == RetryPolicy.Two));
        return $"{UiStrings.BatchSummaryLead()}{flaggedBatches}{UiStrings.BatchSummaryFirstSeparator()}{zeroCount}{UiStrings.BatchSummarySecondSeparator()}{oneCount}{UiStrings.BatchSummaryThirdSeparator()}{twoCount}";
    }

    private static string DescribeConnectError(string code)
    {
        if (code == UiStrings.ConnectFailureCode1())
        {
            return UiStrings.ConnectFailureMessage1();
        }
        if (code == UiStrings.PasswordRequiredCode())
        {
            return UiStrings.PasswordRequiredMessage();
        }
        if (code == UiStrings.ConnectFailureCode2())
        {
            return UiStrings.ConnectFailureMessage2();
        }
        if (code == UiStrings.ConnectFailureCode3() || code == UiStrings.ConnectFailureCode4())
        {
            return UiStrings.ConnectFailureMessage3();
        }
        if (code == UiStrings.HostFailureCode())
        {
            return UiStrings.HostFailureMessage();
        }
        if (code == UiStrings.CancelledCode())
        {
            return UiStrings.ConnectCancelledMessage();
        }
        return UiStrings.ConnectFailedMessage();
    }

    private static string DescribeOpenError(string code)
    {
        if (code == UiStrings.StaleSessionCode())
        {
            return UiStrings.SessionExpiredMessage();
        }
        if (code == UiStrings.CancelledCode())
        {
            return UiStrings.OpenCancelledMessage();
        }
        return UiStrings.OpenFailedMessage();
    }

    private static string DescribeClaimError(string code)
    {
        if (code == UiStrings.ClaimConflictCode())
        {
            return UiStrings.ClaimConflictMessage();
        }
        if (code == UiStrings.ClaimDeniedCode())
        {
            return UiStrings.ClaimDeniedMessage();
        }
        return UiStrings.SessionExpiredMessage();
    }

    /// <summary>
    /// Every exception from Cancel is swallowed, including ObjectDisposedException for a source
    /// already disposed.
    /// </summary>
    private static void CancelQuietly(CancellationTokenSource cancellation)
    {
        if (cancellation == null)
        {
            return;
        }
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (AggregateException)
        {
        }
        catch (Exception)
        {
        }
    }

    private static async Task AwaitQuietlyAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private bool CanDisconnect()
    {
        return !IsBusyValue && IsIdle();
    }

    private bool CanReadPassword()
    {
        return !IsBusyValue && Stage == SyncStage.Idle;
    }

    private void GoToNextPage()
    {
        ChangePage(1);
    }

    private bool CanGoToNextPage()
    {
        return CanGoNext;
    }

    private void GoToPreviousPage()
    {
        ChangePage(-1);
    }

    private bool CanGoToPreviousPage()
    {
        return CanGoPrevious;
    }

    private bool HasItems()
    {
        return !IsBusyValue && Items.Count > 0;
    }

    private bool HasSelection()
    {
        return !IsBusyValue && SelectedCount > 0;
    }

    private bool CanCancel()
    {
        return IsBusyValue;
    }

    private bool CanClose()
    {
        return !IsBusyValue && IsIdle();
    }

    private void ResetAfterDispose()
    {
        DetachItems();
        _photos = Array.Empty<AlbumTrack>();
        _entries = Array.Empty<AlbumItem>();
        _albums = Array.Empty<Album>();
        _selectedKeys.Clear();
        _device = null;
        _isBusy = false;
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(Entries));
        OnPropertyChanged(nameof(Albums));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsBusyValue));
    }

    /// <summary>
    /// Connects to the backup and installs the resulting session. Confirmation and caches are
    /// cleared first, so a failed attempt never leaves the previous device marked as confirmed.
    /// </summary>
    private async Task ExtractAsync(long generation, CancellationToken cancellationToken)
    {
        lock (_stateSync)
        {
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
        }
        Guid attemptId = Guid.NewGuid();
        // The stored password is preferred. Otherwise the export directory path is passed as the
        // token.
        string token = _token ?? DataPaths.GetExportDirectory();
        await SetStatusAsync(SyncStage.Idle, UiStrings.ConnectingStatus(), UiStrings.NoContentMessage(), generation, cancellationToken).ConfigureAwait(false);

        FlaggedRecord result = await _loader.ConnectAsync(token, attemptId, cancellationToken).ConfigureAwait(false);
        // The user is asked for a password only when the first attempt failed with the
        // password-required code. Both attempts share one attempt id.
        if (!result.IsEnabled() && string.Equals(result.GetLabel(), UiStrings.PasswordRequiredCode(), StringComparison.Ordinal))
        {
            string password = await _tokenRequester.RequestTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(password))
            {
                await SetStatusAsync(SyncStage.Idle, UiStrings.PasswordMissingStatus(), UiStrings.NoContentMessage(), generation, cancellationToken).ConfigureAwait(false);
                return;
            }
            result = await _loader.ConnectAsync(password, attemptId, cancellationToken).ConfigureAwait(false);
            // The password is kept for later runs only after it has produced a working connection.
            if (result.IsEnabled())
            {
                _token = password;
            }
        }

        // A failed result may still carry a session, so it is released and disposed before the
        // error is reported.
        if (!result.IsEnabled() || result.GetTarget() == null)
        {
            result.GetTarget()?.Release();
            result.GetTarget()?.Dispose();
            await SetStatusAsync(SyncStage.Idle, DescribeConnectError(result.GetLabel()), UiStrings.NoContentMessage(), generation, cancellationToken).ConfigureAwait(false);
            return;
        }

        TokenSession session = result.GetTarget();
        ISessionHandle handle = null;
        try
        {
            if (_windowProvider != null)
            {
                handle = _windowProvider.GetWindow(session);
            }
        }
        catch
        {
            session.Release();
            session.Dispose();
            await _loader.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            await SetStatusAsync(SyncStage.Failed, UiStrings.HostFailureMessage(), UiStrings.NoContentMessage(), generation, cancellationToken).ConfigureAwait(false);
            return;
        }

        TokenSession previousSession = null;
        ISessionHandle previousHandle = null;
        bool current;
        // The new session and handle are installed only if this generation is still current. When
        // a handle exists, the album query and step runner come from it from now on.
        lock (_stateSync)
        {
            current = !_disposed && _generation == generation;
            if (current)
            {
                previousSession = _session;
                previousHandle = _sessionHandle;
                ClearConfirmationLocked();
                ClearCachedResultsLocked();
                _session = session;
                _sessionHandle = handle;
                if (handle != null)
                {
                    _albumQuery = handle.GetSessionInfo();
                    _stepRunner = handle.GetSessionState();
                }
            }
        }
        // A generation that went stale during the connect disposes the session it just created,
        // not the one in use.
        if (!current)
        {
            if (handle != null)
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }
            session.Release();
            session.Dispose();
            return;
        }
        // The replaced handle and session are disposed outside the lock, after the new ones are
        // live.
        if (previousHandle != null)
        {
            await previousHandle.DisposeAsync().ConfigureAwait(false);
        }
        previousSession?.Release();
        previousSession?.Dispose();
        await SetStatusAsync(SyncStage.Connected, UiStrings.ConnectedStatus(), UiStrings.NoContentMessage(), generation, cancellationToken).ConfigureAwait(false);
    }

    private async Task ReadPasswordAsync(long generation, CancellationToken cancellationToken)
    {
        string token = await _tokenRequester.RequestTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        _token = token;
        lock (_stateSync)
        {
            ClearConfirmationLocked();
            ClearCachedResultsLocked();
        }
        await SetStatusAsync(SyncStage.Idle, UiStrings.PasswordStoredStatus(), UiStrings.NoContentMessage(), generation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the connected session, verifies the device and records it as confirmed with a fresh
    /// deadline, then loads the first data. The confirmed state is written only if the generation
    /// is unchanged.
    /// </summary>
    private async Task FinishAsync(long generation, CancellationToken cancellationToken)
    {
        TokenSession session = _session;
        if (session == null)
        {
            return;
        }
        await SetStatusAsync(SyncStage.Connected, UiStrings.OpeningStatus(), EmptyMessageValue, generation, cancellationToken).ConfigureAwait(false);
        NullableFlaggedRecord opened = await _loader.OpenAsync(session, cancellationToken).ConfigureAwait(false);
        if (!opened.IsEnabled() || !opened.GetLevel().HasValue)
        {
            await SetStatusAsync(SyncStage.Failed, DescribeOpenError(opened.GetLabel()), EmptyMessageValue, generation, cancellationToken).ConfigureAwait(false);
            return;
        }
        ResolutionResult<CloudRelayWeChatKeyResult> verified = session.Verify(opened.GetLevel().Value);
        if (!verified.IsSuccess)
        {
            await SetStatusAsync(SyncStage.Failed, DescribeOpenError(verified.Error?.Code), EmptyMessageValue, generation, cancellationToken).ConfigureAwait(false);
            return;
        }
        CloudRelayWeChatKeyResult fingerprint = verified.Value;
        lock (_stateSync)
        {
            if (_disposed || _generation != generation)
            {
                return;
            }
            ClearCachedResultsLocked();
            _device = opened.GetLevel().Value;
            _deviceFingerprint = fingerprint;
            _isConfirmed = true;
            _confirmedUntil = ComputeConfirmationDeadline();
        }
        await LoadPageAsync(generation, cancellationToken).ConfigureAwait(false);
    }

    private void ResetToIdle()
    {
        ResetContent();
        _stage = SyncStage.Idle;
        _statusMessage = UiStrings.SessionResetStatus();
        _emptyMessage = UiStrings.NoContentMessage();
        OnPropertyChanged(nameof(Stage));
        OnPropertyChanged(nameof(StatusMessageValue));
        OnPropertyChanged(nameof(EmptyMessageValue));
        RefreshCommands();
    }

    /// <summary>
    /// Only the items of the current page are touched.
    /// </summary>
    private void SelectAllOnPage()
    {
        foreach (PhotoItemViewModel item in Items)
        {
            item.SetSelected(true);
        }
    }

    /// <summary>
    /// Clears keys on every page, not only those of the visible items.
    /// </summary>
    private void ClearAll()
    {
        _selectedKeys.Clear();
        foreach (PhotoItemViewModel item in Items)
        {
            item.SetSelected(false);
        }
        OnPropertyChanged(nameof(SelectedCount));
        RefreshCommands();
    }

    /// <summary>
    /// Export flow: build the request, ask the user, mark Exporting, claim the session, then run
    /// the step. Declining returns to Ready without touching the session.
    /// </summary>
    private async Task ValidateAsync(long generation, CancellationToken cancellationToken)
    {
        if (!TryBuildExport(out Section section, out ExportPrompt prompt))
        {
            return;
        }
        if (!await _confirmationLoader.LoadAsync(prompt, cancellationToken).ConfigureAwait(false))
        {
            await SetStatusAsync(SyncStage.Ready, UiStrings.ExportDeclinedStatus(), EmptyMessageValue, generation, cancellationToken).ConfigureAwait(false);
            return;
        }
        await SetStatusAsync(SyncStage.Exporting, UiStrings.ExportingStatus(), EmptyMessageValue, generation, cancellationToken).ConfigureAwait(false);
        if (!TryClaimSession(generation, section, out string errorCode))
        {
            await SetStatusAsync(SyncStage.Failed, DescribeClaimError(errorCode), EmptyMessageValue, generation, cancellationToken).ConfigureAwait(false);
            return;
        }
        // The fingerprint is taken before RunStep and checked again after it. The export record is
        // stored only if the device identity held for the whole run.
        bool fingerprintKnown = TryGetFingerprint(generation, section.Root, out CloudRelayWeChatKeyResult fingerprint);
        BatchRequest result = await _stepRunner.RunStep(section, cancellationToken).ConfigureAwait(false);
        fingerprintKnown = fingerprintKnown && FingerprintMatches(generation, section.Root, fingerprint);
        lock (_stateSync)
        {
            if (!_disposed && _generation == generation)
            {
                _exportResult = fingerprintKnown ? CreateExportRecord(section, result, fingerprint) : null;
                BumpStateRevision();
            }
        }
        // Only the completed and partially completed result kinds extend the confirmation. Other
        // outcomes leave the deadline as it was.
        if (result.GetConnection() is ExportResultKind.Zero or ExportResultKind.One)
        {
            ExtendConfirmation(generation, section.Root);
        }
        await ApplyExportResultAsync(result, generation, cancellationToken).ConfigureAwait(false);
    }
}
