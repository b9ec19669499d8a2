using App.Records;

namespace Acceptance;

/// <summary>
/// Same FetchReport signature as IAsyncReportLoader, but this one is not disposable.
/// </summary>
internal interface IReportFetcher
{
    Task<ResolutionResult<RecoveryReport>> FetchReport(RecoverySession descriptor, CancellationToken cancellationToken);
}

internal interface IPlanBuilder
{
    /// <summary>
    /// The returned loader is IAsyncDisposable, so whoever keeps it must dispose it.
    /// </summary>
    IAsyncReportLoader BuildPlan(RecoverySession descriptor);
}

internal interface IStepRunner
{
    /// <summary>
    /// The returned BatchRequest is the input IEnvelopeSender.Send takes alongside a
    /// DocumentVersion.
    /// </summary>
    Task<BatchRequest> RunStep(Section section, CancellationToken cancellationToken);
}

/// <summary>
/// Values are lowercase kebab-case forms of the member names, e.g. AccountAmbiguous is
/// account-ambiguous.
/// </summary>
internal static class OutcomeCodes
{
    internal const string AccountAmbiguous = "account-ambiguous";
    internal const string AccountMismatch = "account-mismatch";
    internal const string AlbumCreateUnconfirmed = "album-create-unconfirmed";
    internal const string AlbumCreatedEmpty = "album-created-empty";
    internal const string ApiAcknowledgedFull = "api-acknowledged-full";
    internal const string ApiAcknowledgedPartial = "api-acknowledged-partial";
    internal const string ApiRejected = "api-rejected";
    internal const string BudgetExceeded = "budget-exceeded";
    internal const string Cancelled = "cancelled";
    internal const string CompleteShort = "complete-short";
    internal const string CoveragePartialProfileUnverified = "coverage-partial-profile-unverified";
    internal const string EmptyShapeProfileUnverified = "empty-shape-profile-unverified";
    internal const string InsufficientWorkSpace = "insufficient-work-space";
    internal const string InvalidInput = "invalid-input";
    internal const string LocalPersistenceFailed = "local-persistence-failed";
    internal const string DeliveryBusy = "delivery-busy";
    internal const string LoginRequired = "login-required";
    internal const string MediaHostRejected = "media-host-rejected";
    internal const string MediaInvalid = "media-invalid";
    internal const string MediaTooLarge = "media-too-large";
    internal const string NetworkError = "network-error";
    internal const string NotSent = "not-sent";
    internal const string NotSentCancelled = "not-sent-cancelled";
    /// <summary>
    /// OutcomeUnknown and SentOutcomeUnknown are separate codes with different string values.
    /// </summary>
    internal const string OutcomeUnknown = "outcome-unknown";
    internal const string PaginationStalled = "pagination-stalled";
    internal const string PartialRecovery = "partial-recovery";
    internal const string ProfileCleanupPending = "profile-cleanup-pending";
    internal const string ProfileUnsupported = "profile-unsupported";
    internal const string ProtocolError = "protocol-error";
    internal const string RateLimited = "rate-limited";
    internal const string ReadbackUnavailable = "readback-unavailable";
    internal const string ReportKeyInvalid = "report-key-invalid";
    internal const string ReportWriteFailed = "report-write-failed";
    internal const string SentOutcomeUnknown = "sent-outcome-unknown";
    internal const string SessionExpired = "session-expired";
    internal const string SourceAbsent = "source-absent";
    internal const string SourcePresent = "source-present";
    internal const string SourceReadbackUnavailable = "source-readback-unavailable";
    internal const string Unauthorized = "unauthorized";
    internal const string VerificationRequired = "verification-required";
    internal const string WebviewRuntimeMissing = "webview-runtime-missing";
    internal const string WorkRootInvalid = "work-root-invalid";
}

internal enum InvocationKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4
}

internal enum ChannelKind
{
    Zero = 0,
    One = 1,
    Two = 2
}

internal interface IEnvelopeSender
{
    Task<ResolutionResult<string>> Send(DocumentVersion version, BatchRequest request, CancellationToken cancellationToken);
}

internal enum StepState
{
    Zero = 0,
    One = 1,
    Two = 2
}

internal enum RetryPolicy
{
    Zero = 0,
    One = 1,
    Two = 2
}

internal enum StageKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4
}

/// <summary>
/// Writes take a Priority; the writer is IAsyncDisposable, so its owner must dispose it.
/// </summary>
internal interface IBatchWriter : IAsyncDisposable
{
    Task<ResolutionResult<HttpOutcome>> Write(Priority priority, QzoneCommandPlan payload, CancellationToken cancellationToken);
}

internal interface IAsyncReportLoader : IAsyncDisposable
{
    Task<ResolutionResult<RecoveryReport>> FetchReport(RecoverySession descriptor, CancellationToken cancellationToken);
}

/// <summary>
/// Every read takes a Priority and returns one PageResult.
/// </summary>
internal interface IAlbumQuery
{
    Task<PageLoadResult<AlbumItem>> GetItemsAsync(Priority priority, CancellationToken cancellationToken);

    /// <summary>
    /// Tracks are queried for one source album id at a time.
    /// </summary>
    Task<PageLoadResult<AlbumTrack>> GetAlbumTracksAsync(Priority priority, string sourceAlbumId, CancellationToken cancellationToken);

    Task<PageLoadResult<Album>> GetAlbumPhotos(Priority priority, CancellationToken cancellationToken);
}

internal enum BatchKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4
}

internal enum ErrorKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3
}

/// <summary>
/// Tags depend on path, secret and version; the probe form also takes a probe id.
/// </summary>
internal interface IPathResolver
{
    string ComputeTag(string path, string secret, int version);

    string ComputeProbeTag(Guid probeId, string path, string secret, int version);

    /// <summary>
    /// Unlike both compute methods, verification takes no version argument.
    /// </summary>
    bool VerifyTag(string path, string secret, string tag);
}

internal enum SinkKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5
}

internal enum ExportResultKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4
}

internal enum FlushKind
{
    Zero = 0,
    One = 1
}

internal interface IWriterFactory
{
    /// <summary>
    /// Writers are created per TokenSession; each returned writer needs async disposal by the
    /// caller.
    /// </summary>
    IBatchWriter CreateWriter(TokenSession session);
}
