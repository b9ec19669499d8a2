/*
 * Extracts one application's files from a phone maker's backup, reading either a file on disk or a
 * random-access image source. Both entry points open an ExtractSession, charge and bind the source
 * against its budgets, and then hand off to ExtractCoreAsync. That method reads the container
 * header and opens the crypto session, unlocking the key when the backup is encrypted. It then
 * chains the decrypt and inflate streams, walks the tar entries into a workspace archive, and
 * commits the result into a lease. ProgressAggregator merges byte counts and budget metrics into
 * progress values that never go down. An AsyncLocal key stops a progress callback from starting
 * the same extraction again while it is running.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using global::Acquisition;
using global::AndroidBackupCrypto;
using global::Backup;
using WeChatDecrypt.Recovery.Core.DiskImages;

/// <summary>
/// Extracts the target application's files from a Xiaomi backup supplied as a
/// regular file or as an image source.
/// </summary>
/// <remarks>
/// Reported progress is monotonic.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class XiaomiWechatBackupExtractor
{
    /// <summary>
    /// One AndroidBackupSource is built on first use and shared by every extraction in the process.
    /// ExecutionAndPublication makes sure that concurrent first callers still see a single
    /// instance.
    /// </summary>
    private static readonly Lazy<AndroidBackupSource> backupSource = new(
        static () => new AndroidBackupSource(null, 8192, 1024, 64),
        LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Holds the cache key of the extraction whose progress callback is running on this async flow.
    /// Each call chain sees its own value, and a nested call reads it to detect reentry.
    /// </summary>
    private static readonly AsyncLocal<CacheKey?> activeCacheKey = new();

    /// <summary>
    /// Public file entry point. It passes no migration dependencies to the shared core.
    /// </summary>
    public static ValueTask<AndroidBackupExtractResult> ExtractFileAsync(
        string sourcePath,
        AndroidBackupExtractOptions options,
        AndroidBackupPassword? password = null,
        IProgress<AndroidBackupProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        ExtractFileCore(sourcePath, options, password, progress, null, cancellationToken);

    /// <summary>
    /// Opens the file and charges its length against the source budget before any image source is
    /// built. It then hands the handle to a FileImageSource and binds the session to that source's
    /// length and identity. Budget failures at either step come back as a failure result with no
    /// diagnostics, not as an exception.
    /// </summary>
    internal static async ValueTask<AndroidBackupExtractResult> ExtractFileCore(
        string sourcePath,
        AndroidBackupExtractOptions options,
        AndroidBackupPassword? password,
        IProgress<AndroidBackupProgress>? progress,
        TreeMigrationPlan? dependencies,
        CancellationToken cancellationToken)
    {
        ExtractSession session = ExtractSession.Open(options, null);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath, nameof(sourcePath));
        cancellationToken.ThrowIfCancellationRequested();
        // Created before the file is opened so that its ByteReporter can be given to the image
        // source and count bytes read from the start.
        ProgressAggregator sourceProgress = new(progress);
        await using ArchiveFile archiveFile = await ArchiveFile.OpenAsync(
            sourcePath,
            cancellationToken).ConfigureAwait(false);
        try
        {
            // Charges the on-disk length first, so an oversized file is rejected before an image
            // source is created over it.
            session.ChargeSourceBytes(archiveFile.Length);
        }
        catch (BudgetException exception)
        {
            return CreateFailureResult(
                exception.Issue,
                Array.Empty<AndroidBackupDiagnostic>(),
                session.Budget.Metrics);
        }

        // TakeHandle moves the open handle into the image source. The source is capped at the
        // session's MaximumSourceBytes and reports every byte read through the aggregator.
        await using FileImageSource source = await FileImageSource.OpenOwnedHandleAsync(
            archiveFile.TakeHandle(),
            session.Budget.Limits.MaximumSourceBytes,
            sourceProgress.ByteReporter,
            cancellationToken).ConfigureAwait(false);
        long sourceLength = source.Length;
        ImageSourceIdentity initialIdentity = source.Identity;
        try
        {
            // Bind records the length and identity taken just above. Each later VerifyUnchanged
            // call checks the source against this state.
            session.Bind(sourceLength, initialIdentity);
        }
        catch (BudgetException exception)
        {
            return CreateFailureResult(
                exception.Issue,
                Array.Empty<AndroidBackupDiagnostic>(),
                session.Budget.Metrics);
        }
        // Confirms that the source still matches the identity it was just bound to before the core
        // begins reading.
        source.VerifyUnchanged();
        return await ExtractCoreAsync(
            source,
            session,
            password,
            sourceProgress,
            dependencies,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Public entry point for a caller-supplied image source. Like the file variant, it passes no
    /// migration dependencies.
    /// </summary>
    public static ValueTask<AndroidBackupExtractResult> ExtractAsync(
        IRandomAccessImageSource source,
        AndroidBackupExtractOptions options,
        AndroidBackupPassword? password = null,
        IProgress<AndroidBackupProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        ExtractSourceCore(source, options, password, progress, null, cancellationToken);

    /// <summary>
    /// Same flow as ExtractFileCore minus the file-opening and source-byte charge. Here the caller
    /// owns the source, and this method never disposes it.
    /// </summary>
    internal static async ValueTask<AndroidBackupExtractResult> ExtractSourceCore(
        IRandomAccessImageSource source,
        AndroidBackupExtractOptions options,
        AndroidBackupPassword? password,
        IProgress<AndroidBackupProgress>? progress,
        TreeMigrationPlan? dependencies,
        CancellationToken cancellationToken)
    {
        ExtractSession session = ExtractSession.Open(options, null);
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        cancellationToken.ThrowIfCancellationRequested();
        long sourceLength = source.Length;
        ImageSourceIdentity initialIdentity = source.Identity;
        try
        {
            session.Bind(sourceLength, initialIdentity);
        }
        catch (BudgetException exception)
        {
            return CreateFailureResult(
                exception.Issue,
                Array.Empty<AndroidBackupDiagnostic>(),
                session.Budget.Metrics);
        }
        source.VerifyUnchanged();
        return await ExtractCoreAsync(
            source,
            session,
            password,
            new ProgressAggregator(progress),
            dependencies,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps an issue code to the status returned to callers. TargetPackageMissing maps to NotFound,
    /// and the listed unsupported-format, budget, workspace and reentrancy codes map to Pending.
    /// None throws, because a failure must carry a real code, and every code not listed maps to
    /// Rejected. For example, UnsupportedKdfProfile yields Pending, while a code outside the list
    /// yields Rejected.
    /// </summary>
    internal static AndroidBackupExtractStatus MapIssueToStatus(AndroidBackupIssueCode code) =>
        code switch
        {
            AndroidBackupIssueCode.TargetPackageMissing => AndroidBackupExtractStatus.NotFound,
            AndroidBackupIssueCode.UnsupportedContainer or
            AndroidBackupIssueCode.PasswordRequired or
            AndroidBackupIssueCode.UnsupportedMiuiEnvelopeVersion or
            AndroidBackupIssueCode.UnsupportedAndroidBackupVersion or
            AndroidBackupIssueCode.UnsupportedCompressionProfile or
            AndroidBackupIssueCode.UnsupportedEncryptionProfile or
            AndroidBackupIssueCode.UnsupportedKdfProfile or
            AndroidBackupIssueCode.UnsupportedZlibDictionary or
            AndroidBackupIssueCode.UnsupportedPaxProfile or
            AndroidBackupIssueCode.SourceBudgetExceeded or
            AndroidBackupIssueCode.HeaderBudgetExceeded or
            AndroidBackupIssueCode.DecodedArchiveBudgetExceeded or
            AndroidBackupIssueCode.EntryBudgetExceeded or
            AndroidBackupIssueCode.TargetFileBudgetExceeded or
            AndroidBackupIssueCode.TargetDirectoryBudgetExceeded or
            AndroidBackupIssueCode.SingleFileBudgetExceeded or
            AndroidBackupIssueCode.TargetByteBudgetExceeded or
            AndroidBackupIssueCode.PathBudgetExceeded or
            AndroidBackupIssueCode.PathIndexBudgetExceeded or
            AndroidBackupIssueCode.ManifestBudgetExceeded or
            AndroidBackupIssueCode.InsufficientWorkDriveSpace or
            AndroidBackupIssueCode.UnsupportedTarEntryType or
            AndroidBackupIssueCode.CleanupPending or
            AndroidBackupIssueCode.WorkRootSecurityProfileUnsupported or
            AndroidBackupIssueCode.LeaseNameCollisionExhausted or
            AndroidBackupIssueCode.ReentrantOperation or
            AndroidBackupIssueCode.TotalWrittenBudgetExceeded =>
                AndroidBackupExtractStatus.Pending,
            AndroidBackupIssueCode.None => throw new ArgumentOutOfRangeException(nameof(code)),
            _ => AndroidBackupExtractStatus.Rejected,
        };

    /// <summary>
    /// Identifies one extraction by source hash, scope and work-root identity. A callback that
    /// starts an extraction with an equal key is refused as reentrant.
    /// </summary>
    private readonly struct CacheKey : IEquatable<CacheKey>
    {
        private readonly string sourceHash;
        private readonly string scopeKey;
        /// <summary>
        /// Compared by volume identifier and 128-bit file id, so the work root is matched as a
        /// file-system object rather than by the path string used to open it.
        /// </summary>
        private readonly FileIdentity workRootIdentity;

        internal CacheKey(string sourceHash, string scopeKey, FileIdentity workRootIdentity)
        {
            this.sourceHash = sourceHash;
            this.scopeKey = scopeKey;
            this.workRootIdentity = workRootIdentity;
        }

        /// <summary>
        /// Hash and scope key compare ordinally, but the work volume identifier ignores case. Two
        /// keys whose volume identifiers differ only by letter case are therefore equal.
        /// </summary>
        public bool Equals(CacheKey other) =>
            string.Equals(sourceHash, other.sourceHash, StringComparison.Ordinal) &&
            string.Equals(scopeKey, other.scopeKey, StringComparison.Ordinal) &&
            workRootIdentity.VolumeSerial == other.workRootIdentity.VolumeSerial &&
            workRootIdentity.FileId == other.workRootIdentity.FileId &&
            string.Equals(
                workRootIdentity.Path,
                other.workRootIdentity.Path,
                StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object? obj) =>
            obj is CacheKey other && Equals(other);

        /// <summary>
        /// Uses the same comparer for each field as Equals, including the case-insensitive one for
        /// the volume identifier, so equal keys always hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            StringComparer.Ordinal.GetHashCode(sourceHash),
            StringComparer.Ordinal.GetHashCode(scopeKey),
            workRootIdentity.VolumeSerial,
            workRootIdentity.FileId,
            StringComparer.OrdinalIgnoreCase.GetHashCode(workRootIdentity.Path));
    }

    /// <summary>
    /// Merges source byte counts and budget metrics into one progress value that only grows, and
    /// forwards it to the caller's IProgress if one was given.
    /// </summary>
    private sealed class ProgressAggregator
    {
        private readonly IProgress<AndroidBackupProgress>? target;
        private readonly ByteCountProgress byteReporter;
        /// <summary>
        /// Stays null until ExtractCoreAsync sets it. Byte reports sent before then run the
        /// callback with a null active key.
        /// </summary>
        private CacheKey? cacheKey;
        private readonly object gate = new();
        /// <summary>
        /// All counters start at zero. Each later report can only raise them.
        /// </summary>
        private AndroidBackupProgress current = new(0L, 0L, 0, 0, 0L);

        internal ProgressAggregator(IProgress<AndroidBackupProgress>? target)
        {
            this.target = target;
            byteReporter = new ByteCountProgress(this);
        }

        /// <summary>
        /// Exposed as a plain byte counter, so the image source can report read totals without
        /// knowing about the other metrics.
        /// </summary>
        internal IProgress<long> ByteReporter => byteReporter;

        internal void SetCacheKey(CacheKey value) => cacheKey = value;

        /// <summary>
        /// Turns a budget metrics snapshot into a progress value. Each field then goes through the
        /// same maximum merge as any other report.
        /// </summary>
        internal void ReportMetrics(AndroidBackupMetrics metrics)
        {
            ArgumentNullException.ThrowIfNull(metrics);
            Report(new AndroidBackupProgress(
                metrics.SourceBytesRead,
                metrics.DecodedArchiveBytes,
                metrics.ArchiveEntries,
                metrics.TargetFiles,
                metrics.TargetPayloadBytes));
        }

        /// <summary>
        /// Used for the committed metrics. Any value lower than one already reported is held at the
        /// earlier figure.
        /// </summary>
        internal void ForwardMetrics(AndroidBackupMetrics metrics)
        {
            ReportMetrics(metrics);
        }

        /// <summary>
        /// Raises only the source byte count. The other fields come from the current copy, and the
        /// final merge happens under the lock.
        /// </summary>
        private void Report(long sourceBytesRead)
        {
            if (sourceBytesRead < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceBytesRead));
            }

            // For example, if current shows 4096 bytes read and the new report says 1024, the copy
            // keeps 4096.
            AndroidBackupProgress next = current with { SourceBytesRead = Math.Max(current.SourceBytesRead, sourceBytesRead) };
            Report(next);
        }

        /// <summary>
        /// Takes the field-wise maximum of current and next under the lock, then reports outside
        /// it, so a slow callback never blocks other reporters. If reports arrive with 10 entries
        /// and then 8, the caller sees 10 both times.
        /// </summary>
        private void Report(AndroidBackupProgress next)
        {
            AndroidBackupProgress effective;
            // The lock makes concurrent byte and metrics reports merge without losing either one's
            // maximum.
            lock (gate)
            {
                effective = new AndroidBackupProgress(
                    Math.Max(current.SourceBytesRead, next.SourceBytesRead),
                    Math.Max(current.DecodedArchiveBytes, next.DecodedArchiveBytes),
                    Math.Max(current.ArchiveEntries, next.ArchiveEntries),
                    Math.Max(current.TargetFiles, next.TargetFiles),
                    Math.Max(current.TargetBytesWritten, next.TargetBytesWritten));
                current = effective;
            }

            // With no target the merged state is still kept, so later reports keep building on the
            // highest values.
            if (target is null)
            {
                return;
            }
            // Sets this extraction's key for the length of the callback and restores the previous
            // value in finally. Code inside the callback can then see which extraction is in
            // progress, and an outer extraction's key comes back afterwards.
            CacheKey? previous = activeCacheKey.Value;
            activeCacheKey.Value = cacheKey;
            try
            {
                target.Report(effective);
            }
            finally
            {
                activeCacheKey.Value = previous;
            }
        }

        /// <summary>
        /// Adapter that sends IProgress&lt;long&gt; reports to the owner's byte-count overload.
        /// </summary>
        private sealed class ByteCountProgress : IProgress<long>
        {
            private readonly ProgressAggregator owner;

            internal ByteCountProgress(ProgressAggregator owner)
            {
                this.owner = owner;
            }

            public void Report(long value) => owner.Report(value);
        }
    }

    /// <summary>
    /// Runs the full pipeline and owns every stream and staging object it creates. A
    /// BudgetException becomes a failure result, while any other exception is rethrown after
    /// cleanup. Each resource variable is set to null once ownership has moved on, so the cleanup
    /// after the try disposes only what this method still holds.
    /// </summary>
    private static async ValueTask<AndroidBackupExtractResult> ExtractCoreAsync(
        IRandomAccessImageSource source,
        ExtractSession session,
        AndroidBackupPassword? password,
        ProgressAggregator progress,
        TreeMigrationPlan? dependencies,
        CancellationToken cancellationToken)
    {
        // Collects diagnostics under the session budget. The same log feeds both the artifact info
        // and any failure result.
        DiagnosticLog diagnostics = new(session.Budget);
        BackupStream? backupStream = null;
        global::AndroidBackupCrypto.BackupSession? cryptoSession = null;
        CipherContext? cipher = null;
        Stream? progressStream = null;
        Stream? decryptedStream = null;
        Stream? payloadStream = null;
        AndroidBackupWorkspace? workspace = null;
        BackupArchive2? archive = null;
        CommitResult? commit = null;
        global::Backup.BackupSession? committed = null;
        AndroidBackupIssue? failure = null;
        Exception? internalFailure = null;
        try
        {
            // The inner try sorts failures into a reported issue or an internal exception. The
            // outer finally closes streams in every case, including the early reentrancy return.
            try
            {
                source.VerifyUnchanged();
                FileIdentity workRootIdentity;
                // The work root is opened only long enough to read its identity for the cache key,
                // and is closed before the backup is read.
                await using (DirectoryHandle workRoot = await DirectoryHandle.OpenAsync(
                    session.Options.WorkRoot,
                    cancellationToken).ConfigureAwait(false))
                {
                    workRootIdentity = workRoot.GetIdentity();
                }

                CacheKey cacheKey = new(
                    session.GetSourceIdentity().Sha256,
                    session.GetScopeKey(),
                    workRootIdentity);
                // A matching key means the call came from inside this same extraction's progress
                // callback. It is refused with ReentrantOperation, which maps to Pending.
                CacheKey? active = activeCacheKey.Value;
                if (active.HasValue && active.GetValueOrDefault().Equals(cacheKey))
                {
                    return CreateFailureResult(
                        new AndroidBackupIssue(
                            AndroidBackupIssueCode.ReentrantOperation,
                            AndroidBackupStage.Preflight,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null),
                        diagnostics.GetEntries(),
                        session.Budget.Metrics);
                }

                // Set only after the reentrancy check passes, so callbacks from this run carry
                // this key.
                progress.SetCacheKey(cacheKey);
                // The shared backup source checks the work root against the session. Its Canceled
                // and RootChanged outcomes are turned into exceptions and handled by the general
                // catch.
                BackupSegment workRootCheck = await backupSource.Value.ReadBackupAsync(
                    session,
                    cancellationToken).ConfigureAwait(false);
                if (workRootCheck.Segment == WorkRootCheckStatus.Canceled)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                if (workRootCheck.Segment == WorkRootCheckStatus.RootChanged)
                {
                    throw new AndroidBackupOperationException(
                        AndroidBackupOperationFailureKind.RootChanged,
                        AndroidBackupCleanupStatus.NotStarted,
                        null);
                }

                source.VerifyUnchanged();
                // Passing null progress leaves reporting to the explicit ReportMetrics calls that
                // follow each stage.
                backupStream = new BackupStream(source, session, null);
                ContainerHeader header = await ContainerHeaderReader.ReadAsync(
                    backupStream,
                    cancellationToken).ConfigureAwait(false);
                // The source is rechecked after every stage that reads from it, so a change midway
                // stops the run.
                source.VerifyUnchanged();
                progress.ReportMetrics(session.Budget.Metrics);
                cryptoSession = await AndroidBackupReader.OpenAsync(
                    backupStream,
                    header,
                    cancellationToken).ConfigureAwait(false);
                source.VerifyUnchanged();
                progress.ReportMetrics(session.Budget.Metrics);

                // Defaults for an unencrypted backup: no key checksum and structural integrity
                // only.
                ChecksumKind checksumKind = ChecksumKind.None;
                AndroidBackupIntegrityLevel integrityLevel = AndroidBackupIntegrityLevel.Structural;
                // Only the Aes256 profile unlocks a key with the password. Any other encryption
                // value continues with the defaults above.
                if (cryptoSession.Encryption == CryptoProfile.Aes256)
                {
                    cipher = BackupCipher.UnlockKeyEnvelope(cryptoSession, password);
                    checksumKind = cipher.Mode;
                    integrityLevel = AndroidBackupIntegrityLevel.LegacyKeyChecksumAndStructural;
                    // The fallback checksum mode still succeeds, but it is recorded as a
                    // diagnostic at the KDF stage.
                    if (checksumKind == ChecksumKind.Low8Fallback)
                    {
                        diagnostics.Add(new AndroidBackupDiagnostic(
                            AndroidBackupDiagnosticCode.Version1Low8FallbackUsed,
                            AndroidBackupStage.Kdf,
                            null,
                            null));
                    }
                }

                source.VerifyUnchanged();
                progress.ReportMetrics(session.Budget.Metrics);
                // The workspace is created only after the header and key checks pass, so rejected
                // backups leave no staging directory.
                workspace = await AndroidBackupWorkspace.OpenAsync(
                    session,
                    dependencies,
                    cancellationToken).ConfigureAwait(false);

                // Builds the decode chain from the raw backup stream. When encrypted, a
                // budget-counting stream feeds the decryptor. After that comes either zlib
                // inflation or a buffered pass-through. CloseStreamsAsync later disposes these
                // layers from outermost to innermost.
                Stream decoderInput = backupStream;
                if (cipher is not null)
                {
                    source.VerifyUnchanged();
                    progressStream = new ProgressStream(backupStream, session.Budget, true);
                    decryptedStream = BackupCipher.OpenDecryptedStream(progressStream, cipher, true);
                    decoderInput = decryptedStream;
                }

                // Any compression value other than Zlib is read through BufferedProgressStream
                // rather than ZlibInflateStream.
                if (cryptoSession.Compression != CompressionKind.Zlib)
                {
                    payloadStream = new BufferedProgressStream(decoderInput, session.Budget, true);
                }
                else
                {
                    payloadStream = new ZlibInflateStream(decoderInput, session.Budget, true);
                }

                archive = new BackupArchive2(workspace, session.Budget);
                BackupEntryExtractor extractor = new(workspace.StagingRootPath, session.Budget);
                TarEntryReader tarReader = new(payloadStream, session.Budget);
                bool targetFound = false;
                // Reads tar records until the reader returns null. Each record is staged or
                // skipped, and progress is reported after every entry.
                while (true)
                {
                    PayloadRecord? record = await tarReader.ReadNextEntryAsync(cancellationToken).ConfigureAwait(false);
                    if (record is null)
                    {
                        break;
                    }

                    BackupFileEntry entry = extractor.Extract(record);
                    foreach (AndroidBackupDiagnostic diagnostic in entry.GetDiagnostics())
                    {
                        // Diagnostics are copied into the session log so they outlive the entry
                        // that raised them.
                        diagnostics.Add(diagnostic.Copy());
                    }

                    // Entries the extractor did not materialize are dropped. A file's remaining
                    // data must still be skipped so the reader lands on the next header, while a
                    // directory has no data to skip.
                    if (!entry.GetIsMaterialized())
                    {
                        if (record.Kind == PayloadKind.File)
                        {
                            await tarReader.SkipRemainingAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // At least one materialized entry marks the target as found.
                        targetFound = true;
                        if (record.Kind == PayloadKind.Directory)
                        {
                            await archive.StartWriteAsync(entry, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            // Non-directory entries stream their data straight from the tar reader
                            // into the archive.
                            await archive.WriteFromSourceAsync(entry, tarReader, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    progress.ReportMetrics(session.Budget.Metrics);
                }

                // The terminator is read after the loop so the archive's end is checked and not
                // just assumed.
                await tarReader.ReadTerminatorAsync(cancellationToken).ConfigureAwait(false);
                source.VerifyUnchanged();
                progress.ReportMetrics(session.Budget.Metrics);
                // Raised as a BudgetException so the catch below turns it into a failure result
                // with status NotFound.
                if (!targetFound)
                {
                    throw new BudgetException(new AndroidBackupIssue(
                        AndroidBackupIssueCode.TargetPackageMissing,
                        AndroidBackupStage.Manifest,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null));
                }

                await archive.FinishAsync(cancellationToken).ConfigureAwait(false);
                source.VerifyUnchanged();
                // Records the container and crypto profile, checksum mode, integrity level and
                // collected diagnostics for the commit.
                ArtifactInfo artifact = new(
                    session.GetScopeKey(),
                    session.GetSourceIdentity(),
                    header.Format,
                    header.Version,
                    header.Length,
                    cryptoSession.Version,
                    cryptoSession.Compression,
                    cryptoSession.Encryption,
                    checksumKind,
                    integrityLevel,
                    diagnostics.GetEntries());
                source.VerifyUnchanged();
                // PrepareAsync returns a pending commit. From here until validation, cleanup would
                // dispose that commit.
                commit = await archive.PrepareAsync(artifact, cancellationToken).ConfigureAwait(false);
                source.VerifyUnchanged();
                progress.ReportMetrics(session.Budget.Metrics);
                source.VerifyUnchanged();
                // Once validation returns a committed session, the pending commit and workspace
                // are set to null so no later cleanup disposes them.
                committed = await archive.ValidateAsync(commit, cancellationToken).ConfigureAwait(false);
                commit = null;
                workspace = null;
                // Cancellation seen at this point is only recorded. The commit has already
                // happened, so the run still succeeds.
                if (committed.LeaveOpen() || cancellationToken.IsCancellationRequested)
                {
                    diagnostics.Record(new AndroidBackupDiagnostic(
                        AndroidBackupDiagnosticCode.CancellationObservedAfterCommit,
                        AndroidBackupStage.PostCommit,
                        null,
                        null));
                }

                source.VerifyUnchanged();
                // The committed session's metrics are merged like any other report, so no field
                // drops below an earlier value.
                progress.ForwardMetrics(committed.Metrics());
                source.VerifyUnchanged();
                // The lease takes the committed session. Clearing the local keeps any later
                // cleanup from disposing what the caller now holds.
                AndroidBackupArtifactLease lease = new(committed);
                committed = null;
                IReadOnlyList<AndroidBackupDiagnostic> completedDiagnostics = diagnostics.GetEntries();
                AndroidBackupMetrics finalMetrics = lease.Summary.Metrics;
                // The archive is disposed here on success. On failure, TryCleanupAsync disposes it
                // instead.
                if (archive is not null)
                {
                    await archive.DisposeAsync().ConfigureAwait(false);
                    archive = null;
                }

                return AndroidBackupExtractResult.CreateSuccess(
                    completedDiagnostics,
                    finalMetrics,
                    lease);
            }
            catch (BudgetException firstFailure)
            {
                failure = firstFailure.Issue;
            }
            catch (Exception firstFailure)
            {
                internalFailure = firstFailure;
            }
        }
        finally
        {
            // The flag tells CloseStreamsAsync whether to swallow its own disposal errors so the
            // original failure stays the one reported.
            await CloseStreamsAsync(
                payloadStream,
                decryptedStream,
                progressStream,
                cipher,
                cryptoSession,
                backupStream,
                failure is not null || internalFailure is not null).ConfigureAwait(false);
        }

        // Cleanup runs before the rethrow. If cleanup also fails, the original exception is
        // wrapped in an AndroidBackupCleanupException with Pending status. Otherwise it is
        // rethrown with its original stack.
        if (internalFailure is not null)
        {
            await CleanupAsync(committed, commit, archive, workspace, internalFailure).ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(internalFailure).Throw();
            throw internalFailure;
        }

        // An issue failure becomes a result first, so a cleanup failure can carry that result
        // inside its exception.
        AndroidBackupExtractResult operationResult = CreateFailureResult(
            failure!,
            diagnostics.GetEntries(),
            session.Budget.Metrics);
        await CleanupAsync(committed, commit, archive, workspace, operationResult).ConfigureAwait(false);
        return operationResult;
    }

    /// <summary>
    /// Disposes the stream chain from outermost to innermost, then the cipher, the crypto session
    /// and the raw backup stream. Each step has its own try so one failure never skips the rest.
    /// After a successful run, the first disposal error is rethrown with its stack. After a failed
    /// run, all disposal errors are dropped.
    /// </summary>
    private static async ValueTask CloseStreamsAsync(
        Stream? payloadStream,
        Stream? decryptedStream,
        Stream? progressStream,
        CipherContext? cipher,
        global::AndroidBackupCrypto.BackupSession? cryptoSession,
        BackupStream? backupStream,
        bool operationFailed)
    {
        Exception? firstFailure = null;
        try
        {
            if (payloadStream is not null)
            {
                await payloadStream.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            firstFailure ??= exception;
        }
        try
        {
            if (decryptedStream is not null)
            {
                // After a failure, the decrypted stream is closed through
                // BackupCipher.DisposeStreamAsync rather than its own DisposeAsync.
                if (operationFailed)
                {
                    await BackupCipher.DisposeStreamAsync(decryptedStream).ConfigureAwait(false);
                }
                else
                {
                    await decryptedStream.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception)
        {
            firstFailure ??= exception;
        }
        try
        {
            if (progressStream is not null)
            {
                await progressStream.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            firstFailure ??= exception;
        }
        try
        {
            cipher?.Dispose();
        }
        catch (Exception exception)
        {
            firstFailure ??= exception;
        }
        try
        {
            cryptoSession?.Dispose();
        }
        catch (Exception exception)
        {
            firstFailure ??= exception;
        }
        try
        {
            backupStream?.Dispose();
        }
        catch (Exception exception)
        {
            firstFailure ??= exception;
        }
        if (firstFailure is not null && !operationFailed)
        {
            ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }
    }

    /// <summary>
    /// Every failure result takes its status from MapIssueToStatus. An issue code of None would
    /// therefore throw here.
    /// </summary>
    private static AndroidBackupExtractResult CreateFailureResult(
        AndroidBackupIssue issue,
        IReadOnlyList<AndroidBackupDiagnostic> diagnostics,
        AndroidBackupMetrics metrics) =>
        AndroidBackupExtractResult.CreateFailure(MapIssueToStatus(issue.Code), issue, diagnostics, metrics);

    /// <summary>
    /// Used when the run ended with a failure result. Incomplete cleanup raises an exception that
    /// carries that result along with Pending cleanup status.
    /// </summary>
    private static async ValueTask CleanupAsync(
        global::Backup.BackupSession? committed,
        CommitResult? commit,
        BackupArchive2? archive,
        AndroidBackupWorkspace? workspace,
        AndroidBackupExtractResult primary)
    {
        if (!await TryCleanupAsync(committed, commit, archive, workspace).ConfigureAwait(false))
        {
            throw new AndroidBackupCleanupException(
                primary,
                AndroidBackupIssueDefaults.CreateDefault(),
                AndroidBackupCleanupStatus.Pending);
        }
    }

    /// <summary>
    /// Same as the overload above, but for an internal exception, which becomes the inner failure
    /// of the cleanup exception.
    /// </summary>
    private static async ValueTask CleanupAsync(
        global::Backup.BackupSession? committed,
        CommitResult? commit,
        BackupArchive2? archive,
        AndroidBackupWorkspace? workspace,
        Exception primary)
    {
        if (!await TryCleanupAsync(committed, commit, archive, workspace).ConfigureAwait(false))
        {
            throw new AndroidBackupCleanupException(
                primary,
                AndroidBackupIssueDefaults.CreateDefault(),
                AndroidBackupCleanupStatus.Pending);
        }
    }

    /// <summary>
    /// Tries to dispose the committed session, the pending commit, the archive and the workspace,
    /// in that order, skipping any that are null. Every disposal is attempted even after one
    /// throws. The exceptions themselves are discarded, and only whether all of them succeeded is
    /// returned.
    /// </summary>
    private static async ValueTask<bool> TryCleanupAsync(
        global::Backup.BackupSession? committed,
        CommitResult? commit,
        BackupArchive2? archive,
        AndroidBackupWorkspace? workspace)
    {
        bool clean = true;
        if (committed is not null)
        {
            try
            {
                await committed.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                clean = false;
            }
        }
        if (commit is not null)
        {
            try
            {
                await commit.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                clean = false;
            }
        }
        if (archive is not null)
        {
            try
            {
                await archive.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                clean = false;
            }
        }
        if (workspace is not null)
        {
            try
            {
                // The workspace is released through DisposeCoreAsync rather than a public dispose.
                await workspace.DisposeCoreAsync().ConfigureAwait(false);
            }
            catch
            {
                clean = false;
            }
        }
        return clean;
    }
}
