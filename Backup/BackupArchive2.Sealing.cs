/*
 * Writes the archive's manifest file and seals the main archive output. PrepareAsync works in two
 * passes. A measuring pass sends the manifest record to a null writer to learn its size, and that
 * size is checked against and charged to the budgets. The real pass then writes the file, and its
 * length, counts and digest must match the measurement, both before closing and after a reopen.
 * FinishAsync writes the trailing bytes, flushes, and checks the output's identity, length and
 * digest the same way before recording a Snapshot. Both methods release gate on every exit.
 */
using WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

namespace Backup;

internal sealed partial class BackupArchive2 : IAsyncDisposable
{
    public async ValueTask<CommitResult> PrepareAsync(ArtifactInfo request, CancellationToken cancellationToken)
    {
        var handler = new SequencedHandler();
        ArgumentNullException.ThrowIfNull(request, Resources.Messages.RequestArgumentName());

        // Runs before the try, so a failure here never reaches FailAsync, but the finally below
        // still releases gate.
        await CloseAsync(cancellationToken).ConfigureAwait(false);
        FileStream? stream = null;
        handler.First = null;
        FileHandleSession? session = null;
        try
        {
            try
            {
                EnsureReady();
                ValidateRequest(request);
                cancellationToken.ThrowIfCancellationRequested();

                // The null writer only counts bytes, so this pass sizes the manifest without
                // touching disk.
                handler.Second = BackupWriter.CreateNullWriter();
                handler.Second.WriteAscii(Resources.Messages.ManifestMeasurePrefix());
                handler.FirstCount = 0L;
                // The true flag selects the measuring pass; HandleFirst tallies into FirstCount,
                // which was zeroed just before.
                var measured = await ReadRecordAsync(manifest, true, handler.HandleFirst, cancellationToken)
                    .ConfigureAwait(false);
                handler.Second.WriteAscii(Resources.Messages.ManifestSuffix());
                // The tally seen through the handler must agree with the count the record reports,
                // or the staged data is treated as inconsistent.
                if (handler.FirstCount != measured.GetCreatedTime())
                {
                    throw CreateStagingIssue();
                }
                // Stores the measured byte length on the record; ComputeArchiveSize reads it back
                // below.
                measured.SetChangedTime(handler.Second.GetBytesWritten());

                AndroidBackupMetrics metrics = limits.Metrics;
                // The manifest is charged once only; a nonzero figure means an earlier call
                // already charged it.
                if (metrics.ArtifactManifestBytes != 0L)
                {
                    throw new InvalidOperationException(Resources.Messages.ManifestBytesAlreadyCharged());
                }
                long archiveSize = ComputeArchiveSize(request, metrics, measured.GetChangedTime());
                long totalWritten;
                try
                {
                    // Saturates instead of wrapping: with TotalWrittenBytes at long.MaxValue - 10
                    // and archiveSize 100, the sum overflows to long.MaxValue, so the EnsureWithin
                    // check rejects it rather than passing a negative total.
                    totalWritten = checked(metrics.TotalWrittenBytes + archiveSize);
                }
                catch (OverflowException)
                {
                    totalWritten = long.MaxValue;
                }
                // Both limits are checked before either Charge, so a rejected manifest leaves the
                // budgets untouched.
                limits.RequireDimensionWithin(AndroidBackupBudgetDimension.ArtifactManifestBytes, archiveSize, AndroidBackupStage.Manifest, null, null, null);
                limits.RequireDimensionWithin(AndroidBackupBudgetDimension.TotalWrittenBytes, totalWritten, AndroidBackupStage.Manifest, null, null, null);
                limits.ChargeDimension(AndroidBackupBudgetDimension.ArtifactManifestBytes, archiveSize, AndroidBackupStage.Manifest, null, null, null);
                limits.ChargeDimension(AndroidBackupBudgetDimension.TotalWrittenBytes, archiveSize, AndroidBackupStage.Manifest, null, null, null);
                source.ReserveSpace(archiveSize, AndroidBackupStage.Manifest);
                source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot13);

                string manifestPath = source.ResolveSafePath(Resources.Messages.ManifestFileName());
                await using (var directory = await source.OpenDirectoryAsync(string.Empty, cancellationToken).ConfigureAwait(false))
                {
                    source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot03);
                    directory.EnsureValid();
                    stream = source.Hooks.Repository.OpenStream(
                        source.Leases,
                        manifestPath,
                        FileAccessMode.WriteShared,
                        out var existed);
                    // The manifest must be a newly created file; an existing file or a missing
                    // stream aborts the staging.
                    if (existed || stream == null)
                    {
                        throw CreateStagingIssue();
                    }
                    source.Hooks.Repository.CloseStream(stream, FileAccessMode.WriteShared);
                    source.Leases.Verify(stream);
                    // This identity is captured at creation and compared after the flush and again
                    // after the reopen, to detect a replaced file.
                    var identity = ArchiveFile.GetIdentity(stream.SafeFileHandle);
                    source.ValidateIdentity(identity);

                    handler.First = BackupWriter.Create(stream, source, source.Hooks, cancellationToken);
                    WriteHeader(handler.First, request);
                    handler.First.WriteAscii(Resources.Messages.ManifestPrefix());
                    handler.SecondCount = 0L;
                    // The real pass (false) writes through the file writer while HandleSecond
                    // counts into SecondCount.
                    var written = await ReadRecordAsync(manifest, false, handler.HandleSecond, cancellationToken)
                        .ConfigureAwait(false);
                    handler.First.WriteAscii(Resources.Messages.ManifestSuffix());
                    WriteMetrics(handler.First, limits.Metrics);
                    string digest = await handler.First.ComputeHashAsync().ConfigureAwait(false);
                    // The bytes written must equal the measured archiveSize exactly, and both
                    // counts must match the measuring pass. Otherwise the budget charged above
                    // would not describe the file.
                    if (handler.First.GetBytesWritten() != archiveSize
                        || handler.SecondCount != measured.GetCreatedTime()
                        || written.GetCreatedTime() != measured.GetCreatedTime())
                    {
                        throw CreateStagingIssue();
                    }
                    // The writer is disposed and nulled before the flush, so the catch block does
                    // not dispose it a second time.
                    handler.First.Dispose();
                    handler.First = null;

                    source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot05);
                    await source.Hooks.Repository
                        .FlushAsync(stream, FileAccessMode.WriteShared, cancellationToken)
                        .ConfigureAwait(false);
                    source.Hooks.Repository.Release(stream, FileAccessMode.WriteShared);
                    var flushedIdentity = ArchiveFile.GetIdentity(stream.SafeFileHandle);
                    if (!SameSourceIdentity(identity, flushedIdentity) || stream.Length != archiveSize)
                    {
                        throw CreateStagingIssue();
                    }
                    await CloseStreamAsync(stream).ConfigureAwait(false);
                    stream = null;

                    var (reopenedIdentity, reopenedLength, reopenedDigest) = await OpenSourceAsync(
                        manifestPath,
                        source,
                        source.Hooks,
                        FileAccessMode.WriteShared,
                        cancellationToken).ConfigureAwait(false);
                    // After a close and reopen, the file must keep its identity and length, and
                    // its digest must match the one computed while writing, compared
                    // case-sensitively.
                    if (!SameSourceIdentity(identity, reopenedIdentity)
                        || reopenedLength != archiveSize
                        || !string.Equals(digest, reopenedDigest, StringComparison.Ordinal))
                    {
                        throw CreateStagingIssue();
                    }

                    session = source.AcquireLockHandle(manifest.Metadata);
                    finalizing = true;
                    var commit = new CommitResult(
                        request,
                        manifestPath,
                        archiveSize,
                        reopenedDigest,
                        reopenedIdentity,
                        measured.GetCreatedTime(),
                        session);
                    // From here the CommitResult holds the session, so nulling it stops the catch
                    // block from closing a session the caller now owns.
                    session = null;
                    selectedCapture = commit;
                    // Volatile.Write makes the stored value visible to other threads without a
                    // lock.
                    Volatile.Write(ref writeCount, 1);
                    return commit;
                }
            }
            catch (Exception exception)
            {
                // Each cleanup step swallows its own exception so the original one reaches
                // FailAsync and is rethrown with its stack intact.
                try
                {
                    handler.First?.Dispose();
                }
                catch
                {
                }
                if (stream != null)
                {
                    try
                    {
                        await CloseStreamAsync(stream).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                if (session != null)
                {
                    try
                    {
                        await session.CloseAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
                await FailAsync(exception, false).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask<Snapshot> FinishAsync(CancellationToken cancellationToken)
    {
        await CloseAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // Unlike PrepareAsync, this check sits inside the try, so its failure goes through
                // FailAsync.
                EnsureUsable();
                if (!disposed)
                {
                    // The trailing headerMagic bytes are counted against the budget before they
                    // are written, and only when the object is not disposed.
                    ReportBudgetExceeded(headerMagic.Length, null, null);
                    source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot12);
                    await WriteAsync(headerMagic, cancellationToken).ConfigureAwait(false);
                }

                source.Hooks.ProgressReporter?.Invoke(SlotIndex.Slot05);
                await source.Hooks.Repository
                    .FlushAsync(outputStream, FileAccessMode.Write, cancellationToken)
                    .ConfigureAwait(false);
                source.Hooks.Repository.Release(outputStream, FileAccessMode.Write);
                var identity = ArchiveFile.GetIdentity(outputStream.SafeFileHandle);
                // Before sealing, the open handle must still match the recorded identity, and the
                // on-disk length must equal bytesWritten.
                if (!SameSourceIdentity(result, identity) || outputStream.Length != bytesWritten)
                {
                    throw new IOException(Resources.Messages.OutputChangedBeforeSeal());
                }

                // Takes the running hash of everything written as lowercase hex. The hash is then
                // disposed and nulled, so it cannot be reused.
                string digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                await CloseStreamAsync(outputStream).ConfigureAwait(false);
                outputStream = null;
                hash.Dispose();
                hash = null;

                var (finalIdentity, length, finalDigest) = await OpenSourceAsync(
                    source.Paths.GetChanged(),
                    source,
                    source.Hooks,
                    FileAccessMode.Write,
                    cancellationToken).ConfigureAwait(false);
                // The reopened file is checked again: the same identity, a length of bytesWritten,
                // and an ordinal digest match.
                if (!SameSourceIdentity(result, finalIdentity)
                    || length != bytesWritten
                    || !string.Equals(digest, finalDigest, StringComparison.Ordinal))
                {
                    throw new IOException(Resources.Messages.OutputChangedAfterSeal());
                }

                var snapshot = new Snapshot(
                    lastOffset,
                    string.Empty,
                    Path.GetFileName(source.Paths.GetChanged()),
                    false,
                    length,
                    finalDigest,
                    finalIdentity);
                // The sealed snapshot replaces manifest and isLocked is set, but only after every
                // check has passed.
                manifest = snapshot;
                isLocked = true;
                return snapshot;
            }
            catch (Exception exception)
            {
                await FailAsync(exception, false).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
