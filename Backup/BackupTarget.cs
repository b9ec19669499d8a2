/*
 * A directory of the backup workspace opened for work on its entries: naming a child, reading a
 * child's identity, and checking that the directory is still in place before an entry is removed.
 */
using System.Runtime.Versioning;

namespace Backup;

[SupportedOSPlatform("windows")]
internal sealed class BackupTarget : IAsyncDisposable
{
    private readonly DirectoryHandle directory;
    private readonly TreeMigrationPlan hooks;

    internal BackupTarget(DirectoryHandle directory, TreeMigrationPlan hooks)
    {
        this.directory = directory;
        this.hooks = hooks;
    }

    internal string GetPath() => directory.GetPath();

    internal TreeMigrationPlan Hooks => hooks;

    internal void Verify(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        directory.EnsureValid();
    }

    /// <summary>The directory must still exist where it was opened before anything in it is removed for good.</summary>
    internal void EnsureDurable()
    {
        directory.EnsureValid();
        if (!Directory.Exists(directory.GetPath()))
        {
            throw new IOException(directory.GetPath());
        }
    }

    /// <summary>The full path of a direct child; the name must be one plain path segment.</summary>
    internal string GetChildPath(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name is "." or ".." || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
        {
            throw new IOException(name);
        }

        return Path.Combine(directory.GetPath(), name);
    }

    /// <summary>The identity of a direct child, opened without following a reparse point.</summary>
    internal FileIdentity GetChildIdentity(string name)
    {
        directory.EnsureValid();
        using var handle = ArchiveFile.OpenEntry(GetChildPath(name));
        return ArchiveFile.GetIdentity(handle);
    }

    internal bool ChildExists(string name) => ArchiveFile.Exists(GetChildPath(name));

    public ValueTask DisposeAsync() => directory.DisposeAsync();
}
