using System.ComponentModel;
using System.Windows;
using Acceptance;
using AdbBackup;
using App.DiskPhotos;
using App.Records;
using WeChatDecrypt.Desktop.ViewModels;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// Hosts the QZone photo view model that the attach handler builds for this window's content host.
/// Opened from the module card (App) or for one report request (QzonePhotoWindowLauncher), whose
/// pending result ends when the window closes.
/// </summary>
internal partial class QzonePhotoRecoveryWindow : Window, IQzonePhotoWindow
{
    private readonly ExtractionViewModel _viewModel;
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<ResolutionResult<RecoveryReport>>? _pendingResult;
    private QzonePhotoWindowCloseReason _closeReason = QzonePhotoWindowCloseReason.UserClose;

    internal QzonePhotoRecoveryWindow(WindowAttachHandler attachHandler)
    {
        InitializeComponent();
        _viewModel = attachHandler(ContentHost);
        DataContext = _viewModel;
        // Albums and recycle-bin entries hold their names and ids in internal members, which a
        // binding can't read: their lists are filled here whenever the view model replaces them.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        ShowAlbumsAndEntries();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ExtractionViewModel.Albums) or nameof(ExtractionViewModel.Entries))
            ShowAlbumsAndEntries();
    }

    private void ShowAlbumsAndEntries()
    {
        AlbumList.ItemsSource = _viewModel.Albums.Select(album => album.Name).ToArray();
        EntryList.ItemsSource = _viewModel.Entries.Select(entry => entry.GroupId() + " / " + entry.ItemId()).ToArray();
    }

    // The chosen album's id is the view model's album choice (Run).
    private void AlbumList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (AlbumList.SelectedIndex >= 0 && AlbumList.SelectedIndex < _viewModel.Albums.Count)
            _viewModel.Run = _viewModel.Albums[AlbumList.SelectedIndex].GetId();
    }

    internal QzonePhotoRecoveryWindow(
        WindowAttachHandler attachHandler,
        RecoverySession session,
        IPathResolver pathResolver,
        BinaryIdentity identity,
        Func<CancellationToken, Task<RecoverySnapshot>> snapshotProvider,
        TaskCompletionSource<ResolutionResult<RecoveryReport>> pendingResult)
        : this(attachHandler)
    {
        Session = session;
        PathResolver = pathResolver;
        Identity = identity;
        SnapshotProvider = snapshotProvider;
        _pendingResult = pendingResult;
    }

    public event EventHandler<QzonePhotoWindowClosedEventArgs>? SessionClosed;

    internal RecoverySession? Session { get; }

    internal IPathResolver? PathResolver { get; }

    internal BinaryIdentity? Identity { get; }

    internal Func<CancellationToken, Task<RecoverySnapshot>>? SnapshotProvider { get; }

    public void RequestClose(QzonePhotoWindowCloseReason reason)
    {
        _closeReason = reason;
        Close();
    }

    void IQzonePhotoWindow.Activate() => Activate();

    internal void CancelPendingResult() => _pendingResult?.TrySetCanceled();

    internal Task ClosedTask() => _closed.Task;

    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _pendingResult?.TrySetResult(new ResolutionResult<RecoveryReport>(false, null, new ErrorInfo("窗口已关闭", null, null)));
        EventInvoker.InvokeHandlersSafely(this, SessionClosed, new QzonePhotoWindowClosedEventArgs(_closeReason));
        try
        {
            await _viewModel.DisposeAsync();
        }
        finally
        {
            _closed.TrySetResult();
        }
    }
}
