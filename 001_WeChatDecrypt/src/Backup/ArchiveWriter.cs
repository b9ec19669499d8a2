/*
 * Hands out the workspace's file streams: each file is opened for the one writer alone, created
 * when it is absent, and the caller learns whether it was already there.
 */
namespace Backup;

internal sealed class ArchiveWriter
{
    private ArchiveWriter()
    {
    }

    internal static ArchiveWriter Create() => new();

    internal FileStream OpenExclusiveCreateFileStream(string path, out bool existed)
    {
        existed = File.Exists(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}
