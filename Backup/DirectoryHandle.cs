/*
 * An open handle on a directory of the backup workspace. It keeps the directory from being swapped
 * for another one unnoticed: EnsureValid checks that the handle still resolves to the path it was
 * opened under, and VerifyDescendant that another directory lies inside this one on the same volume.
 */
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Backup;

[SupportedOSPlatform("windows")]
internal sealed class DirectoryHandle : IAsyncDisposable
{
    private readonly SafeFileHandle handle;
    private readonly string path;

    private DirectoryHandle(SafeFileHandle handle)
    {
        this.handle = handle;
        path = Path.TrimEndingDirectorySeparator(ArchiveFile.GetIdentity(handle).Path);
    }

    /// <summary>Opens the work root, which must be an absolute path to an existing directory.</summary>
    internal static ValueTask<DirectoryHandle> OpenRootAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException(path, nameof(path));
        }

        return OpenAsync(path, cancellationToken);
    }

    internal static ValueTask<DirectoryHandle> OpenAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(new DirectoryHandle(ArchiveFile.OpenDirectory(path)));
    }

    internal string GetPath() => path;

    internal FileIdentity GetIdentity() => ArchiveFile.GetIdentity(handle);

    /// <summary>Fails once the handle is closed or the directory has been moved or renamed.</summary>
    internal void EnsureValid()
    {
        var current = Path.TrimEndingDirectorySeparator(GetIdentity().Path);
        if (!string.Equals(current, path, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(path);
        }
    }

    /// <summary>Ends a scan of the directory: it must still be the one opened.</summary>
    internal void Complete() => EnsureValid();

    /// <summary>Fails unless the other directory lies strictly inside this one, on the same volume.</summary>
    internal void VerifyDescendant(DirectoryHandle child)
    {
        EnsureValid();
        child.EnsureValid();
        if (child.GetIdentity().VolumeSerial != GetIdentity().VolumeSerial
            || !child.path.StartsWith(Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(child.path);
        }
    }

    /// <summary>A separate handle on this directory for working on its entries.</summary>
    internal BackupTarget OpenTarget(TreeMigrationPlan hooks)
    {
        EnsureValid();
        return new BackupTarget(new DirectoryHandle(ArchiveFile.OpenDirectory(path)), hooks);
    }

    public ValueTask DisposeAsync()
    {
        handle.Dispose();
        return ValueTask.CompletedTask;
    }
}
