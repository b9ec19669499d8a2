/*
 * Sends album and photo requests for a host through a shared token session, a batch writer and a
 * retry executor, after checking counts and identifiers so that bad input becomes a failed result
 * instead of a request. Each public call runs inside RunTrackedAsync, which counts it as active
 * under a lock. DisposeAsync refuses new calls, waits for that count to reach zero, then disposes
 * the writer once. SendAsync claims a session as an early check, then on each attempt claims it
 * again, invokes the caller's callback and hands the request to the writer. Validation and session
 * failures come back as ResolutionResult values carrying ErrorInfo codes rather than as
 * exceptions.
 */
using System.Buffers;
using System.Text;
using App.Records;

namespace Acceptance;

internal sealed partial class PhotoRequestClient : IAsyncDisposable
{
    /// <summary>
    /// Upper bounds checked before any request is built. MaxPhotoCount and MaxEncodedLength limit
    /// the photo recovery request, and the page limits feed ValidateCount.
    /// </summary>
    private const int MaxPageCount = 2000, MaxAlbumPageCount = 100_000, MaxPhotoCount = 20, MaxEncodedLength = 8 * 1024, MaxIdLength = 30;
    /// <summary>
    /// Fallback delays indexed by attempt number, used when the server gives no usable retry-after
    /// value: attempt 0 waits 1.5 s and attempt 1 waits 3 s.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3)];
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Guards disposed, activeOperations, drainSource and disposeTask, so that entering, leaving
    /// and disposing see one consistent count.
    /// </summary>
    private readonly object gate = new();
    private readonly TokenSession tokenSession;
    private readonly IBatchWriter writer;
    private readonly RetryExecutor retryExecutor;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Created only if DisposeAsync finds operations still running; the last Exit completes it.
    /// </summary>
    private TaskCompletionSource<bool>? drainSource;
    private Task? disposeTask;
    private int activeOperations;
    private bool disposed;

    internal PhotoRequestClient(TokenSession cache, IWriterFactory authProvider, RetryExecutor transport, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(cache, Localization.UiStrings.GN()); ArgumentNullException.ThrowIfNull(authProvider, Localization.UiStrings.aii());
        ArgumentNullException.ThrowIfNull(transport, Localization.UiStrings.aiJ()); ArgumentNullException.ThrowIfNull(timeProvider, Localization.UiStrings.t());
        tokenSession = cache;
        // The writer is built from the same token session the client claims from, and a null
        // writer fails construction at once.
        writer = authProvider.CreateWriter(cache) ?? throw new InvalidOperationException();
        retryExecutor = transport;
        this.timeProvider = timeProvider;
    }

