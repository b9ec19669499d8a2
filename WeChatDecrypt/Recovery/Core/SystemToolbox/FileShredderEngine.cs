/*
 * Overwrites each file in place, one pass of zeros or three passes (zeros, ones, random bytes),
 * flushing each pass to the disk, then renames it to a random name and deletes it. Protected system
 * paths, links, and paths outside the allowed roots when roots are given, are refused and listed as
 * failed, as is any file that cannot be opened or deleted.
 */
using System.Security.Cryptography;

namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

public sealed class FileShredderEngine
{
    private const int BufferSize = 1024 * 1024;

    public Task<ShredResult> ShredFilesAsync(
        IReadOnlyList<string> paths,
        int passes,
        IProgress<(int percent, string message)>? progress,
        IReadOnlyList<string>? allowedRoots,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        int passCount = passes >= 3 ? 3 : 1;
        return Task.Run(() =>
        {
            int shredded = 0;
            long bytes = 0;
            var failed = new List<string>();
            for (int index = 0; index < paths.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = paths[index];
                progress?.Report((index * 100 / paths.Count, Path.GetFileName(path)));
                try
                {
                    var info = new FileInfo(path);
                    if (!info.Exists || info.LinkTarget is not null || ToolboxPathGuard.IsProtectedSystemPath(info.FullName)
                        || (allowedRoots is not null && !allowedRoots.Any(root => ToolboxPathGuard.IsSameOrNestedPath(root, info.FullName))))
                    {
                        failed.Add(path);
                        continue;
                    }

                    long length = info.Length;
                    info.Attributes = FileAttributes.Normal;
                    Overwrite(info.FullName, length, passCount, cancellationToken);
                    string renamed = Path.Combine(info.DirectoryName!, Guid.NewGuid().ToString("N"));
                    File.Move(info.FullName, renamed);
                    File.Delete(renamed);
                    shredded++;
                    bytes += length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed.Add(path);
                }
            }

            progress?.Report((100, string.Empty));
            return new ShredResult(shredded, bytes, failed);
        }, cancellationToken);
    }

    private static void Overwrite(string path, long length, int passCount, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[(int)Math.Min(BufferSize, Math.Max(1, length))];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
        for (int pass = 0; pass < passCount; pass++)
        {
            stream.Position = 0;
            for (long written = 0; written < length;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int count = (int)Math.Min(buffer.Length, length - written);
                if (pass == 2) RandomNumberGenerator.Fill(buffer.AsSpan(0, count));
                else buffer.AsSpan(0, count).Fill(pass == 0 ? (byte)0x00 : (byte)0xFF);
                stream.Write(buffer, 0, count);
                written += count;
            }

            stream.Flush(flushToDisk: true);
        }
    }
}
