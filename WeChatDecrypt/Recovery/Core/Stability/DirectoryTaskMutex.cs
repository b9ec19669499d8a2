/*
 * Keeps two recovery tasks from using one destination folder at once by reducing each target path
 * to a SHA-256 identity and passing it to LeaseManager under a fixed namespace. Both the immediate
 * and the waiting paths normalize the target first. On timeout the waiting path throws
 * DirectoryTaskLockTimeoutException, which carries the normalized path, the holder summary and a
 * fixed reason code.
 */
using System.Diagnostics.CodeAnalysis;
using Carving;

namespace WeChatDecrypt.Recovery.Core.Stability;

public sealed class DirectoryTaskLockTimeoutException(string targetDirectory, string occupancySummary) : TimeoutException(
        $"目标目录任务锁等待已超时：{targetDirectory}；当前占用者：{occupancySummary}")
{
    public string TargetDirectory { get; } = targetDirectory;
    public string OccupancySummary { get; } = occupancySummary;
    public string ReasonCode => "stability.lock.timeout";
}

/// <summary>
/// Core entry wrapper around the lease engine. Targets are identified by a hash of
/// their resolved physical path.
/// </summary>
public sealed class DirectoryTaskMutex
{
    private readonly LeaseManager implementation;

    public DirectoryTaskMutex(string? lockRoot = null)
    {
        implementation = new("weixin-recovery-backup-set-v3", lockRoot);
    }

    public bool TryAcquire(string targetDirectory, string taskName, [NotNullWhen(true)] out IDisposable? lease)
    {
        // The holder detail from the lease engine is discarded; this path reports only whether the
        // lease was taken.
        var acquired = implementation.TryAcquire(Identity(PathNormalizer.NormalizePath(targetDirectory)), taskName, out var fileLease, out _);
        lease = fileLease;
        return acquired;
    }

    public async Task<IDisposable> AcquireAsync(string targetDirectory, string taskName, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Checked before normalizing the path or calling the lease engine, so an already-cancelled
        // token fails at once.
        cancellationToken.ThrowIfCancellationRequested();
        var normalizedTarget = PathNormalizer.NormalizePath(targetDirectory);
        // The factory receives the holder summary on timeout and reports the normalized path
        // rather than the caller's raw input.
        return await implementation.AcquireAsync(Identity(normalizedTarget), taskName, timeout, occupancy => new DirectoryTaskLockTimeoutException(normalizedTarget, occupancy), cancellationToken).ConfigureAwait(false);
    }

    private static string Identity(string normalizedTargetDirectory)
    {
        var identityPath = PathNormalizer.ResolvePhysicalPath(normalizedTargetDirectory);
        // Upper-cased on every system but Linux, and on Linux too for UNC or drive-letter paths,
        // so C:\Data and c:\data hash to one identity and share one lock.
        if (!OperatingSystem.IsLinux() || PathNormalizer.IsUncOrDrivePath(identityPath))
            identityPath = identityPath.ToUpperInvariant();
        return LeaseManager.ComputeSha256Hex(identityPath);
    }
}
