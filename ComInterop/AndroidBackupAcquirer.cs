using System.IO;
using Caching;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace ComInterop;

internal sealed class AndroidBackupAcquirer
{
    private const string MissingCandidateCode = "main-wechat-candidate-missing";
    private const string AmbiguousCandidateCode = "main-wechat-candidate-ambiguous";

    private readonly IAndroidBackupExtractor extractor;

    internal AndroidBackupAcquirer()
        : this(DefaultBackupExtractor.Instance)
    {
    }

    internal AndroidBackupAcquirer(IAndroidBackupExtractor extractor)
    {
        this.extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
    }

    internal async Task<AndroidImportRequest> RecoverAsync(
        BackupPayloadSession payloadSession,
        AndroidBackupSession session,
        string imei,
        string accountId,
        string workingDirectory,
        IProgress<FileRecordWithKind> progress,
        CancellationToken cancellationToken)
    {
        // This check sits outside the try, so a null session throws to the caller. The checks
        // below sit inside it, so bad arguments there become a failure result after cleanup.
        if (payloadSession == null)
        {
            throw new ArgumentNullException(nameof(payloadSession));
        }

        BackupCandidate? candidate = null;
        IRandomAccessImageSource? source = null;
        AndroidBackupArtifactLease? lease = null;
        Exception? failure = null;
        AndroidBackupExtractResult? extractResult = null;
        List<Exception> cleanupErrors = [];
        try
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
            ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
            cancellationToken.ThrowIfCancellationRequested();

            // Only MainWechat and DoubleOpenWechat0 candidates count. Zero matches and more than
            // one match are both rejected, so extraction only ever runs on exactly one candidate.
            BackupCandidate[] candidates = payloadSession.GetSources.Where(static item =>
                item.Kind is XiaomiBackupCandidateKind.MainWechat or XiaomiBackupCandidateKind.DoubleOpenWechat0).
                ToArray();
            if (candidates.Length == 0)
            {
                throw new global::AdbBackup.BackupRecoveryException(Localization.UiStrings.fw(), null);
            }

            if (candidates.Length != 1)
            {
                throw new global::AdbBackup.BackupRecoveryException(Localization.UiStrings.fX(), null);
            }

            candidate = candidates[0];
            // From here on, source and payloadSession are disposed below on every path, whether or
            // not an exception occurred.
            source = await payloadSession.OpenPayloadSourceAsync(candidate, cancellationToken).ConfigureAwait(false);
            VerifySource(source, candidate, session);
            AndroidBackupExtractOptions options = session.CreateExtractOptions();
            // The byte total for progress is the opened source's length, which VerifySource has
            // just checked against the candidate.
            ProgressReporter? reporter = progress == null
                ? null
                : new ProgressReporter(progress, source.Length);
            extractResult = await extractor.ExtractAsync(source, options, reporter, cancellationToken).ConfigureAwait(false);
            lease = extractResult.Artifact;
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // The source is disposed before the payload session that opened it. The lease stays alive
        // until the outcome is known.
        if (source != null && await TryDisposeAsync(source, cleanupErrors).ConfigureAwait(false))
        {
            source = null;
        }

        if (await TryDisposeAsync(payloadSession, cleanupErrors).ConfigureAwait(false))
        {
            payloadSession = null!;
        }

        // Cleanup errors take precedence over the original failure. The lease is released, and the
        // result is marked cleanup-failed.
        if (cleanupErrors.Count != 0)
        {
            if (lease != null)
            {
                await DisposeArtifactAsync(lease, session, cleanupErrors).ConfigureAwait(false);
                lease = null;
            }

            // Cancellation still wins when a cleanup error occurs. It is rethrown with the
            // original failure and all cleanup errors flattened into one AggregateException, and
            // the original token is kept.
            OperationCanceledException? canceled = FindCancellation(failure);
            if (canceled != null)
            {
                throw new OperationCanceledException(
                    canceled.Message,
                    new AggregateException(
                        CombineExceptions(failure!, cleanupErrors)),
                    canceled.CancellationToken);
            }

            return CreateFailure(Localization.UiStrings.fH(), true);
        }

        if (failure != null)
        {
            // A failure with a live lease only becomes cleanup-failed if releasing that lease also
            // fails. Otherwise the original failure is classified for the user.
            if (lease != null)
            {
                List<Exception> leaseErrors = [];
                await DisposeArtifactAsync(lease, session, leaseErrors).ConfigureAwait(false);
                lease = null;
                if (leaseErrors.Count != 0)
                {
                    OperationCanceledException? canceled = FindCancellation(failure);
                    if (canceled != null)
                    {
                        throw new OperationCanceledException(
                            canceled.Message,
                            new AggregateException(CombineExceptions(failure, leaseErrors)),
                            canceled.CancellationToken);
                    }

                    return CreateFailure(Localization.UiStrings.fH(), true);
                }
            }

            return CreateFailure(
                global::AdbBackup.ErrorClassifier.GetUserMessage(failure),
                false);
        }

        // Extraction can return without throwing and still be unusable. A non-succeeded status, a
        // missing lease or a missing candidate all end here. The extractor's Issue is used for the
        // message when present, otherwise fF.
        if (extractResult == null ||
            extractResult.Status != AndroidBackupExtractStatus.Succeeded ||
            lease == null ||
            candidate == null)
        {
            if (lease != null)
            {
                List<Exception> leaseErrors = [];
                await DisposeArtifactAsync(lease, session, leaseErrors).ConfigureAwait(false);
                lease = null;
                if (leaseErrors.Count != 0)
                {
                    return CreateFailure(Localization.UiStrings.fH(), true);
                }
            }

            return CreateFailure(
                extractResult?.Issue == null ? Localization.UiStrings.fF() : global::AdbBackup.ErrorClassifier.GetUserMessage(new global::AdbBackup.BackupRecoveryException(extractResult.Issue)),
                false);
        }

        ArtifactHelper artifact;
        try
        {
            artifact = new ArtifactHelper(lease, session.AcquireS1CleanupLease());
            // Ownership has moved into the helper, so lease is cleared. If construction throws,
            // lease is still set and is disposed directly in the catch.
            lease = null;
        }
        catch (Exception ex)
        {
            List<Exception> errors = [];
            AddFlattened(errors, ex);
            if (lease != null)
            {
                await TryDisposeAsync(lease, errors).ConfigureAwait(false);
                lease = null;
            }

            return CreateFailure(Localization.UiStrings.fH(), true);
        }

        AndroidWechatBackupPrepareResult prepareResult;
        try
        {
            prepareResult = await AndroidWechatBackupRecoveryService.PrepareFromSourceAsync(
                candidate.Path,
                artifact,
                imei,
                accountId,
                workingDirectory,
                null,
                cancellationToken).
                ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            string message = global::AdbBackup.ErrorClassifier.GetUserMessage(ex);
            // The classified message is compared with fH, the message used for cleanup failures,
            // so that case keeps its cleanup-failed flag.
            return CreateFailure(message, message == Localization.UiStrings.fH());
        }

        if (!prepareResult.Success)
        {
            return CreateFailure(
                global::AdbBackup.ErrorClassifier.GetUserMessage(new global::AdbBackup.BackupRecoveryException(
                    prepareResult.FailureReason ?? Localization.UiStrings.fh(), null)),
                false);
        }

        // A final 1 of 1 report tells the listener the whole operation is complete.
        progress?.Report(new FileRecordWithKind(
            Localization.UiStrings.BdJ(),
            1L,
            1L,
            TransferStage.Completed));
        return new AndroidImportRequest(
            true,
            null,
            prepareResult,
            ResultKind.Success,
            false,
            false,
            false,
            false,
            null,
            prepareResult.MessageCount,
            prepareResult.AddedMessageCount,
            prepareResult.FirstEvidence,
            prepareResult.ReusedExistingSnapshot);
    }

