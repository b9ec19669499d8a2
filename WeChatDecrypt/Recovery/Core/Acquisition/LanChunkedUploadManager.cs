/*
 * Keeps in-memory upload sessions that receive a file as numbered chunks of one fixed size, with
 * the last chunk possibly shorter, each written at its offset into a per-session partial file.
 * InitSession checks the size and chunk layout, reserves disk space against the other active
 * sessions, and then either joins a matching session or creates an empty partial file. WriteChunk
 * hashes, writes and records each chunk. CompleteSession rehashes the partial file, checks the
 * whole-file digest and moves the file to its target name. Each session's chunkLock orders writes,
 * completion and state changes, while gate guards the session table and the fields that snapshots
 * read.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Acquisition;

/// <summary>
/// Owns chunked upload sessions keyed by an unguessable upload id. Each session has its own
/// lock for state-changing operations, and one manager-wide lock serialises the disk writes.
/// Every received chunk is recorded with its SHA-256 digest so that a retried chunk is
/// accepted only when it carries the same bytes.
/// </summary>
public sealed class LanChunkedUploadManager : IAsyncDisposable
{
    private const int MaximumSessions = 128;
    /// <summary>
    /// Caps the length of a session's chunkHashes array; InitSession compares it with the last
    /// chunk index, (totalBytes - 1) / chunkSize.
    /// </summary>
    private const int MaximumChunksPerSession = 262_144;
    private const int MaximumChunkSize = 8_388_608;
    /// <summary>
    /// Headroom left free on the target volume: both the reservation in InitSession and the
    /// per-write check in WriteChunk subtract it from the available bytes first.
    /// </summary>
    private const long MinimumFreeDiskBytes = 2_147_483_648L;
    private const long DefaultMaximumFileBytes = 68_719_476_736L;

    private readonly string targetDirectory;
    private readonly long maximumFileBytes;
    /// <summary>
    /// Reports free bytes for a directory; it can be injected through the constructor and otherwise
    /// defaults to GetAvailableFileSystemBytes.
    /// </summary>
    private readonly Func<string, long> getAvailableBytes;
    /// <summary>
    /// Guards the sessions table, disposalTask and every session field that CreateStatus and
    /// CreateSnapshot read, so that a snapshot never sees a half-applied update.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Shared by all sessions, so at most one chunk write touches the disk at a time; it is always
    /// taken after the session's own chunkLock.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1);
    private readonly Dictionary<string, UploadSession> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Non-null once disposal has begun; from then on InitSession and GetSession throw
    /// ObjectDisposedException.
    /// </summary>
    private Task? disposalTask;

    public LanChunkedUploadManager(
        string targetDirectory, long maximumFileBytes = DefaultMaximumFileBytes,
        Func<string, long>? getAvailableBytes = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumFileBytes);
        this.targetDirectory = Path.GetFullPath(targetDirectory);
        this.maximumFileBytes = maximumFileBytes;
        this.getAvailableBytes = getAvailableBytes ?? GetAvailableFileSystemBytes;
    }

    public LanUploadStatus InitSession(
        string fileName, long totalBytes, int chunkSize, string? expectedFileSha256 = null,
        long? sourceStamp = null)
    {
        // Resolved before any other check, so a bad name fails before the size checks and before
        // any lock is taken.
        var safeFileName = LanBackupTransferProtocol.ResolveSafeTargetPath(targetDirectory, fileName);
        var expectedDigest = NormalizeDigest(expectedFileSha256);
        if (totalBytes <= 0 || totalBytes > maximumFileBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(totalBytes));
        }

        // Worked example: totalBytes 10 and chunkSize 4 give (10 - 1) / 4 = 2 as the last index,
        // which means three chunks of 4, 4 and 2 bytes. Subtracting one keeps an exact multiple,
        // such as 8 / 4, from counting an extra chunk.
        if (chunkSize is <= 0 or > MaximumChunkSize ||
            (totalBytes - 1) / chunkSize >= MaximumChunksPerSession)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkSize));
        }

        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposalTask is not null, this);

            // Retries and explicit parallel requests share a session when the target, length,
            // chunk geometry and caller-supplied whole-file identity are equal.
            var existing = sessions.Values.FirstOrDefault(session =>
                session.IsReusable && string.Equals(session.FileName, fileName, StringComparison.Ordinal) &&
                session.TotalBytes == totalBytes && session.ChunkSize == chunkSize &&
                session.ExpectedSha256 == expectedDigest && session.SourceStamp == sourceStamp);
            // The match above also accepts VerifiedReady sessions, so repeating the request after
            // completion returns the finished status instead of reaching the exists check below,
            // which the moved file would now trip.
            if (existing is not null)
            {
                return existing.CreateStatus();
            }

            if (File.Exists(safeFileName) || Directory.Exists(safeFileName))
            {
                throw new IOException(UserFacingStrings.LanTargetFileAlreadyExists);
            }

            // The count includes only active sessions; finished or cancelled ones stay for status
            // lookups but do not occupy a slot.
            if (sessions.Values.Count(session => session.IsActive) >= MaximumSessions)
            {
                throw new InvalidOperationException(UserFacingStrings.LanConcurrentTransferCapacityReached);
            }

            // The space still owed to active sessions is subtracted as their TotalBytes minus
            // ReceivedBytes. Example: 10 GiB free, minus the 2 GiB headroom, minus 5 GiB still
            // owed, leaves 3 GiB, so a 4 GiB request fails.
            var reservedBytes = getAvailableBytes(targetDirectory) - MinimumFreeDiskBytes;
            reservedBytes -= sessions.Values.Where(session => session.IsActive)
                .Sum(session => session.TotalBytes - session.ReceivedBytes);
            if (reservedBytes < totalBytes)
            {
                throw new IOException(UserFacingStrings.LanInsufficientResumableTransferStorage);
            }

            Directory.CreateDirectory(targetDirectory);
            // The "N" format gives 32 hex digits without hyphens, so the id is also usable inside
            // the partial file name.
            var uploadId = Guid.NewGuid().ToString("N");
            var partialPath = Path.Combine(
                targetDirectory, LanBackupTransferProtocol.PartialFilePrefix + uploadId +
                LanBackupTransferProtocol.PartialFileSuffix);
            // CreateNew fails if a file with that name already exists. The empty file is opened
            // and closed at once so that WriteChunk can later open it with FileMode.Open.
            using (File.Open(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }

            var session = new UploadSession(
                uploadId, fileName, safeFileName, partialPath, totalBytes, chunkSize, expectedDigest,
                sourceStamp);
            sessions.Add(uploadId, session);
            return session.CreateStatus();
        }
    }

    public LanUploadStatus GetStatus(string uploadId)
    {
        lock (gate)
        {
            // An unknown id throws KeyNotFoundException from the dictionary indexer.
            return sessions[uploadId].CreateStatus();
        }
    }

    /// <summary>Reports all currently known sessions.</summary>
    public IReadOnlyList<LanUploadSnapshot> GetTransfers()
    {
        lock (gate)
        {
            return sessions.Values.Select(session => session.CreateSnapshot()).ToArray();
        }
    }

    public async Task WriteChunk(
        string uploadId, int chunkIndex, ReadOnlyMemory<byte> chunkData, string? expectedChunkSha256 = null,
        CancellationToken cancellationToken = default)
    {
        var session = GetSession(uploadId);
        // The framing must match exactly: every chunk except the last has ChunkSize bytes, and the
        // last has the remainder given by GetChunkLength.
        if (chunkIndex < 0 || chunkIndex >= session.chunkHashes.Length ||
            chunkData.Length != session.GetChunkLength(chunkIndex))
        {
            throw new ArgumentException(UserFacingStrings.LanInvalidUploadChunkFraming);
        }

        var expectedDigest = NormalizeDigest(expectedChunkSha256);
        // Hashing happens before any lock is taken, so large chunks do not hold up other callers.
        // The uppercase hex from Convert.ToHexString matches the form NormalizeDigest produces.
        var actualDigest = Convert.ToHexString(SHA256.HashData(chunkData.Span));
        if (expectedDigest is not null && actualDigest != expectedDigest)
        {
            throw new InvalidDataException(UserFacingStrings.LanUploadChunkDigestMismatch);
        }

        await session.chunkLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked only after chunkLock is held, so a pause or cancel that has just finished is
            // seen here.
            EnsureActive(session);

            // A duplicate chunk is accepted only when the caller proves byte-equality.
            var previousDigest = session.chunkHashes[chunkIndex];
            if (previousDigest is not null)
            {
                if (previousDigest != actualDigest)
                {
                    throw new InvalidDataException(UserFacingStrings.LanUploadChunkAlreadyReceived);
                }

                // A repeat with identical bytes returns without writing, so resending a chunk
                // whose reply was lost is harmless.
                return;
            }

            // Disk writes of all sessions are serialised by the manager-wide write lock.
            await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var offset = (long)chunkIndex * session.ChunkSize;
                var requiredLength = offset + chunkData.Length;
                // A write past the current end also grows the file across any gap before the
                // offset. Example: chunkSize 4 and WrittenLength 4; writing chunk 2 at offset 8
                // with 2 bytes needs max(2, 10 - 4) = 6 bytes. Rewriting inside the already
                // written part needs at least the chunk length.
                var additionalLength = Math.Max(chunkData.Length, requiredLength - session.WrittenLength);
                if (getAvailableBytes(targetDirectory) - MinimumFreeDiskBytes <
                    additionalLength)
                {
                    throw new IOException(UserFacingStrings.LanReceiverStorageInsufficient);
                }

                // A buffer size of 1 turns off FileStream's own buffering, so the chunk goes
                // straight to the handle. Each write opens and disposes its own stream, so no
                // handle stays open between chunks.
                await using (var file = new FileStream(
                    session.TempPath, FileMode.Open, FileAccess.Write, FileShare.None,
                    bufferSize: 1, useAsync: true))
                {
                    file.Position = offset;
                    await file.WriteAsync(chunkData, cancellationToken).ConfigureAwait(false);
                }

                // Progress is recorded only after the write has finished, so a failed or cancelled
                // write leaves the chunk missing and it can be sent again.
                lock (gate)
                {
                    session.chunkHashes[chunkIndex] = actualDigest;
                    session.SetWrittenLength(Math.Max(session.WrittenLength, requiredLength));
                    session.SetReceivedBytes(session.ReceivedBytes + chunkData.Length);
                    session.UpdateSpeed(chunkData.Length);
                }
            }
            finally
            {
                writeLock.Release();
            }
        }
        finally
        {
            session.chunkLock.Release();
        }
    }

    public async Task<LanUploadSnapshot> CompleteSession(
        string uploadId, string? expectedFileSha256 = null, CancellationToken cancellationToken = default)
    {
        var session = GetSession(uploadId);
        var expectedDigest = NormalizeDigest(expectedFileSha256);

        // A whole-file digest that disagrees with the one given at session start
        // is a contract error rather than a silent adoption.
        if (expectedDigest is not null && session.ExpectedSha256 is not null &&
            expectedDigest != session.ExpectedSha256)
        {
            throw new ArgumentException(UserFacingStrings.LanWholeFileDigestConflicts);
        }

        // When the caller gives no digest, the digest from InitSession, if any, is used.
        expectedDigest ??= session.ExpectedSha256;
        await session.chunkLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A retried completion after a success returns the stored result. The partial file no
            // longer exists at that point, so its checks cannot run again.
            if (session.State == LanUploadState.VerifiedReady)
            {
                // A retried completion reads the committed snapshot.
                if (expectedDigest != null && session.ComputedSha256 != expectedDigest)
                {
                    throw new InvalidDataException(UserFacingStrings.LanExpectedAndActualDigestsDisagree);
                }

                return session.CreateSnapshot();
            }

            EnsureActive(session);
            if (session.ReceivedBytes != session.TotalBytes)
            {
                throw new InvalidOperationException(UserFacingStrings.LanTransferNotCompletedCannotFinish);
            }

            lock (gate)
            {
                // Marking the session Verifying makes CreateSnapshot report zero speed while the
                // file is hashed. Writes cannot interleave, because chunkLock is held for the
                // whole verification.
                session.SetState(LanUploadState.Verifying);
            }

            try
            {
                var actualDigest = await ComputeWholeFileDigest(session, cancellationToken).ConfigureAwait(false);
                if (expectedDigest is not null && actualDigest != expectedDigest)
                {
                    throw new InvalidDataException(UserFacingStrings.LanWholeFileDigestMismatch);
                }

                // A write racing after verification no longer owns the finished file; it
                // fails its own short transaction before changing persisted partial bytes.
                cancellationToken.ThrowIfCancellationRequested();
                // File.Move fails rather than overwrite an existing target. The catch below turns
                // that case into the "already exists" error.
                File.Move(session.TempPath, session.TargetPath);
                lock (gate)
                {
                    session.ComputedSha256 = actualDigest;
                    session.SetState(LanUploadState.VerifiedReady);
                    return session.CreateSnapshot();
                }
            }
            catch (InvalidDataException)
            {
                // A digest mismatch or damaged bytes are final: the partial file is deleted and
                // the session is marked Failed, so the finally block leaves that state alone.
                CleanupTerminalSession(session, LanUploadState.Failed);
                throw;
            }
            catch (IOException)
                when (File.Exists(session.TargetPath) || Directory.Exists(session.TargetPath))
            {
                CleanupTerminalSession(session, LanUploadState.Failed);
                throw new IOException(UserFacingStrings.LanTargetFileAlreadyExists);
            }
            finally
            {
                lock (gate)
                {
                    // Still Verifying here means neither success nor a terminal failure was
                    // recorded.
                    if (session.State == LanUploadState.Verifying)
                    {
                        session.SetState(LanUploadState.Receiving);
                    }
                }
            }
        }
        finally
        {
            session.chunkLock.Release();
        }
    }

    public Task Pause(string uploadId) =>
        ChangeNonTerminalState(GetSession(uploadId), LanUploadState.Paused);

    public Task Resume(string uploadId) =>
        ChangeNonTerminalState(GetSession(uploadId), LanUploadState.Receiving);

    public Task Cancel(string uploadId) =>
        ChangeNonTerminalState(GetSession(uploadId), LanUploadState.Cancelled);

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // The first call builds a task that cancels every session, and later calls return that
            // same task. It is set under gate, so lookups that start afterwards throw
            // ObjectDisposedException.
            return new ValueTask(
                disposalTask ??= Task.WhenAll(sessions.Values.Select(DisposeSessionAsync)));
        }
    }

    /// <summary>Acquires the only exclusive owner for a nonterminal session and changes its committed state.</summary>
    private async Task ChangeNonTerminalState(UploadSession session, LanUploadState state)
    {
        // Waiting on chunkLock means a pause or cancel takes effect only between writes or
        // completions, never in the middle of one. Because of that, a session is never seen here
        // in the Verifying state.
        await session.chunkLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Sessions that are already Failed, Cancelled or VerifiedReady are left as they are,
            // which makes a repeated cancel, or a cancel after completion, do nothing.
            if (!session.IsActive)
            {
                return;
            }

            if (state == LanUploadState.Cancelled)
            {
                // Cancelling deletes the partial file as well as changing the state.
                CleanupTerminalSession(session, state);
                return;
            }

            lock (gate)
            {
                session.SetState(state);
                // Restarting the speed window keeps the time spent paused out of the rate of the
                // next chunk.
                session.ResetSpeed();
            }
        }
        finally
        {
            session.chunkLock.Release();
        }
    }

    private UploadSession GetSession(string uploadId)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposalTask is not null, this);
            return sessions[uploadId];
        }
    }

    private static void EnsureActive(UploadSession session)
    {
        if (session.State == LanUploadState.Paused)
        {
            // A paused session gets its own exception type, so callers can tell a paused session
            // apart from an inactive one.
            throw new LanUploadPausedException();
        }

        if (session.State != LanUploadState.Receiving)
        {
            throw new InvalidOperationException(UserFacingStrings.LanUploadSessionNotActive);
        }
    }

    private void CleanupTerminalSession(UploadSession session, LanUploadState state)
    {
        // The file is deleted before the state changes, so a snapshot that shows a terminal state
        // never refers to a partial file that is still there.
        File.Delete(session.TempPath);
        lock (gate)
        {
            session.SetState(state);
        }
    }

    private static long GetAvailableFileSystemBytes(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows, the free space of the drive holding the path's root is used.
            return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace;
        }

        // When the target directory does not exist yet, inspect the nearest existing ancestor.
        var existingPath = path;
        // Walks up through the parent directories until one exists. At the filesystem root
        // GetDirectoryName returns null and the loop stops.
        while (!Directory.Exists(existingPath))
        {
            var parent = Path.GetDirectoryName(existingPath);
            if (parent is null)
            {
                break;
            }

            existingPath = parent;
        }

        return new DriveInfo(existingPath).AvailableFreeSpace;
    }

    /// <summary>Normalizes and validates an optional SHA-256 hex digest.</summary>
    private static string? NormalizeDigest(string? hexDigest)
    {
        if (hexDigest is null)
        {
            return null;
        }

        // Only exactly 64 hex digits, in either case, are accepted.
        if (hexDigest.Length != 64 || !hexDigest.All(Uri.IsHexDigit))
        {
            throw new ArgumentException(UserFacingStrings.LanExpectedDigestMustBeSha256);
        }

        // Uppercasing matches the output of Convert.ToHexString, so the plain == comparisons
        // elsewhere work whatever case the caller used.
        return hexDigest.ToUpperInvariant();
    }

    /// <summary>Hashes every chunk in a fresh descriptor while the session still owns progress.</summary>
    private static async Task<string> ComputeWholeFileDigest(
        UploadSession session, CancellationToken cancellationToken)
    {
        // FileShare.None keeps other handles out of the file while it is hashed. The file is read
        // forward in the same chunk layout that the writes used.
        await using var source = new FileStream(
            session.TempPath, FileMode.Open, FileAccess.Read, FileShare.None,
            bufferSize: 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Fails early if the file is shorter or longer than announced, which can happen when the
        // final chunk was never written at full offset.
        if (source.Length != session.TotalBytes)
        {
            throw new InvalidDataException(UserFacingStrings.LanCompletedTransferSizeMismatch);
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The rented array may be larger than ChunkSize, so every read uses a slice of exactly
        // GetChunkLength bytes.
        var buffer = ArrayPool<byte>.Shared.Rent(session.ChunkSize);
        try
        {
            for (var chunkIndex = 0; chunkIndex < session.chunkHashes.Length; chunkIndex++)
            {
                var chunk = buffer.AsMemory(0, session.GetChunkLength(chunkIndex));
                await source.ReadExactlyAsync(chunk, cancellationToken).ConfigureAwait(false);

                // A chunk that no longer hashes to its recorded digest means the partial file
                // was damaged after the chunk was received.
                if (session.chunkHashes[chunkIndex] !=
                    Convert.ToHexString(SHA256.HashData(chunk.Span)))
                {
                    throw new InvalidDataException(UserFacingStrings.LanUploadedBytesChanged);
                }

                hash.AppendData(chunk.Span);
            }
        }
        finally
        {
            // clearArray wipes the file's bytes before the buffer goes back to the shared pool.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private Task DisposeSessionAsync(UploadSession session) =>
        ChangeNonTerminalState(session, LanUploadState.Cancelled);

    /// <summary>
    /// One upload: Receiving, optionally Paused, then Verifying while the complete file is
    /// hashed, and finally VerifiedReady, Failed or Cancelled. Sessions live in memory only.
    /// </summary>
    private sealed class UploadSession(
        string uploadId, string fileName, string targetPath, string tempPath,
        long totalBytes, int chunkSize, string? expectedSha256, long? sourceStamp)
    {
        /// <summary>
        /// A Stopwatch tick count of the latest chunk. Zero means no chunk has arrived yet, and
        /// CreateSnapshot then reports a speed of zero.
        /// </summary>
        private long lastProgressTimestamp;

        private long bytesPerSecond;

        /// <summary>
        /// Start of the current rate window. It is reset at creation, after each chunk, and on
        /// every pause or resume.
        /// </summary>
        private long throughputStartedAt = Stopwatch.GetTimestamp();

        /// <summary>Serialises state-changing entry points (write a chunk, verify/move) so a
        /// pause or cancel observes the session between operations, never mid-operation.</summary>
        internal readonly SemaphoreSlim chunkLock = new(1);

        /// <summary>SHA-256 hex per received chunk; null while the chunk is still missing.</summary>
        internal readonly string?[] chunkHashes = new string?[(totalBytes - 1) / chunkSize + 1];

        public string FileName { get; } = fileName;

        public string TargetPath { get; } = targetPath;

        public string TempPath { get; } = tempPath;

        public long TotalBytes { get; } = totalBytes;

        public int ChunkSize { get; } = chunkSize;

        public string? ExpectedSha256 { get; } = expectedSha256;

        public long? SourceStamp { get; } = sourceStamp;

        /// <summary>Whole-file SHA-256 hex, set once the verified file was moved into place.</summary>
        public string? ComputedSha256 { get; set; }

        /// <summary>
        /// WriteChunk reads this value to estimate how much a write extends the file. Whole-file
        /// completeness is judged by ReceivedBytes instead.
        /// </summary>
        public long WrittenLength { get; private set; }

        /// <summary>Exclusive high water mark of the written partial content.</summary>
        public void SetWrittenLength(long value) => WrittenLength = value;

        public long ReceivedBytes { get; private set; }

        public void SetReceivedBytes(long value) => ReceivedBytes = value;

        public LanUploadState State { get; private set; } = LanUploadState.Receiving;

        public void SetState(LanUploadState value) => State = value;

        /// <summary>
        /// Verifying counts as active so its space stays reserved. It adds nothing to the
        /// reservation, though, because ReceivedBytes already equals TotalBytes at that point.
        /// </summary>
        public bool IsActive =>
            State is LanUploadState.Receiving or LanUploadState.Paused or LanUploadState.Verifying;

        /// <summary>An active or already verified session can be joined by a repeated request.</summary>
        public bool IsReusable => IsActive || State == LanUploadState.VerifiedReady;

        /// <summary>
        /// The result never exceeds ChunkSize, so the int cast holds. Example: TotalBytes 10,
        /// ChunkSize 4 and index 2 give min(4, 10 - 8) = 2.
        /// </summary>
        public int GetChunkLength(int chunkIndex) =>
            (int)Math.Min(ChunkSize, TotalBytes - (long)chunkIndex * ChunkSize);

        /// <summary>
        /// Records a monotonic (Stopwatch timestamp) progress point and the rate of the bytes
        /// received since the previous report.
        /// </summary>
        /// <param name="additionalBytes">Bytes received since the previous report.</param>
        public void UpdateSpeed(int additionalBytes)
        {
            lastProgressTimestamp = Stopwatch.GetTimestamp();
            // The rate covers only the latest chunk. The elapsed time is held to at least 0.1 s,
            // so 1 MiB arriving after 0.02 s reports 10 MiB/s instead of 50 MiB/s.
            bytesPerSecond = (long)(additionalBytes /
                Math.Max(0.1, Stopwatch.GetElapsedTime(throughputStartedAt, lastProgressTimestamp).TotalSeconds));
            throughputStartedAt = lastProgressTimestamp;
        }

        public void ResetSpeed()
        {
            bytesPerSecond = 0;
            throughputStartedAt = Stopwatch.GetTimestamp();
        }

        public LanUploadStatus CreateStatus() => new(CreateSnapshot(), GetReceivedChunks());

        /// <summary>
        /// A stalled transfer does not keep reporting its last rate: the speed is reported
        /// as zero once no bytes arrived for three seconds.
        /// </summary>
        public LanUploadSnapshot CreateSnapshot() =>
            new(
                uploadId, FileName, TotalBytes, ReceivedBytes,
                State == LanUploadState.Receiving && lastProgressTimestamp > 0 &&
                        Stopwatch.GetElapsedTime(lastProgressTimestamp).TotalSeconds <= 3
                    ? bytesPerSecond
                    : 0,
                State, State == LanUploadState.VerifiedReady ? TargetPath : null,
                ComputedSha256);

        /// <summary>Chunk indexes already received.</summary>
        private int[] GetReceivedChunks() => Enumerable.Range(0, chunkHashes.Length)
            .Where(IsChunkReceived).ToArray();

        /// <summary>
        /// A chunk counts as received once WriteChunk has stored its digest, so GetReceivedChunks
        /// lists those indexes in ascending order.
        /// </summary>
        private bool IsChunkReceived(int index) => chunkHashes[index] is not null;
    }
}
