/*
 * One entry of a workspace directory, opened by name through its BackupTarget so that its identity
 * and kind can be checked before the AuthorityVerifier removes it.
 */
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Backup;

[SupportedOSPlatform("windows")]
internal sealed class BackupArchive : IAsyncDisposable
{
    private readonly SafeFileHandle handle;
    private readonly FileIdentity identity;
    private readonly uint attributes;

    private BackupArchive(SafeFileHandle handle, string path)
    {
        this.handle = handle;
        Path = path;
        identity = ArchiveFile.GetIdentity(handle, out attributes);
    }

    internal string Path { get; }

    /// <summary>
    /// Opens the named child of the target. The identity the caller expects is compared by the
    /// caller against GetIdentity before anything is removed.
    /// </summary>
    internal static BackupArchive Open(BackupTarget target, string name, FileIdentity expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        target.Verify(CancellationToken.None);
        var path = target.GetChildPath(name);
        return new BackupArchive(ArchiveFile.OpenEntry(path), path);
    }

    internal FileIdentity GetIdentity() => identity;

    internal bool IsDirectory() => (attributes & ArchiveFile.AttributeDirectory) != 0;

    internal bool IsReparsePoint() => (attributes & ArchiveFile.AttributeReparsePoint) != 0;

    /// <summary>A target on this entry's directory, for removing what it holds.</summary>
    internal BackupTarget OpenTarget(TreeMigrationPlan hooks)
    {
        var target = new BackupTarget(DirectoryHandle.OpenAsync(Path, CancellationToken.None).Result, hooks);
        EnsureUnchanged();
        return target;
    }

    /// <summary>Fails unless the entry's path still leads to the entry opened here.</summary>
    internal void EnsureUnchanged()
    {
        using var current = ArchiveFile.OpenEntry(Path);
        var actual = ArchiveFile.GetIdentity(current);
        if (actual.VolumeSerial != identity.VolumeSerial || actual.FileId != identity.FileId)
        {
            throw new IOException(Path);
        }
    }

    public ValueTask DisposeAsync()
    {
        handle.Dispose();
        return ValueTask.CompletedTask;
    }
}