    private static void VerifySource(
        IRandomAccessImageSource source,
        BackupCandidate candidate,
        AndroidBackupSession session)
    {
        try
        {
            source.VerifyUnchanged();
            ImageSourceIdentity identity = source.Identity;
            // The image is rejected if either length differs from the candidate's, if the identity
            // check fails, if it lies outside TransferWorkRoot, or if it lies under S1WorkRoot.
            if (source.Length != candidate.Length ||
                identity.Length != candidate.Length ||
                !string.Equals(
                    identity.Sha256,
                    candidate.Path,
                    StringComparison.Ordinal) ||
                !IsUnderDirectory(identity.AbsolutePath, session.TransferWorkRoot) ||
                IsUnderDirectory(identity.AbsolutePath, session.S1WorkRoot))
            {
                throw new InvalidDataException(
                    Localization.UiStrings.alD());
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new global::AdbBackup.BackupRecoveryException(
                Localization.UiStrings.ft(),
                ex);
        }
    }

    /// <summary>
    /// A separator is appended to the root, so /work/a is under /work but /work2/a is not. The root
    /// itself also does not count. The comparison ignores case.
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        string fullPath = Path.GetFullPath(path);
        string root = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(directory));
        return fullPath.StartsWith(
            root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lease is wrapped with an S1 cleanup lease so that disposing the wrapper releases both.
    /// If that lease cannot be acquired, the bare lease is still disposed. Errors are collected,
    /// not thrown.
    /// </summary>
    private static async Task DisposeArtifactAsync(
        AndroidBackupArtifactLease lease,
        AndroidBackupSession session,
        List<Exception> errors)
    {
        ArtifactHelper artifact;
        try
        {
            artifact = new ArtifactHelper(
                lease,
                session.AcquireS1CleanupLease());
        }
        catch (Exception ex)
        {
            AddFlattened(errors, ex);
            await TryDisposeAsync(lease, errors)
                .ConfigureAwait(false);
            return;
        }

        await TryDisposeAsync(artifact, errors)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This method never throws. It returns false and records the flattened exceptions when
    /// disposal fails.
    /// </summary>
    private static async Task<bool> TryDisposeAsync(
        IAsyncDisposable disposable,
        List<Exception> errors)
    {
        try
        {
            await disposable.DisposeAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            AddFlattened(errors, ex);
            return false;
        }
    }

    /// <summary>
    /// The message is only passed through if it is a known failure code. Any other text is replaced
    /// by the generic fF.
    /// </summary>
    private static AndroidImportRequest CreateFailure(
        string message,
        bool cleanupFailed = false)
    {
        return new AndroidImportRequest(
            false,
            global::AdbBackup.ErrorClassifier.KnownFailureCodes().Contains(message)
                ? message
                : Localization.UiStrings.fF(),
            null,
            ResultKind.Success,
            false,
            cleanupFailed,
            false,
            false,
            null,
            0,
            0,
            false,
            false);
    }

    private static IReadOnlyList<Exception> CombineExceptions(
        Exception primary,
        IReadOnlyList<Exception> others)
    {
        List<Exception> all = [];
        AddFlattened(all, primary);
        foreach (Exception other in others)
        {
            AddFlattened(all, other);
        }

        return all;
    }

    /// <summary>
    /// Nested AggregateExceptions are unwrapped at any depth, so only leaf exceptions are added.
    /// </summary>
    private static void AddFlattened(
        List<Exception> target,
        Exception exception)
    {
        if (exception is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                AddFlattened(
                    target,
                    inner);
            }

            return;
        }

        target.Add(exception);
    }

    /// <summary>
    /// The search covers aggregate children first, then the InnerException chain. It returns the
    /// first cancellation found, or null.
    /// </summary>
    private static OperationCanceledException? FindCancellation(Exception? exception)
    {
        if (exception == null)
        {
            return null;
        }

        if (exception is OperationCanceledException canceled)
        {
            return canceled;
        }

        if (exception is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.InnerExceptions)
            {
                OperationCanceledException? found = FindCancellation(inner);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return FindCancellation(exception.InnerException);
    }

    /// <summary>
    /// Every update reports bytes read against the source length. Decoded bytes, entries and target
    /// files are only sent when nonzero, with a total of 0.
    /// </summary>
    private sealed class ProgressReporter : IProgress<AndroidBackupProgress>
    {
        private readonly IProgress<FileRecordWithKind> target;
        private readonly long totalBytes;

        internal ProgressReporter(
            IProgress<FileRecordWithKind> target,
            long totalBytes)
        {
            this.target = target;
            this.totalBytes = totalBytes;
        }

        public void Report(AndroidBackupProgress value)
        {
            target.Report(new FileRecordWithKind(
                Localization.UiStrings.Bdk(),
                value.SourceBytesRead,
                totalBytes,
                TransferStage.Copying));
            if (value.DecodedArchiveBytes != 0L)
            {
                target.Report(new FileRecordWithKind(
                    Localization.UiStrings.Bdk(),
                    value.DecodedArchiveBytes,
                    0L,
                    TransferStage.Copying));
            }

            if (value.ArchiveEntries != 0)
            {
                target.Report(new FileRecordWithKind(
                    Localization.UiStrings.Bdk(),
                    value.ArchiveEntries,
                    0L,
                    TransferStage.Listing));
            }

            if (value.TargetFiles != 0)
            {
                target.Report(new FileRecordWithKind(
                    Localization.UiStrings.Bdk(),
                    value.TargetFiles,
                    0L,
                    TransferStage.Verifying));
            }
        }
    }

    /// <summary>
    /// This is the extractor used by the parameterless constructor. It passes null for the third
    /// argument of XiaomiWechatBackupExtractor.ExtractAsync.
    /// </summary>
    private sealed class DefaultBackupExtractor : IAndroidBackupExtractor
    {
        internal static readonly DefaultBackupExtractor Instance = new();

        public ValueTask<AndroidBackupExtractResult> ExtractAsync(
            IRandomAccessImageSource source,
            AndroidBackupExtractOptions options,
            IProgress<AndroidBackupProgress>? progress,
            CancellationToken cancellationToken)
        {
            return XiaomiWechatBackupExtractor.ExtractAsync(
                source,
                options,
                null,
                progress,
                cancellationToken);
        }
    }
}
