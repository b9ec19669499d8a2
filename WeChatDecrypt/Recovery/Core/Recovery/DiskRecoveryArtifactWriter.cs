/*
 * Writes recovered database candidates and report buffers to output files, and serializes writers
 * per output path with an async gate. A caller takes an OutputSession from WithUpdateLockAsync. A
 * write context then fills the FileStream, either from bytes returned by GetArtifactBytesAsync or
 * by copying the candidate's physical runs chunk by chunk. The image source is re-checked around
 * every chunk, and each write ends with a flush through to the device. CleanupCopyAsync disposes
 * the stream even when the write body failed and merges both failures. Buffers that held recovered
 * bytes are zeroed before release.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

using WeChatDecrypt.Recovery.Core.DiskImages;
using WeChatDecrypt.Recovery.Core.Models;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public static partial class DiskRecoveryArtifactWriter
{
    private static async ValueTask<OutputSession> WithUpdateLockAsync(
        string path, CancellationToken cancellation)
    {
        // Resolving to a full path and trimming a trailing separator makes different spellings of
        // one path share a single gate.
        var normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        PathGate gate;
        lock (updateLocksGate)
        {
            if (!updateLocks.TryGetValue(normalizedPath, out gate!))
            {
                gate = new PathGate();
                updateLocks.Add(normalizedPath, gate);
            }

            // The holder count is raised inside the dictionary lock, so lookup, creation and
            // counting happen as one step before the semaphore wait begins.
            var holders = gate.GetHolders();
            gate.SetHolders(holders + 1);
        }

        try
        {
            await gate.GetSemaphore().WaitAsync(cancellation).ConfigureAwait(false);
            return new OutputSession(normalizedPath, gate);
        }
        catch
        {
            // If the wait is cancelled or throws, the holder count taken above is undone; false
            // marks that the semaphore was not acquired.
            ReleaseUpdateLock(normalizedPath, gate, false);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when the file exists and ValidateFinalDatabaseUnchangedAsync completes.
    /// InputSource and InvalidProvenance failures become false, and every other exception
    /// propagates.
    /// </summary>
    internal static async ValueTask<bool> IsFinalDatabaseSafeAsync(
        string path, DiskRecoveryCandidate candidate, CancellationToken cancellation)
    {
        ValidatePath(path);
        if (!File.Exists(path)) return false;
        try
        {
            await ValidateFinalDatabaseUnchangedAsync(
                path, candidate, cancellation).ConfigureAwait(false);
            return true;
        }
        catch (DiskRecoveryMaterializationException exception) when (
            exception.IssueCode == DiskRecoveryMaterializationIssueCode.InputSource ||
            exception.IssueCode == DiskRecoveryMaterializationIssueCode.InvalidProvenance)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies runs in order and cuts each one to the bytes still owed. For runs of 100000 and 50000
    /// with totalLength 120000, the first run is copied as chunks of 65536 and 34464. The second is
    /// capped at 20000, so remaining reaches 0. Runs after that get length 0 and copy nothing.
    /// </summary>
    internal static async ValueTask CopySpecifiedRunsAsync(
        IRandomAccessImageSource source, IReadOnlyList<PhysicalRun> runs,
        long totalLength, Stream output, Action<int> onChunkWritten,
        CancellationToken cancellation)
    {
        // The rented array may be longer than 65536, so only its first chunkLength bytes are used.
        var buffer = ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            var remaining = totalLength;
            foreach (var currentRun in runs)
            {
                var runOffset = 0L;
                var runLength = Math.Min(currentRun.Length, remaining);
                while (runOffset < runLength)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The source is checked before each read and again after each write, so a
                    // change to the image stops the copy within one chunk.
                    source.VerifyUnchanged();
                    var chunkLength = checked((int)Math.Min(65536L, runLength - runOffset));
                    await ReadExactAtAsync(source,
                        checked(currentRun.SourceOffset + runOffset),
                        buffer.AsMemory(0, chunkLength), cancellation).ConfigureAwait(false);
                    await WriteAsync(output, buffer.AsMemory(0, chunkLength),
                        DiskRecoveryMaterializationIssueCode.OutputIo, cancellation).ConfigureAwait(false);
                    // Progress is reported only after the chunk has been written.
                    onChunkWritten(chunkLength);
                    cancellation.ThrowIfCancellationRequested();
                    source.VerifyUnchanged();
                    runOffset = checked(runOffset + chunkLength);
                    remaining -= chunkLength;
                }
            }
            // If the runs together are shorter than totalLength, bytes remain owed and the
            // candidate is rejected.
            if (remaining != 0)
            {
                throw new DiskRecoveryMaterializationException(
                    DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                    Resources.Messages.RecoveredRunsLengthMismatch());
            }
        }
        finally
        {
            // The whole rented array is zeroed, including any bytes past the last chunk.
            CryptographicOperations.ZeroMemory(buffer);
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// FlushAsync moves buffered bytes to the operating system, and Flush(true) then asks it to
    /// write them to the device. Only exceptions that IsCopyRuntimeException accepts are wrapped
    /// with issueCode.
    /// </summary>
    private static async ValueTask FlushAsync(
        FileStream stream, DiskRecoveryMaterializationIssueCode issueCode,
        CancellationToken cancellation)
    {
        try
        {
            await stream.FlushAsync(cancellation).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        catch (Exception exception) when (IsCopyRuntimeException(exception))
        {
            throw ToCopyException(issueCode,
                Resources.Messages.OutputFileFlushFailed(), exception);
        }
    }

    private static async ValueTask CleanupCopyAsync(
        Func<ValueTask> disposeAction, FileStream stream,
        DiskRecoveryMaterializationIssueCode issueCode)
    {
        Exception? bodyException = null;
        try
        {
            // A failure of the body is held back so that the stream is still disposed.
            await disposeAction().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            bodyException = exception;
        }

        Exception? disposeException = null;
        try
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (IsCopyRuntimeException(exception))
        {
            disposeException = ToCopyException(issueCode,
                Resources.Messages.OutputFileCloseFailed(), exception);
        }

        // When both steps fail, they are joined in an AggregateException. The exception is
        // cancellation or an ImageSourceChangedException: then it is rethrown as is with its
        // stack, and the close failure is dropped.
        if (bodyException is not null)
        {
            if (disposeException is not null &&
                bodyException is not OperationCanceledException and not ImageSourceChangedException)
            {
                throw ToCopyException(issueCode,
                    Resources.Messages.CopyAndCleanupFailed(),
                    new AggregateException(bodyException, disposeException));
            }
            ExceptionDispatchInfo.Capture(bodyException).Throw();
        }
        if (disposeException is not null)
        {
            ExceptionDispatchInfo.Capture(disposeException).Throw();
        }
    }

    /// <summary>
    /// Keeps the running byte total for one write; the checked addition throws on overflow, and
    /// Progress receives the cumulative count rather than the chunk size.
    /// </summary>
    private sealed class MaterializeProgressState
    {
        public long BytesCopied;
        public IProgress<long>? Progress;
        public Action<int>? OnChunkWritten;

        internal void Advance(int count)
        {
            BytesCopied = checked(BytesCopied + count);
            Progress?.Report(BytesCopied);
        }
    }

    /// <summary>
    /// The caller fills these fields before WriteAsync; Output must already be open.
    /// </summary>
    private sealed class CandidateWriteContext
    {
        public DiskRecoveryCandidate Candidate = null!;
        public MftRecoveryContext? Provenance;
        public IRandomAccessImageSource Source = null!;
        public CancellationToken Cancellation;
        public FileStream Output = null!;
        public Action<int> OnChunkWritten = null!;

        internal async ValueTask WriteAsync()
        {
            // A candidate resident in its deleted MFT record has no runs to copy, so its whole
            // content comes from GetArtifactBytesAsync with provenance. It is written in one call
            // and reported as a single chunk.
            if (Candidate.Allocation == DiskAllocationEvidence.ResidentInDeletedMftRecord)
            {
                if (Provenance is null)
                {
                    throw new DiskRecoveryMaterializationException(
                        DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                        Resources.Messages.MissingArtifactProvenance());
                }
                var bytes = await GetArtifactBytesAsync(
                    Source, Candidate, Provenance, true, Cancellation).ConfigureAwait(false);
                try
                {
                    await DiskRecoveryArtifactWriter.WriteAsync(Output, bytes,
                        DiskRecoveryMaterializationIssueCode.OutputIo, Cancellation).ConfigureAwait(false);
                    OnChunkWritten(bytes.Length);
                    Cancellation.ThrowIfCancellationRequested();
                }
                finally
                {
                    // The recovered bytes are cleared even when the write fails.
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            else
            {
                // For a static candidate, provenance must be present. GetArtifactBytesAsync is
                // awaited with false before any run is copied, so a failure there stops the copy
                // before output is written.
                if (IsStatic(Candidate))
                {
                    if (Provenance is null)
                    {
                        throw new DiskRecoveryMaterializationException(
                            DiskRecoveryMaterializationIssueCode.InvalidProvenance,
                            Resources.Messages.MissingStaticArtifactProvenance());
                    }
                    await GetArtifactBytesAsync(
                        Source, Candidate, Provenance, false, Cancellation).ConfigureAwait(false);
                }
                await CopySpecifiedRunsAsync(Source, Candidate.Runs, Candidate.CandidateLength,
                    Output, OnChunkWritten, Cancellation).ConfigureAwait(false);
            }

            // A last check after all bytes are written keeps a changed image from being flushed as
            // a finished file.
            Cancellation.ThrowIfCancellationRequested();
            Source.VerifyUnchanged();
            await FlushAsync(Output, DiskRecoveryMaterializationIssueCode.OutputIo, Cancellation)
                .ConfigureAwait(false);
        }
    }

    private sealed class BufferWriteContext
    {
        public FileStream Output = null!;
        public ReadOnlyMemory<byte> Data;
        public CancellationToken Cancellation;

        internal async ValueTask WriteAsync()
        {
            // Report output uses ReportIo instead of OutputIo, so its failures are told apart from
            // candidate copy failures.
            await DiskRecoveryArtifactWriter.WriteAsync(Output, Data,
                DiskRecoveryMaterializationIssueCode.ReportIo, Cancellation).ConfigureAwait(false);
            await FlushAsync(Output, DiskRecoveryMaterializationIssueCode.ReportIo, Cancellation)
                .ConfigureAwait(false);
        }
    }
}
