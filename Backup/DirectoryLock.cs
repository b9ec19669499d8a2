/*
 * A handle held on a workspace directory while it is renamed or removed: it follows the directory
 * to its new name, so GetPath and Verify report where the locked directory now is.
 */
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Backup;

[SupportedOSPlatform("windows")]
internal sealed class DirectoryLock : IAsyncDisposable
{
    private readonly SafeFileHandle handle;

    private DirectoryLock(SafeFileHandle handle)
    {
        this.handle = handle;
    }

    /// <summary>
    /// Opens the directory shared with every access, so that the workspace's own rename of it, or of
    /// an entry in it, still succeeds while the lock is held.
    /// </summary>
    internal static ValueTask<DirectoryLock> OpenAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(new DirectoryLock(ArchiveFile.OpenDirectory(path)));
    }

    internal FileIdentity GetIdentity() => ArchiveFile.GetIdentity(handle);

    internal string GetPath() => Path.TrimEndingDirectorySeparator(GetIdentity().Path);

    /// <summary>Fails unless the locked directory now stands at the given path.</summary>
    internal void Verify(string path)
    {
        if (!string.Equals(GetPath(), Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(path);
        }
    }

    public ValueTask DisposeAsync()
    {
        handle.Dispose();
        return ValueTask.CompletedTask;
    }
}
