/*
 * Creates the workspace's directories and files and checks that a path it works under is still a
 * real entry: each file is opened for the one writer alone, created when it is absent, and the
 * caller learns whether it was already there.
 */
namespace Backup;

internal sealed class ArchiveWriter : IDisposable
{
    private bool disposed;

    private ArchiveWriter()
    {
    }

    internal static ArchiveWriter Create() => new();

    /// <summary>Creates the file for this writer alone; an existing file is left closed and gives null.</summary>
    internal FileStream OpenExclusiveCreateFileStream(string path, out bool existed)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        try
        {
            existed = false;
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) when (File.Exists(path) || Directory.Exists(path))
        {
            existed = true;
            return null!;
        }
    }

    /// <summary>True when the directory was created here; exists tells whether it was already there.</summary>
    internal bool TryCreateDirectory(string path, out bool exists)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        exists = ArchiveFile.Exists(path);
        if (exists)
        {
            return false;
        }

        Directory.CreateDirectory(path);
        return true;
    }

    /// <summary>Fails unless the path names an existing entry that is not a reparse point.</summary>
    internal void Verify(string path)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var info = new FileInfo(path);
        if (!ArchiveFile.Exists(path) || (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(path);
        }
    }

    /// <summary>Fails once the stream has been closed.</summary>
    internal void Verify(FileStream stream)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (stream.SafeFileHandle.IsClosed || !stream.CanWrite)
        {
            throw new IOException(stream.Name);
        }
    }

    /// <summary>Fails once the handle has been closed.</summary>
    internal void Verify(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (handle.IsClosed || handle.IsInvalid)
        {
            throw new IOException();
        }
    }

    public void Dispose()
    {
        disposed = true;
    }
}
