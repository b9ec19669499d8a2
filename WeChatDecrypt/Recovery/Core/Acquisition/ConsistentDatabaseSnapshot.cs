/*
 * Copies a SQLite database together with its -wal and -shm side files into a folder, and repeats
 * the copy until no source file changed (length and last write time) while it was being copied,
 * up to the given number of attempts. Each copy is hashed with SHA-256 as it is written. The
 * sources are opened with full sharing, so a database that another program holds open can still
 * be read.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.Acquisition;

public static class ConsistentDatabaseSnapshot
{
    private static readonly (string Kind, string Suffix)[] Parts =
    [
        ("database", string.Empty),
        ("wal", "-wal"),
        ("shm", "-shm"),
    ];

    public static ConsistentDatabaseSnapshotResult Capture(
        string sourceDatabasePath,
        string snapshotDirectory,
        CancellationToken cancellationToken,
        int maxAttempts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDatabasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotDirectory);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxAttempts);
        Directory.CreateDirectory(snapshotDirectory);
        var name = Path.GetFileName(sourceDatabasePath);
        var attempt = 0;
        List<DatabaseSnapshotFile> files;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;
            var before = Stamp(sourceDatabasePath);
            files = [];
            foreach (var (kind, suffix) in Parts)
            {
                var source = sourceDatabasePath + suffix;
                var target = Path.Combine(snapshotDirectory, name + suffix);
                if (!File.Exists(source))
                {
                    File.Delete(target);
                    continue;
                }

                var (size, sha256) = CopyWithHash(source, target, cancellationToken);
                files.Add(new DatabaseSnapshotFile(kind, source, target, size, sha256));
            }

            if (Stamp(sourceDatabasePath).SequenceEqual(before) || attempt >= maxAttempts)
            {
                break;
            }
        }

        var databaseCopy = Path.Combine(snapshotDirectory, name);
        return new ConsistentDatabaseSnapshotResult(
            sourceDatabasePath,
            databaseCopy,
            databaseCopy + "-wal",
            databaseCopy + "-shm",
            attempt,
            files.AsReadOnly());
    }

    private static (long Length, DateTime LastWrite)[] Stamp(string databasePath)
        => Parts.Select(part =>
        {
            var info = new FileInfo(databasePath + part.Suffix);
            return info.Exists ? (info.Length, info.LastWriteTimeUtc) : (-1L, DateTime.MinValue);
        }).ToArray();

    private static (long Size, string Sha256) CopyWithHash(string source, string target, CancellationToken cancellationToken)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long size = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            output.Write(buffer, 0, read);
            size += read;
        }

        return (size, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }
}
