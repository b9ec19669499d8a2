/*
 * How the backup workspace opens, writes, flushes and releases its files; FileStreamAccessor is the
 * one that goes straight to FileStream.
 */
using Microsoft.Win32.SafeHandles;

namespace Backup;

internal interface IFileIo
{
    FileStream OpenStream(ArchiveWriter writer, string path, FileAccessMode mode, out bool existed);

    void CloseStream(FileStream stream, FileAccessMode mode);

    ValueTask WriteAsync(FileStream stream, ReadOnlyMemory<byte> data, FileAccessMode mode, CancellationToken cancellationToken);

    ValueTask FlushAsync(FileStream stream, FileAccessMode mode, CancellationToken cancellationToken);

    void Release(FileStream stream, FileAccessMode mode);

    SafeFileHandle OpenHandle(string path, FileAccessMode mode);
}
