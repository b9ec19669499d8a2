/*
 * Hands out exclusive leases keyed by a string, on two levels: a per-path SemaphoreSlim in a
 * static table stops two callers in one process, and a lock file opened with FileShare.None stops
 * other processes. TryAcquire makes one non-blocking attempt, and AcquireAsync repeats it until
 * success, timeout or cancellation. A marker file held exclusively while the lock file is created
 * and while it is deleted keeps those two steps from interleaving between processes. Disposing the
 * returned FileLease closes the lock file, tries to delete it and frees the in-process slot.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Carving;

internal sealed class LeaseManager
{
    /// <summary>
    /// Poll interval for AcquireAsync; the last wait is shortened to whatever is left of the
    /// timeout.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(25d);
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Shared by every LeaseManager and guarded by SyncRoot, keyed by full lock path; keys that
    /// differ only in case share one slot except on Linux. An entry exists exactly while its
    /// semaphore is taken.
    /// </summary>
    private static readonly Dictionary<string, LeaseSlot> Slots = new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    private readonly string _lockRoot;
    private readonly string _prefix;

    internal LeaseManager(string prefix, string? lockRoot)
    {
        _prefix = prefix;
        // A null lockRoot falls under the system temp directory, and the root is made absolute
        // once so every lock path built from it is the same string.
        _lockRoot = Path.GetFullPath(lockRoot ?? Path.Combine(Path.GetTempPath(), Resources.Messages.eq()));
    }

    internal static string ComputeSha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    internal bool TryAcquire(string key, string owner, [NotNullWhen(true)] out FileLease? lease, out string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner, Resources.Messages.eR());
        Directory.CreateDirectory(_lockRoot);
        string lockPath = Path.Combine(PathNormalizer.ResolvePhysicalPath(_lockRoot), string.Concat(_prefix, Resources.Messages.x(), key, Resources.Messages.er()));
        string markerPath = string.Concat(lockPath, Resources.Messages.eS());
        lease = null;
        LeaseSlot? slot;
        lock (SyncRoot)
        {
            if (!Slots.TryGetValue(lockPath, out slot))
            {
                slot = new LeaseSlot();
                Slots.Add(lockPath, slot);
            }
            // Wait(0) never blocks: if another caller in this process holds the slot, the attempt
            // fails at once with that holder's owner text, or a fixed message if no owner has been
            // recorded yet.
            if (!slot.Semaphore.Wait(0))
            {
                message = slot.GetOwner() ?? Resources.Messages.es();
                return false;
            }
        }
        FileStream? stream = null;
        try
        {
            // The marker is held only for this block; if another process holds it or the lock
            // file, the attempt fails instead of waiting.
            using (FileStream? marker = TryOpenExclusive(markerPath))
            {
                stream = marker == null ? null : TryOpenExclusive(lockPath);
                if (stream == null)
                {
                    message = Resources.Messages.eT();
                    return false;
                }
                DateTimeOffset acquiredAt = DateTimeOffset.UtcNow;
                // Truncating drops any JSON left by an earlier holder whose file was not deleted.
                stream.SetLength(0L);
                // The stream stays open after this write, and that open handle is the
                // cross-process lock.
                JsonSerializer.Serialize(stream, new { ProcessId = Environment.ProcessId, AcquiredAt = acquiredAt, Owner = owner });
                stream.Flush();
                lock (SyncRoot)
                {
                    slot.SetOwner($"{Resources.Messages.et()}{Environment.ProcessId}{Resources.Messages.eU()}{acquiredAt.ToString(Resources.Messages.eu())}{Resources.Messages.eV()}{owner}");
                }
                lease = new FileLease(lockPath, markerPath, stream, acquiredAt);
                message = Resources.Messages.ev();
                return true;
            }
        }
        finally
        {
            // Any path that ends without a lease, including an exception while writing, closes the
            // stream and frees the slot so the semaphore is not left taken.
            if (lease == null)
            {
                try
                {
                    stream?.Dispose();
                }
                finally
                {
                    Release(lockPath);
                }
            }
        }
    }

    internal async Task<FileLease> AcquireAsync(string key, string owner, TimeSpan timeout, Func<string, TimeoutException> timeoutFactory, CancellationToken cancellationToken)
    {
        // Timeout.InfiniteTimeSpan is the only negative value accepted and means retry until
        // cancelled; zero allows a single attempt and then throws.
        if (timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(Resources.Messages.bCV());
        long startedAt = Stopwatch.GetTimestamp();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryAcquire(key, owner, out FileLease? lease, out string message))
            {
                // A lease won just as cancellation arrived is disposed before the cancellation is
                // thrown, so it is not leaked.
                if (!cancellationToken.IsCancellationRequested)
                    return lease;
                lease.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }
            TimeSpan delay = RetryDelay;
            if (timeout != Timeout.InfiniteTimeSpan)
            {
                // Example: with a 60 ms timeout the attempts run near 0, 25 and 50 ms, the next
                // delay is cut to about 10 ms, and the check after it throws.
                TimeSpan remaining = timeout - Stopwatch.GetElapsedTime(startedAt);
                if (remaining <= TimeSpan.Zero)
                    throw timeoutFactory(message);
                if (remaining < delay)
                    delay = remaining;
            }
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (timeout != Timeout.InfiniteTimeSpan && Stopwatch.GetElapsedTime(startedAt) >= timeout)
                throw timeoutFactory(message);
        }
    }

    private static FileStream? TryOpenExclusive(string path)
    {
        try
        {
            // A second exclusive open of the same file fails with a sharing error, so opening is
            // itself the test.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when (IsLockConflict(ex))
        {
            return null;
        }
    }

    private static bool IsLockConflict(IOException exception)
    {
        // The low 16 bits of HResult hold the platform error code; only the listed codes count as
        // the file being held, and other IO errors still propagate.
        int code = exception.HResult & 0xFFFF;
        if (OperatingSystem.IsWindows())
            return code == 32 || code == 33;
        return code == 11 || code == 35;
    }

    /// <summary>
    /// Runs once per lease, after a failed attempt or from FileLease.Dispose; removing the entry
    /// means the next TryAcquire for this path starts with a fresh semaphore.
    /// </summary>
    private static void Release(string lockPath)
    {
        lock (SyncRoot)
        {
            LeaseSlot slot = Slots[lockPath];
            Slots.Remove(lockPath);
            slot.Semaphore.Release();
            slot.Semaphore.Dispose();
        }
    }

    private sealed class LeaseSlot
    {
        private string? _owner;

        internal SemaphoreSlim Semaphore { get; } = new(1, 1);

        internal string? GetOwner()
        {
            return _owner;
        }

        internal void SetOwner(string owner)
        {
            _owner = owner;
        }
    }

    internal sealed class FileLease(string lockPath, string markerPath, FileStream stream, DateTimeOffset acquiredAt) : IDisposable
    {
        private FileStream? _stream = stream;

        internal DateTimeOffset GetAcquiredAt() => acquiredAt;

        public void Dispose()
        {
            // Only the first Dispose call gets the stream; later or concurrent calls return at
            // once, so Release runs once per lease.
            FileStream? current = Interlocked.Exchange(ref _stream, null);
            if (current == null)
                return;
            try
            {
                // The marker is opened before the stream closes, so no other process can open the
                // lock file between the close and the delete; if the marker is busy the file is
                // left and later reopened.
                using var marker = TryOpenMarker(markerPath);
                current.Dispose();
                if (marker != null)
                    try
                    {
                        File.Delete(lockPath);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
            }
            finally
            {
                Release(lockPath);
            }
        }

        private static FileStream? TryOpenMarker(string path)
        {
            try
            {
                // Any IO or access error is caught, not only lock conflicts, so disposal goes on
                // without the marker instead of failing.
                return TryOpenExclusive(path);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