    internal Task<ResolutionResult<ResultPage<AlbumItem>>> GetPageByNumberAsync(Priority host, int count, CancellationToken cancellationToken)
        => RunTrackedAsync<ResultPage<AlbumItem>>(() =>
        { if (!ValidateCount(count, MaxPageCount, out var failureCode)) return FailedTask<ResultPage<AlbumItem>>(failureCode!);
            // A count of 0 is allowed; only negative values or values above MaxPageCount are
            // rejected.
            return SendWithRetryAsync<ResultPage<AlbumItem>>(host, AlbumRequestBuilder.CreateRecycleAlbumsRequest(count), true, PageParser.ParseTrackPage, cancellationToken); });
    internal Task<ResolutionResult<ResultPage<AlbumTrack>>> GetAlbumPageAsync(Priority host, string? sourceAlbumId, int count, CancellationToken cancellationToken)
        => RunTrackedAsync<ResultPage<AlbumTrack>>(() =>
        { if (!ValidateCount(count, MaxAlbumPageCount, out var failureCode)) return FailedTask<ResultPage<AlbumTrack>>(failureCode!);
            // A null source album id is accepted and passed through unchanged to both the request
            // builder and the parser.
            if (sourceAlbumId != null && !AlbumRequestBuilder.IsValidId(sourceAlbumId)) return FailedTask<ResultPage<AlbumTrack>>(Localization.UiStrings.afG());
            return SendWithRetryAsync<ResultPage<AlbumTrack>>(host, AlbumRequestBuilder.CreateAddAlbumRequest(count, sourceAlbumId), true, body => PageParser.ParseAlbumPage(body, sourceAlbumId), cancellationToken); });
    internal Task<ResolutionResult<ResultPage<Album>>> GetPhotoPageAsync(Priority host, int count, CancellationToken cancellationToken)
        => RunTrackedAsync<ResultPage<Album>>(() =>
        { if (!ValidateCount(count, MaxPageCount, out var failureCode)) return FailedTask<ResultPage<Album>>(failureCode!);
            return SendWithRetryAsync<ResultPage<Album>>(host, AlbumRequestBuilder.CreateRecycleListRequest(count), false, PageParser.ParseArtistPage, cancellationToken); });
    internal Task<ResolutionResult<ResolutionRequest>> GetAlbumAsync(Priority host, string albumId, CancellationToken cancellationToken)
        => RunTrackedAsync<ResolutionRequest>(() =>
        { var failureCode = ValidateAlbumId(albumId); return failureCode != null ? FailedTask<ResolutionRequest>(failureCode) : SendOnceAsync<ResolutionRequest>(host, AlbumRequestBuilder.CreateAlbumRecoveryRequest(albumId), false, PageParser.ParseGenrePage, cancellationToken); });
    internal Task<ResolutionResult<PhotoRecoveryResult>> GetPhotosAsync(Priority host, string dentryId, string? sha256D, IReadOnlyList<string> photoIds, CancellationToken cancellationToken)
        => RunTrackedAsync<PhotoRecoveryResult>(() =>
        { if (!TrySnapshotPhotoIds(photoIds, out var ids, out var failureCode)) return FailedTask<PhotoRecoveryResult>(failureCode!);
            if (ValidatePhotoRequest(dentryId, sha256D, ids) is { } invalidRequestFailureCode) return FailedTask<PhotoRecoveryResult>(invalidRequestFailureCode);
            // The parser receives ids.Length as the number of photos it should expect.
            return SendOnceAsync<PhotoRecoveryResult>(host, AlbumRequestBuilder.CreatePhotoRecoveryRequest(dentryId, sha256D, ids), true, body => PageParser.ParseRangePage(body, ids.Length), cancellationToken); });

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // Only the first call starts disposal; later calls return the same task, so the writer
            // is disposed once.
            if (disposeTask == null) {
                disposed = true;
                // RunContinuationsAsynchronously keeps the writer disposal from running inline on
                // the thread whose Exit completes the drain.
                var drain = activeOperations == 0 ? Task.CompletedTask : (drainSource ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                disposeTask = DisposeCoreAsync(drain);
            }
            return new ValueTask(disposeTask);
        }
    }

    private async Task DisposeCoreAsync(Task drain) { await drain; await writer.DisposeAsync(); }

    private Task<ResolutionResult<T>> RunTrackedAsync<T>(Func<Task<ResolutionResult<T>>> operation)
    {
        if (!TryEnter()) return FailedTask<T>(Localization.UiStrings.aij());
        // If the operation throws before returning a task, the count is released here, so a
        // pending dispose is not left waiting forever.
        try { return ReleaseWhenDoneAsync(operation.Invoke()); }
        catch { Exit(); throw; }
    }
    private async Task<ResolutionResult<T>> ReleaseWhenDoneAsync<T>(Task<ResolutionResult<T>> operation)
    {
        try { return await operation; }
        finally { Exit(); }
    }
    private bool TryEnter() { lock (gate) { if (disposed) return false; activeOperations++; return true; } }
    private void Exit()
    {
        TaskCompletionSource<bool>? completion = null;
        // The drain source is read under the lock but completed outside it, so continuations never
        // run while the gate is held.
        lock (gate) { activeOperations--; if (disposed && activeOperations == 0) completion = drainSource; }
        completion?.TrySetResult(true);
    }

    private async Task<ResolutionResult<HttpOutcome>> SendAsync(Priority host,
        QzoneCommandPlan request,
        bool force,
        bool retryable,
        Action onReady,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ResolutionResult<ApiSession> probe = tokenSession.Claim(host, force);
        // The early claim fails fast before the retry executor is entered; the session is released
        // at once because each attempt claims its own.
        if (!probe.IsSuccess || probe.Value == null) return SendFailure(probe.Error);
        probe.Value.Dispose();
        try
        {
            return await retryExecutor.ExecuteAsync<ResolutionResult<HttpOutcome>>(retryable, token =>
            {
                token.ThrowIfCancellationRequested();
                ResolutionResult<ApiSession> session = tokenSession.Claim(host, force);
                // The failure is thrown to leave the attempt, and the catch at the end of this
                // method turns it back into a failed result.
                if (!session.IsSuccess || session.Value == null) { var e = session.Error ?? new ErrorInfo(Localization.UiStrings.aij(), null, null); throw new RequestFailedException(e); }
                using (session.Value)
                {
                    token.ThrowIfCancellationRequested(); onReady.Invoke();
                    // Both a null task and a synchronous throw from the writer are turned into
                    // faulted tasks, so the executor sees every write failure the same way.
                    try { return writer.Write(host, request, token) ?? Task.FromException<ResolutionResult<HttpOutcome>>(new InvalidOperationException()); }
                    catch (Exception exception) { return Task.FromException<ResolutionResult<HttpOutcome>>(exception); }
                }
            }, cancellationToken);
        }
        catch (RequestFailedException exception) { return new ResolutionResult<HttpOutcome>(false, null, exception.GetFailure()); }
    }
    private static bool ValidateCount(int count, int maximum, out string? failureCode)
    {
        // Negative counts and counts that are too large get different codes, afG and fp
        // respectively.
        if (count < 0) { failureCode = Localization.UiStrings.afG(); return false; }
        if (count > maximum) { failureCode = Localization.UiStrings.fp(); return false; }
        failureCode = default; return true;
    }
    private static string? ValidateAlbumId(string? value)
    {
        if (string.IsNullOrEmpty(value)) return Localization.UiStrings.afG();
        var length = 0; var remaining = value.AsSpan();
        while (!remaining.IsEmpty)
        {
            // This counts code points, not UTF-16 units: a surrogate pair counts as one and
            // consumes 2. A lone surrogate or a control character rejects the id.
            if (Rune.DecodeFromUtf16(remaining, out var rune, out var consumed) != OperationStatus.Done || Rune.IsControl(rune)) return Localization.UiStrings.afG();
            // The 31st code point fails, so ids of 1 to 30 code points pass.
            if (++length > 30) return Localization.UiStrings.afG(); remaining = remaining[consumed..];
        }
        return null;
    }
    private static bool TrySnapshotPhotoIds(IReadOnlyList<string>? photoIds, out string[] snapshot, out string? failureCode)
    {
        snapshot = [];
        if (photoIds == null) { failureCode = Localization.UiStrings.fp(); return false; }
        try
        {
            var count = photoIds.Count;
            if (count is < 1 or > MaxPhotoCount) { failureCode = Localization.UiStrings.fp(); return false; }
            // Count and enumeration can disagree if the list changes; more items than Count, or
            // fewer (checked below), give afG, as does any exception thrown while reading.
            var ids = new string[count]; var index = 0; foreach (var id in photoIds) { if (index >= ids.Length) { failureCode = Localization.UiStrings.afG(); return false; } ids[index++] = id; }
            if (index != ids.Length) { failureCode = Localization.UiStrings.afG(); return false; }
            snapshot = ids; failureCode = default; return true;
        }
        catch { failureCode = Localization.UiStrings.afG(); return false; }
    }
    private static string? ValidatePhotoRequest(string dentryId, string? sha256D, IReadOnlyList<string> photoIds)
    {
        if (!AlbumRequestBuilder.IsValidId(dentryId) || !AlbumRequestBuilder.IsValidId(sha256D)) return Localization.UiStrings.afG();
        if (photoIds == null || photoIds.Count is < 1 or > MaxPhotoCount) return Localization.UiStrings.fp();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Ids are compared ordinally, so "a" and "A" are distinct, while a repeated id is
        // rejected.
        foreach (var id in photoIds) if (!AlbumRequestBuilder.IsValidId(id) || !seen.Add(id)) return Localization.UiStrings.afG();
        var encoded = System.Uri.EscapeDataString(dentryId + Localization.UiStrings.aGu() + string.Join(Localization.UiStrings.ir(), photoIds));
        // The length is measured after escaping, so characters that expand into percent sequences
        // use up the 8 KB budget faster than their raw length.
        return encoded.Length > MaxEncodedLength ? Localization.UiStrings.fp() : null;
    }
    /// <summary>
    /// A server value is used only when it is between 0 and 60 s. For example, 90 s on attempt 1
    /// falls back to 3 s. The fallback table only covers attempts 0 and 1.
    /// </summary>
    private static TimeSpan GetRetryDelay(TimeSpan? value, int attempt) => value.HasValue && value.Value >= TimeSpan.Zero && value.Value <= MaxRetryAfter ? value.Value : RetryDelays[attempt];
    private static ResolutionResult<HttpOutcome> SendFailure(ErrorInfo? failure) => new(false, null, failure ?? new ErrorInfo(Localization.UiStrings.aij(), null, null));
    private static ResolutionResult<HttpOutcome> SendFailure(string failureCode) => new(false, null, new ErrorInfo(failureCode, null, null));
    private static ResolutionResult<T> Failure<T>(ErrorInfo? failure, string code) => new(false, default, failure ?? new ErrorInfo(code, null, null));
    private static ResolutionResult<T> Failure<T>(string failureCode) => new(false, default, new ErrorInfo(failureCode, null, null));
    /// <summary>
    /// The HTTP status code and retry-after value from the outcome are carried into the ErrorInfo.
    /// </summary>
    private static ResolutionResult<T> Failure<T>(string failureCode, HttpOutcome failure) => new(false, default, new ErrorInfo(failureCode, failure.GetStatusCode(), failure.GetRetryAfter()));
    private static Task<ResolutionResult<T>> FailedTask<T>(string failureCode) => Task.FromResult(Failure<T>(failureCode));
    /// <summary>
    /// Carries an ErrorInfo out of the retry lambda as an exception so that SendAsync can turn it
    /// back into a result.
    /// </summary>
    private sealed class RequestFailedException(ErrorInfo failure) : Exception { internal ErrorInfo GetFailure() => failure; }
}
