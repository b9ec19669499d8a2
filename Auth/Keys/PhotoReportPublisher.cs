/*
 * Validates a batch request and its document version, turns it into a JSON report in which names
 * are replaced by derived hex aliases, and publishes that report under the root directory. Send
 * drives the whole path: BuildDocument checks every field and derives aliases through a
 * ReportTokenScope, Serialize produces UTF-8 JSON bytes, and WriteReportFiles stages the file and
 * moves it into place while holding a named mutex. Every exception raised along the way is turned
 * into a failed ResolutionResult carrying a reason code instead of being thrown. The serialized
 * bytes and the derived digests are zeroed once they are no longer needed.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Acceptance;
using App.Records;

namespace Auth.Keys;

/// <summary>
/// Builds complete local-only QZone recovery reports. Every write emits a
/// complete report through a staging directory and an atomic move.
/// </summary>
internal sealed class PhotoReportPublisher : IEnvelopeSender
{
    private const string SchemaName = "qzone-photo-recovery-report-v1";
    /// <summary>
    /// Caps on pages per request, summed candidate, start and count totals across pages, and
    /// candidates per page; anything above them is rejected as invalid input.
    /// </summary>
    private const int MaxReportTasks = 100;
    private const int MaxReportAssets = 100;
    private const int MaxObjectCandidatesPerAsset = 20;
    private const string PublicationStateName =
        @"Local\WeChatDecrypt.QzonePhotoReportPublication.v1";

    /// <summary>
    /// Optional callback, invoked with the staging directory once the report file is written and
    /// again with the visible path after the move; exceptions from the second call are swallowed.
    /// </summary>
    private static Action<string, string>? temporaryDirectoryCompletedTestHook;

    /// <summary>
    /// Ordinal, so matching is case-sensitive; IsKnownOptional accepts a non-null name or tag only
    /// if it appears here.
    /// </summary>
    private static readonly HashSet<string> ReasonCodes = new(StringComparer.Ordinal)
    {
        QzonePhotoRecoveryReasonCode.NotQzoneCapability,
        QzonePhotoRecoveryReasonCode.LocalMediaUnavailable,
        QzonePhotoRecoveryReasonCode.ProtectedCredentialUnavailable,
        QzonePhotoRecoveryReasonCode.InvalidInput,
        QzonePhotoRecoveryReasonCode.MatchingStateUnavailable,
        QzonePhotoRecoveryReasonCode.ResultsLimitReached,
        QzonePhotoRecoveryReasonCode.DecodeFailed,
        QzonePhotoRecoveryReasonCode.EncryptedWeChatMedia,
        QzonePhotoRecoveryReasonCode.InvalidCredential,
        QzonePhotoRecoveryReasonCode.UnsupportedProfile,
        QzonePhotoRecoveryReasonCode.InsufficientDisk,
        QzonePhotoRecoveryReasonCode.WritePermission,
        QzonePhotoRecoveryReasonCode.PathTooLong,
        QzonePhotoRecoveryReasonCode.NameCollisionUnresolved,
        QzonePhotoRecoveryReasonCode.Cancelled,
        QzonePhotoRecoveryReasonCode.Unknown,
    };

    private readonly string rootDirectory;
    private readonly IPathResolver aliasScope;
    private readonly TimeProvider clock;

    /// <summary>
    /// The root must be absolute; a relative value such as "reports" throws rather than being
    /// resolved against the working directory.
    /// </summary>
    internal PhotoReportPublisher(
        string rootDirectory,
        IPathResolver aliasScope,
        TimeProvider clock)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        if (!Path.IsPathFullyQualified(rootDirectory))
            throw new ArgumentException(
                "The report root must be an absolute local path.", nameof(rootDirectory));

        // Normalizes the absolute path, for example "C:\a\..\out" becomes "C:\out", so every
        // combined path below starts from a canonical root.
        this.rootDirectory = Path.GetFullPath(rootDirectory);
        this.aliasScope = aliasScope ?? throw new ArgumentNullException(nameof(aliasScope));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Always returns an already completed task; validation, serialization and writing all run
    /// synchronously on the calling thread.
    /// </summary>
    public Task<ResolutionResult<string>> Send(
        DocumentVersion? context,
        BatchRequest result,
        CancellationToken cancellationToken)
    {
        ResolutionResult<string> outcome;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Disposing the scope zeroes every digest it stored. A null context gives an
            // empty-GUID scope, but BuildDocument rejects a null context before any token is
            // derived.
            using var aliases = new ReportTokenScope(
                aliasScope,
                context?.Id ?? Guid.Empty);
            var document = BuildDocument(context, result, aliases, clock.GetUtcNow());
            cancellationToken.ThrowIfCancellationRequested();

            // The bytes are zeroed in the finally block whether the write succeeds, fails or is
            // cancelled.
            var bytes = Serialize(document);
            try
            {
                outcome = WriteReportFiles(document, bytes, cancellationToken);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this token is cancelled, including cancellation seen while waiting
            // for the mutex; a cancellation exception from any other token falls through to the
            // general handler.
            outcome = Failure(QzonePhotoRecoveryReasonCode.Cancelled);
        }
        catch (InvalidDataException)
        {
            // Every validation failure in BuildDocument and ReportTokenScope throws
            // InvalidDataException, so all malformed input ends here.
            outcome = Failure(QzonePhotoRecoveryReasonCode.InvalidInput);
        }
        catch
        {
            // Any other failure, such as an I/O or mutex error, is reported under this single
            // code.
            outcome = Failure(QzonePhotoRecoveryReasonCode.WritePermission);
        }

        return Task.FromResult(outcome);
    }

    /// <summary>
    /// Layout is root/RootDirectoryName/run-{token}/AttemptDirectoryName/{publication
    /// id}/ReportFileName; the returned success value is that path relative to the root.
    /// </summary>
    private ResolutionResult<string> WriteReportFiles(
        PhotoReport document,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        var visibleRelative = Path.Combine(
            QzonePhotoReportContract.RootDirectoryName,
            $"run-{document.ReportToken}",
            String.Intern(QzonePhotoReportContract.AttemptDirectoryName),
            document.PublicationId,
            QzonePhotoReportContract.ReportFileName);
        var visibleFile = Path.Combine(rootDirectory, visibleRelative);
        var visibleRoot = Path.Combine(rootDirectory, QzonePhotoReportContract.RootDirectoryName);
        var runRoot = Path.Combine(visibleRoot, $"run-{document.ReportToken}");
        var attemptRoot = Path.Combine(
            runRoot,
            QzonePhotoReportContract.AttemptDirectoryName);
        var attemptDirectory = Path.Combine(attemptRoot, document.PublicationId);

        // These locals record what must be cleaned up. They are set to null once the move
        // succeeds, so the finally block leaves the published report alone.
        string? stagingDirectory = null;
        string? temporaryFile = null;
        Mutex? publication = null;
        var completedStaging = false;
        var acquired = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The mutex is named, so it also serializes publishers in other processes that open
            // the same name, not only threads in this one.
            publication = new Mutex(false, PublicationStateName);
            acquired = WaitForExclusiveLock(publication, cancellationToken);

            Directory.CreateDirectory(visibleRoot);
            Directory.CreateDirectory(runRoot);
            Directory.CreateDirectory(attemptRoot);
            // The staging directory is a sibling of the final attempt directory under the same
            // parent, so the move below is a rename. The fresh GUID keeps concurrent attempts from
            // sharing a staging path.
            var stagingName = $".staging-{Guid.NewGuid():N}";
            stagingDirectory = Path.Combine(attemptRoot, stagingName);
            Directory.CreateDirectory(stagingDirectory);

            temporaryFile = Path.Combine(
                stagingDirectory, QzonePhotoReportContract.ReportFileName);
            // CreateNew fails rather than overwriting an existing file, and write-through plus
            // Flush(flushToDisk: true) make the bytes durable before the directory becomes
            // visible.
            using (var output = new FileStream(
                temporaryFile,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.WriteThrough))
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.Write(bytes);
                cancellationToken.ThrowIfCancellationRequested();
                output.Flush(flushToDisk: true);
            }
            temporaryDirectoryCompletedTestHook?.Invoke(
                QzonePhotoReportContract.ReportFileName,
                stagingDirectory);

            cancellationToken.ThrowIfCancellationRequested();
            // The publication id is the context id, so publishing the same context twice lands
            // here. The staging file and directory are then removed in the finally block because
            // completedStaging is still false.
            if (Directory.Exists(attemptDirectory))
                return Failure(QzonePhotoRecoveryReasonCode.NameCollisionUnresolved);
            // The existence check and the move both run while the mutex is held, so another
            // publisher using the same mutex cannot create the directory in between.
            Directory.Move(stagingDirectory, attemptDirectory);
            completedStaging = true;
            stagingDirectory = null;
            temporaryFile = null;

            try
            {
                temporaryDirectoryCompletedTestHook?.Invoke(
                    Path.GetFileName(visibleRoot),
                    visibleFile);
            }
            catch
            {
                // The atomic report has already been published.
            }

            return new ResolutionResult<string>(
                true,
                visibleRelative,
                null);
        }
        finally
        {
            // Cleanup after a failure. The directory is deleted only if it is empty, so it remains
            // if deleting the file failed.
            if (!completedStaging)
            {
                DeleteFile(temporaryFile);
                DeleteDirectoryIfEmpty(stagingDirectory);
            }

            // ReleaseMutex is only valid for the owning thread and only after a successful wait,
            // hence the acquired flag; errors while releasing are ignored so they cannot replace
            // the result.
            if (acquired)
            {
                try
                {
                    publication?.ReleaseMutex();
                }
                catch
                {
                }
            }

            publication?.Dispose();
        }
    }

    /// <summary>
    /// Checks every input field and throws InvalidDataException on the first violation. It then
    /// replaces each name with an alias and builds the immutable report together with per-outcome
    /// counts.
    /// </summary>
    private PhotoReport BuildDocument(
        DocumentVersion? context,
        BatchRequest? result,
        ReportTokenScope aliases,
        DateTimeOffset now)
    {
        // The title must already be in the canonical digit form that PayloadTools produces, the
        // modification time may not precede creation, every enum must hold a defined value, and
        // the optional name and tag must be null or listed in ReasonCodes.
        if (context is null || result is null ||
            context.Id == Guid.Empty ||
            !IsAttemptIdentity(context.Title) ||
            context.ModifiedAt < context.CreatedAt ||
            !Enum.IsDefined(result.GetConnection()) ||
            !Enum.IsDefined(result.GetTarget()) ||
            !Enum.IsDefined(result.GetMode()) ||
            !Enum.IsDefined(result.GetFilter()) ||
            !IsKnownOptional(result.GetName()) ||
            !IsKnownOptional(result.GetTag()))
        {
            throw new InvalidDataException();
        }

        // The report token depends only on the title, so runs with the same title share a run
        // directory and are told apart by the publication id.
        var reportToken = aliasScope.ComputeTag(
            AliasPurpose.Generation,
            context.Title,
            16);
        ValidateLowerHex(reportToken, 32);

        string? destinationAlias = null;
        // The label is optional; when it is null the destination alias is written as JSON null.
        if (result.GetLabel() is not null)
        {
            ValidatePortableName(result.GetLabel());
            destinationAlias = aliases.DeriveToken(
                AliasPurpose.DestinationRoot,
                result.GetLabel());
        }

        var resultPages = result.Batches ?? throw new InvalidDataException();
        var pageCount = resultPages.Count;
        if (pageCount is < 0 or > MaxReportTasks)
            throw new InvalidDataException();

        var photos = new PhotoEntry[pageCount];
        // Page number and page size must each lie in 0..99, and each pair may appear only once per
        // request; for example, two pages with (3, 7) are rejected.
        var observedPairs = new HashSet<(int SourceIndex, int TargetIndex)>();
        // Tracks (title, candidate) pairs across all pages, so two pages with the same title may
        // not list the same candidate name.
        var observedNames = new HashSet<(string Title, string Candidate)>();
        var totalCandidates = 0;
        var totalStart = 0;
        var totalCount = 0;
        var accepted = 0;
        var reviewed = 0;
        var rejected = 0;

        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            var page = resultPages[pageIndex] ?? throw new InvalidDataException();
            if (page.PageNumber is < 0 or >= MaxReportTasks ||
                page.PageSize is < 0 or >= MaxReportTasks ||
                !observedPairs.Add((page.PageNumber, page.PageSize)) ||
                !Enum.IsDefined(page.Layout) ||
                (page.Mode is { } mode && !Enum.IsDefined(mode)))
            {
                throw new InvalidDataException();
            }

            ValidatePortableName(page.Title);
            var assetAlias = aliases.DeriveToken(
                AliasPurpose.AssetFile,
                page.Title);

            var resultCandidates = page.Tags ?? throw new InvalidDataException();
            var candidateCount = resultCandidates.Count;
            // Each page needs 1 to 20 candidates. Rows and Columns act as a start index and a
            // count, and they must fit inside the candidate list and match the layout according to
            // IsValidBoundaryPair.
            if (candidateCount < 1 ||
                candidateCount > MaxObjectCandidatesPerAsset ||
                page.Rows < 0 ||
                page.Columns < 0 ||
                page.Rows > candidateCount ||
                page.Columns > candidateCount ||
                page.Rows + page.Columns > candidateCount ||
                !IsValidBoundaryPair(
                    page.Layout,
                    candidateCount,
                    page.Rows,
                    page.Columns))
            {
                throw new InvalidDataException();
            }

            var candidateNames = new string[candidateCount];
            var candidateAliases = new string[candidateCount];
            // Rejects a candidate name repeated within the page; the set is also used later to
            // check that outcome keys name real candidates.
            var seenCandidates = new HashSet<string>(StringComparer.Ordinal);
            for (var candidateIndex = 0; candidateIndex < candidateCount; candidateIndex++)
            {
                var candidateName = resultCandidates[candidateIndex]
                    ?? throw new InvalidDataException();
                ValidatePortableName(candidateName);
                if (!seenCandidates.Add(candidateName) ||
                    !observedNames.Add((page.Title, candidateName)))
                {
                    throw new InvalidDataException();
                }

                candidateNames[candidateIndex] = candidateName;
                candidateAliases[candidateIndex] = aliases.DeriveToken(
                    AliasPurpose.Candidate,
                    candidateName);
            }

            var outcomeByCandidate = page.Properties;
            if (outcomeByCandidate is null)
                throw new InvalidDataException();

            // The outcome map may be empty or cover only some candidates, but no more than 20
            // entries.
            var candidateCount2 = outcomeByCandidate.Count;
            if (candidateCount2 < 0 || candidateCount2 > MaxObjectCandidatesPerAsset)
                throw new InvalidDataException();

            var candidateOutcomes = new Dictionary<string, RetryPolicy>(
                candidateCount2,
                StringComparer.Ordinal);
            // Enumeration is counted separately from Count, so a collection that yields more or
            // fewer items than it reports is rejected.
            var actualCandidateCount = 0;
            foreach (var entry in outcomeByCandidate)
            {
                actualCandidateCount++;
                // TryAdd under an ordinal comparer also catches keys that are distinct in the
                // source map but equal ordinally.
                if (actualCandidateCount > candidateCount2 ||
                    actualCandidateCount > MaxObjectCandidatesPerAsset ||
                    !seenCandidates.Contains(entry.Key) ||
                    !Enum.IsDefined(entry.Value) ||
                    !candidateOutcomes.TryAdd(entry.Key, entry.Value))
                {
                    throw new InvalidDataException();
                }
            }
            if (actualCandidateCount != candidateCount2)
                throw new InvalidDataException();

            var reportedCandidates = new List<PhotoTag>(
                candidateOutcomes.Count);
            // Outcomes are emitted in candidate-list order, not map order; candidates without an
            // outcome keep their alias but get no outcome entry.
            for (var candidateIndex = 0; candidateIndex < candidateNames.Length; candidateIndex++)
            {
                if (candidateOutcomes.TryGetValue(
                    candidateNames[candidateIndex],
                    out var reportedOutcome))
                {
                    reportedCandidates.Add(new PhotoTag(
                        candidateAliases[candidateIndex],
                        reportedOutcome));

                    // Only these three values are counted; any other defined value is written to
                    // the report but adds to no counter.
                    switch (reportedOutcome)
                    {
                        case RetryPolicy.Zero:
                            accepted++;
                            break;
                        case RetryPolicy.One:
                            reviewed++;
                            break;
                        case RetryPolicy.Two:
                            rejected++;
                            break;
                    }
                }
            }

            // Totals accumulate across pages and are capped at 100. For example, six pages of 20
            // candidates reach 120 and the request is rejected even though each page is valid
            // alone.
            totalCandidates = checked(totalCandidates + candidateCount);
            totalStart = checked(totalStart + page.Rows);
            totalCount = checked(totalCount + page.Columns);
            if (totalCandidates > MaxReportAssets ||
                totalStart > MaxReportAssets ||
                totalCount > MaxReportAssets)
            {
                throw new InvalidDataException();
            }

            photos[pageIndex] = new PhotoEntry(
                page.PageNumber,
                page.PageSize,
                assetAlias,
                candidateCount,
                page.Rows,
                page.Columns,
                page.Layout,
                page.Mode,
                candidateAliases,
                reportedCandidates.ToArray());
        }

        // The record is positional, so the argument order here decides which request value ends up
        // in each JSON property.
        return new PhotoReport(
            reportToken,
            context.Id.ToString("N"),
            context.CreatedAt.ToUniversalTime(),
            context.ModifiedAt.ToUniversalTime(),
            now.ToUniversalTime(),
            result.GetConnection(),
            result.GetName(),
            result.GetTarget(),
            destinationAlias,
            result.GetIsEnabled(),
            result.GetMode(),
            result.GetFilter(),
            result.GetTag(),
            totalCandidates,
            totalStart,
            totalCount,
            accepted,
            reviewed,
            rejected,
            photos);
    }

    /// <summary>
    /// Emits indented UTF-8 JSON. Enums are written by member name, so renaming an enum member
    /// changes the report text.
    /// </summary>
    private static byte[] Serialize(PhotoReport document)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteString("schema", SchemaName);
        writer.WriteString("kind", QzonePhotoReportContract.ReportKind);
        writer.WriteString("attempt_alias", document.PublicationId);
        writer.WriteString("request_created_at_utc", document.WindowStart);
        writer.WriteString("started_at_utc", document.WindowEnd);
        writer.WriteString("observed_at_utc", document.GeneratedAt);
        writer.WriteString("status", document.Outcome.ToString());
        WriteNullableString(writer, "reason_code", document.ReasonCode);
        writer.WriteString("results_limit", document.PrivacyLevel.ToString());
        writer.WriteString("moderation_state", document.ModerationState.ToString());
        WriteNullableString(writer, "failure_code", document.ReportFailureCode);

        writer.WriteStartObject("destination");
        writer.WriteString("delivery_mode", document.DeliveryMode.ToString());
        WriteNullableString(writer, "destination_alias", document.DestinationAlias);
        writer.WriteBoolean("destination_collision", document.IsShared);
        writer.WriteEndObject();

        writer.WriteStartObject("summary");
        writer.WriteNumber("album_tasks", document.Photos.Length);
        writer.WriteNumber("candidate_count", document.TotalTagCount);
        // The JSON property names differ from the record members; for example, TotalSharedCount is
        // written as "start_index" and TotalHiddenCount as "count".
        writer.WriteNumber("start_index", document.TotalSharedCount);
        writer.WriteNumber("count", document.TotalHiddenCount);
        writer.WriteNumber("selected", document.AcceptedCount);
        writer.WriteNumber("skipped", document.ReviewedCount);
        writer.WriteNumber("completed", document.RejectedCount);
        writer.WriteEndObject();

        writer.WriteStartArray("album_tasks");
        foreach (var asset in document.Photos)
        {
            writer.WriteStartObject();
            writer.WriteNumber("attempt_index", asset.SourceIndex);
            writer.WriteNumber("photo", asset.TargetIndex);
            writer.WriteString("asset_alias", asset.DisplayName);
            writer.WriteNumber("candidate_count", asset.NameCount);
            writer.WriteNumber("start_index", asset.PrefixCount);
            writer.WriteNumber("count", asset.SuffixCount);
            writer.WriteString("outcome", asset.LayoutKind.ToString());
            // The optional per-page mode is written as its name, or as null when absent.
            WriteNullableString(writer, "reason_code", asset.OverrideKind?.ToString());

            writer.WriteStartArray("candidate_aliases");
            foreach (var candidateAlias in asset.Aliases)
                writer.WriteStringValue(candidateAlias);
            writer.WriteEndArray();

            writer.WriteStartArray("candidate_outcomes");
            foreach (var candidate in asset.Tags)
            {
                writer.WriteStartObject();
                writer.WriteString("alias", candidate.Alias);
                writer.WriteString("outcome", candidate.Status.ToString());
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        // ToArray returns a separate copy. The caller zeroes only that copy, and the
        // MemoryStream's own buffer is not cleared.
        return stream.ToArray();
    }

    private static void WriteNullableString(
        Utf8JsonWriter writer,
        string propertyName,
        string? value)
    {
        if (value is null)
            writer.WriteNull(propertyName);
        else
            writer.WriteString(propertyName, value);
    }

    /// <summary>
    /// Requires the value to parse and to equal its own normalized form, so a value that parses but
    /// is not already normalized is rejected.
    /// </summary>
    private static bool IsAttemptIdentity(string value)
        => PayloadTools.TryParseDigits(
            value,
            out var normalized) &&
           String.Equals(value, normalized, StringComparison.Ordinal);

    private static bool IsKnownOptional(string? value)
        => value is null || ReasonCodes.Contains(value);

    /// <summary>
    /// Checks that start index and count fit the layout. For example, with 5 candidates, Four
    /// accepts (2, 3) but rejects (0, 5), which only Five accepts. Three requires (5, 0), and Zero
    /// to Two require (0, 0).
    /// </summary>
    private static bool IsValidBoundaryPair(
        SinkKind boundary,
        int candidateCount,
        int startIndex,
        int count)
    {
        return boundary switch
        {
            SinkKind.Zero or
            SinkKind.One or
            SinkKind.Two =>
                startIndex == 0 && count == 0,
            SinkKind.Three =>
                startIndex == candidateCount && count == 0,
            SinkKind.Four =>
                startIndex > 0 && count > 0 && startIndex + count == candidateCount,
            SinkKind.Five =>
                startIndex == 0 && count == candidateCount,
            _ => false,
        };
    }

    private static void ValidatePortableName(string value)
    {
        if (!AlbumRequestBuilder.IsValidId(value))
            throw new InvalidDataException();
    }

    /// <summary>
    /// Only lowercase hex of the exact length passes, so "ABCD" fails where "abcd" would pass.
    /// </summary>
    private static void ValidateLowerHex(string value, int expectedLength)
    {
        if (value.Length != expectedLength ||
            value.Any(character =>
                !(character is >= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Waits in 100 ms slices so that cancellation is noticed within about one slice while another
    /// holder keeps the mutex.
    /// </summary>
    private static bool WaitForExclusiveLock(
        Mutex mutex,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (mutex.WaitOne(TimeSpan.FromMilliseconds(100)))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still grants ownership to this thread, so it is treated as
                // acquired and released later.
                return true;
            }
        }
    }

    /// <summary>
    /// Best-effort delete; failures are ignored so that cleanup never hides the original exception
    /// or result.
    /// </summary>
    private static void DeleteFile(string? path)
    {
        if (path is null)
            return;

        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static void DeleteDirectoryIfEmpty(string? path)
    {
        if (path is null)
            return;

        try
        {
            // Non-recursive, so the call fails, and is ignored, while the directory still contains
            // anything.
            Directory.Delete(path, recursive: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A failed result has no value and carries only the reason code.
    /// </summary>
    private static ResolutionResult<string> Failure(string code)
        => new(false, null, new ErrorInfo(code, null, null));

    /// <summary>
    /// Derives per-run aliases scoped to the context id. It keeps the full digest behind each short
    /// alias so that two different values whose short aliases match are detected instead of
    /// silently sharing an alias.
    /// </summary>
    private sealed class ReportTokenScope : IDisposable
    {
        private readonly IPathResolver aliasScope;
        private readonly Guid scope;
        private readonly Dictionary<string, byte[]> attemptNonces =
            new(StringComparer.Ordinal);

        internal ReportTokenScope(IPathResolver aliasScope, Guid scope)
        {
            this.aliasScope = aliasScope;
            this.scope = scope;
        }

        internal string DeriveToken(string purpose, string value)
        {
            // Both lengths are requested from the same scope, purpose and value; the checks below
            // require 64 and 32 hex characters, with the short form being a prefix of the long
            // one.
            var fullAlias = aliasScope.ComputeProbeTag(scope, purpose, value, 32);
            var displayAlias = aliasScope.ComputeProbeTag(scope, purpose, value, 16);
            ValidateLowerHex(fullAlias, 64);
            ValidateLowerHex(displayAlias, 32);
            if (!fullAlias.StartsWith(displayAlias, StringComparison.Ordinal))
                throw new InvalidDataException();

            var expectedDigest = Convert.FromHexString(fullAlias);
            // Repeating the same value gives the same digest, so the new copy is zeroed and the
            // same alias is returned. A different value with the same short alias but a different
            // full digest throws.
            if (attemptNonces.TryGetValue(displayAlias, out var existing))
            {
                var equal = CryptographicOperations.FixedTimeEquals(existing, expectedDigest);
                CryptographicOperations.ZeroMemory(expectedDigest);
                if (!equal)
                    throw new InvalidDataException();
            }
            else
            {
                // Ownership of the digest passes to the dictionary, and Dispose zeroes it.
                attemptNonces.Add(displayAlias, expectedDigest);
            }
            return displayAlias;
        }

        public void Dispose()
        {
            foreach (var nonce in attemptNonces.Values)
                CryptographicOperations.ZeroMemory(nonce);
            attemptNonces.Clear();
        }
    }

    /// <summary>
    /// Holds every value written to the JSON. Member names do not match the emitted property names;
    /// see Serialize for the mapping.
    /// </summary>
    private sealed record PhotoReport(
        string ReportToken,
        string PublicationId,
        DateTimeOffset WindowStart,
        DateTimeOffset WindowEnd,
        DateTimeOffset GeneratedAt,
        ExportResultKind Outcome,
        string? ReasonCode,
        FlushKind DeliveryMode,
        string? DestinationAlias,
        bool IsShared,
        StageKind PrivacyLevel,
        StepState ModerationState,
        string? ReportFailureCode,
        int TotalTagCount,
        int TotalSharedCount,
        int TotalHiddenCount,
        int AcceptedCount,
        int ReviewedCount,
        int RejectedCount,
        PhotoEntry[] Photos);

    /// <summary>
    /// Aliases lists every candidate of the page in input order, while Tags holds only the
    /// candidates that have an outcome.
    /// </summary>
    private sealed record PhotoEntry(
        int SourceIndex,
        int TargetIndex,
        string DisplayName,
        int NameCount,
        int PrefixCount,
        int SuffixCount,
        SinkKind LayoutKind,
        SearchScope? OverrideKind,
        string[] Aliases,
        PhotoTag[] Tags);

    private sealed record PhotoTag(
        string Alias,
        RetryPolicy Status);
}
