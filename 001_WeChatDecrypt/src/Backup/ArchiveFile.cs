/*
 * File-system calls of the backup workspace that work on a path rather than on an open stream.
 */
using Microsoft.Win32.SafeHandles;

namespace Backup;

internal static class ArchiveFile
{
    /// <summary>Opens an existing file for writing its buffers through, shared with other users.</summary>
    internal static SafeFileHandle OpenHandle(string path)
    {
        return File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
    }
}
