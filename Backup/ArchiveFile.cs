/*
 * File-system calls of the backup workspace that work on a path or an open handle: the identity
 * (volume serial, file id, final path) a handle reports, existence checks, the lock file, the removal
 * of a staging directory by identity, and a source file opened for reading whose handle can be handed on.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Backup;

/// <summary>A subdirectory found by name, with the handle it was opened under.</summary>
[SupportedOSPlatform("windows")]
internal sealed record ArchiveDirectoryEntry(string Path, DirectoryHandle Directory);

[SupportedOSPlatform("windows")]
internal sealed class ArchiveFile : IAsyncDisposable
{
    private const uint FileReadAttributes = 0x80;
    private const uint FileShareAll = 0x7;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    internal const uint AttributeDirectory = 0x10;
    internal const uint AttributeReparsePoint = 0x400;

    private SafeFileHandle? handle;

    private ArchiveFile(SafeFileHandle handle, string path)
    {
        this.handle = handle;
        Path = path;
        Length = RandomAccess.GetLength(handle);
        LastWriteTimeUtc = File.GetLastWriteTimeUtc(handle);
    }

    internal string Path { get; }

    internal long Length { get; }

    internal DateTimeOffset LastWriteTimeUtc { get; }

    /// <summary>Opens a source file for reading, shared with readers only.</summary>
    internal static ValueTask<ArchiveFile> OpenAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = System.IO.Path.GetFullPath(path);
        var handle = File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        return ValueTask.FromResult(new ArchiveFile(handle, fullPath));
    }

    internal ValueTask<int> ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken) =>
        RandomAccess.ReadAsync(handle ?? throw new ObjectDisposedException(Path), buffer, offset, cancellationToken);

    /// <summary>Closes the file once its bytes are read; the path, length and time stay readable.</summary>
    internal void EndScope() => Interlocked.Exchange(ref handle, null)?.Dispose();

    /// <summary>Opens a directory to scan; a path that is a file gives ArchiveReadException.</summary>
    internal static ValueTask<DirectoryHandle> OpenDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        if (File.Exists(path))
        {
            throw new ArchiveReadException();
        }

        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException(path);
        }

        return DirectoryHandle.OpenAsync(path, cancellationToken);
    }

    /// <summary>The named subdirectory of an open directory, opened, or null when there is none.</summary>
    internal static async ValueTask<ArchiveDirectoryEntry?> FindEntryAsync(
        DirectoryHandle parent, string parentPath, string name, CancellationToken cancellationToken)
    {
        parent.EnsureValid();
        var path = System.IO.Path.Combine(parentPath, name);
        if (!Directory.Exists(path))
        {
            return null;
        }

        var directory = await DirectoryHandle.OpenAsync(path, cancellationToken).ConfigureAwait(false);
        parent.VerifyDescendant(directory);
        return new ArchiveDirectoryEntry(path, directory);
    }

    /// <summary>Closes the handle held so far and hands back its replacement.</summary>
    internal static async ValueTask<DirectoryHandle> ReplaceDirectoryAsync(DirectoryHandle current, DirectoryHandle next)
    {
        await current.DisposeAsync().ConfigureAwait(false);
        return next;
    }

    /// <summary>Hands the open handle to the caller, who disposes it from then on.</summary>
    internal SafeFileHandle TakeHandle() =>
        Interlocked.Exchange(ref handle, null) ?? throw new InvalidOperationException("The handle was already taken.");

    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref handle, null)?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Opens an existing file for writing its buffers through, shared with other users.</summary>
    internal static SafeFileHandle OpenHandle(string path)
    {
        return File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>Opens a file inside an open directory for reading, shared with readers only; the file must lie in that directory's tree.</summary>
    internal static SafeFileHandle OpenHandle(DirectoryHandle directory, string path)
    {
        directory.EnsureValid();
        var fullPath = System.IO.Path.GetFullPath(path);
        var prefix = System.IO.Path.TrimEndingDirectorySeparator(directory.GetPath()) + System.IO.Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(path);
        }

        return File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>Fails unless the entry is still there and is no reparse point.</summary>
    internal static void Flush(string path)
    {
        using var handle = OpenEntry(path);
        GetIdentity(handle, out var attributes);
        if ((attributes & AttributeReparsePoint) != 0)
        {
            throw new IOException(path);
        }
    }

    internal static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    internal static FileIdentity GetIdentity(SafeFileHandle handle) => GetIdentity(handle, out _);

    /// <summary>The volume serial, 64-bit file index and final path of an open file or directory.</summary>
    internal static FileIdentity GetIdentity(SafeFileHandle handle, out uint attributes)
    {
        ObjectDisposedException.ThrowIf(handle.IsClosed, handle);
        if (!GetFileInformationByHandle(handle, out var info))
        {
            throw new IOException("The file identity could not be read.", new Win32Exception(Marshal.GetLastWin32Error()));
        }

        attributes = info.FileAttributes;
        return new FileIdentity(info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow, FinalPath(handle));
    }

    /// <summary>Opens a file or directory for its attributes only, without following a reparse point.</summary>
    internal static SafeFileHandle OpenEntry(string path)
    {
        var handle = CreateFileW(System.IO.Path.GetFullPath(path), FileReadAttributes, FileShareAll, IntPtr.Zero, OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException(path, new Win32Exception(error));
        }

        return handle;
    }

    /// <summary>Opens a directory that must be a real directory, not a reparse point.</summary>
    internal static SafeFileHandle OpenDirectory(string path)
    {
        var handle = OpenEntry(path);
        GetIdentity(handle, out var attributes);
        if ((attributes & AttributeDirectory) == 0 || (attributes & AttributeReparsePoint) != 0)
        {
            handle.Dispose();
            throw new IOException(path);
        }

        return handle;
    }

    /// <summary>
    /// Removes the staging directory under its parent, but only while it is still the directory
    /// recorded at open (same volume and file id).
    /// </summary>
    internal static void RemoveDirectory(DirectoryHandle parent, string path, FileIdentity expected)
    {
        parent.EnsureValid();
        using (var handle = OpenDirectory(path))
        {
            var actual = GetIdentity(handle);
            if (actual.VolumeSerial != expected.VolumeSerial || actual.FileId != expected.FileId)
            {
                throw new IOException(path);
            }
        }

        Directory.Delete(path, true);
    }

    /// <summary>
    /// Takes the lock file inside staging for this caller alone; it is deleted when the handle closes.
    /// Another holder is reported through the contention callback and gives null, as does a file on
    /// another volume than expected.
    /// </summary>
    internal static SafeFileHandle? OpenLocked(DirectoryHandle directory, string path, FileIdentity expected, Action contention)
    {
        directory.EnsureValid();
        SafeFileHandle handle;
        try
        {
            handle = File.OpenHandle(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, FileOptions.DeleteOnClose);
        }
        catch (IOException exception) when (exception.HResult is -2147024864 or -2147024735)
        {
            contention();
            return null;
        }

        if (GetIdentity(handle).VolumeSerial != expected.VolumeSerial)
        {
            handle.Dispose();
            return null;
        }

        return handle;
    }

    private static string FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[1024];
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        if (length == 0 || length >= buffer.Length)
        {
            throw new IOException("The final path could not be read.", new Win32Exception(Marshal.GetLastWin32Error()));
        }

        var path = new string(buffer, 0, (int)length);
        return path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + path[8..]
            : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, char[] path, uint pathLength, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
}
