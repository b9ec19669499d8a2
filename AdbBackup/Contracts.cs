using System.Windows.Controls;
using App.DiskPhotos;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.Views;

namespace AdbBackup;

internal enum ItemKind
{
    /// <summary>
    /// All2 is 0, so an unset ItemKind reads as All2.
    /// </summary>
    All2 = 0,
    DeletedOnly = 1,
    ExistingOnly = 2
}

internal interface IAsyncLoader
{
    Task<bool> LoadAsync(ExportPrompt request, CancellationToken cancellationToken);
}

internal delegate ExtractionViewModel WindowAttachHandler(ContentControl host);

internal interface IWindowProvider
{
    ISessionHandle GetWindow(Acceptance.TokenSession session);
}

internal enum BackupSessionState
{
    /// <summary>
    /// Disconnected is 0, the default state.
    /// </summary>
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Faulted = 3
}

internal interface IAsyncSource : IAsyncDisposable
{
    ValueTask<IReadOnlyList<BackupFile>> ReadItemsAsync(string path, CancellationToken cancellationToken);
}

internal interface IWindowFactory
{
    IQzonePhotoWindow CreateWindow(WindowAttachHandler attachHandler);
}

internal enum ScanPhase
{
    /// <summary>
    /// The offset is one: CategoryZero is 1, CategoryFour is 5, and All2 takes 0.
    /// </summary>
    All2 = 0,
    CategoryZero = 1,
    CategoryOne = 2,
    CategoryTwo = 3,
    CategoryThree = 4,
    CategoryFour = 5
}

internal interface ITokenRequester
{
    Task<string> RequestTokenAsync(CancellationToken cancellationToken);
}

internal interface IActionRunner
{
    Task RunAsync(Action action, CancellationToken cancellationToken);
}

internal enum SyncStage
{
    /// <summary>
    /// Idle is 0. Completed is 6 and Failed is 7, both after the working stages.
    /// </summary>
    Idle = 0,
    Preparing = 1,
    Connecting = 2,
    Authorizing = 3,
    Scanning = 4,
    Downloading = 5,
    Completed = 6,
    Failed = 7,
    Connected = 8,
    Ready = 9,
    Exporting = 10,
    CompletedWithWarnings = 11,
    Cancelled = 12
}

internal interface ISessionHandle : IAsyncDisposable
{
    Acceptance.IAlbumQuery GetSessionInfo();
    Acceptance.IStepRunner GetSessionState();
}

internal interface IDeliveryService
{
    Task<DeliveryDecision> BeginAsync(string action);
    Task<AuthResult> CompleteAsync(DeliveryDecision decision);
}

internal interface IChannelReader
{
    /// <summary>
    /// IAsyncSource is IAsyncDisposable, so the returned source is disposed by its receiver with
    /// await using.
    /// </summary>
    ValueTask<IAsyncSource> ReadChannelAsync(string deviceId, string packageName, string path, CancellationToken cancellationToken);
}
