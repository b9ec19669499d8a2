using System.Windows.Controls;

namespace Caching;

internal interface IContentRenderer
{
    Acceptance.IAsyncSource CreateSource(ContentControl host);
}

internal interface IPathResolver
{
    ProbeResult ResolvePath(string path);
}

internal enum TransferPhase
{
    /// <summary>
    /// Pending is 0, the default phase; Failed is 3, the same integer as TransferResult.Failed.
    /// </summary>
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3
}

internal enum TransferResult
{
    /// <summary>
    /// Success is 0, so an unset TransferResult reads as success. Set it explicitly.
    /// </summary>
    Success = 0,
    Partial = 1,
    Cancelled = 2,
    Failed = 3
}

internal static class TransferErrorCodes
{
    /// <summary>
    /// These are hyphenated lowercase literals, each an exact token. Renaming one breaks matching
    /// against the old spelling.
    /// </summary>
    internal const string DeviceNotSelected = "device-not-selected";
    internal const string DeviceUnauthorized = "device-unauthorized";
    internal const string FileTransferUnavailable = "file-transfer-unavailable";
    internal const string BackupDirectoryNotVisible = "backup-directory-not-visible";
    internal const string BackupNotCreated = "backup-not-created";
    internal const string TransferInterrupted = "transfer-interrupted";
    internal const string TransferIntegrityFailed = "transfer-integrity-failed";
    internal const string BudgetExceeded = "budget-exceeded";
    internal const string CandidateFormatUnsupported = "candidate-format-unsupported";
    internal const string DeviceSelectionInvalid = "device-selection-invalid";
    internal const string BackupSnapshotNotSelected = "backup-snapshot-not-selected";
    internal const string BackupSnapshotSelectionInvalid = "backup-snapshot-selection-invalid";
    internal const string SelectionSnapshotStale = "selection-snapshot-stale";
}

internal interface ISnapshotSource
{
    Task<IReadOnlyList<DeviceDescriptor>> ListSnapshotsAsync(CancellationToken cancellationToken);
}

internal enum TransferStage
{
    Idle = 0,
    Listing = 1,
    Copying = 2,
    Verifying = 3,
    Completed = 4
}

internal interface ITransferChecker
{
    /// <summary>
    /// The attempt count and timeout come with each call rather than being fixed here.
    /// </summary>
    Task<bool> CheckTransferAsync(int attempts, TimeSpan timeout, CancellationToken cancellationToken);
}

internal enum ProgressMode
{
    /// <summary>
    /// Determinate is 0, the default mode.
    /// </summary>
    Determinate = 0,
    Indeterminate = 1
}

internal enum RetryPolicy
{
    /// <summary>
    /// None is 0, so an unset policy means no retry.
    /// </summary>
    None = 0,
    Once = 1,
    Repeated = 2
}

internal enum ExportScope
{
    /// <summary>
    /// All is 0, the default scope.
    /// </summary>
    All = 0,
    Selected = 1,
    Filtered = 2,
    Current = 3
}

/// <summary>
/// This is IAsyncDisposable; the receiver disposes the session when done.
/// </summary>
internal interface ITransferSession : IAsyncDisposable
{
    Task<IReadOnlyList<RuntimeDevice>> ListEntriesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<StoredFile>> ListItemsAsync(string deviceId, string path, CancellationToken cancellationToken);
    Task<StoredFile> GetItemAsync(string deviceId, string path, CancellationToken cancellationToken);
    /// <summary>
    /// This writes into a stream the caller supplies. Progress is reported as a long.
    /// </summary>
    Task CopyItemAsync(string deviceId, string path, Stream destination, IProgress<long> progress, CancellationToken cancellationToken);
}

internal enum TransferFlags
{
    None = 0
}
