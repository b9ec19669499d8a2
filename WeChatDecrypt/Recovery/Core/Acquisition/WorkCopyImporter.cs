/*
 * Copies files into a work folder and hashes them during the copy, then rereads each copy to
 * confirm the two SHA-256 values match. ImportDirectoryAsync creates a fresh session folder and
 * walks the source tree in a fixed order. It hands `.db` files to
 * ConsistentDatabaseSnapshot.Capture and sends every other file through ImportFileAsync. It writes
 * manifest.json only after every file has been handled. A shared set of handled paths lets files
 * captured together with a database be skipped when the walk reaches them.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Acquisition;

public sealed class WorkCopyImporter
{
    /// <summary>
    /// 1 MiB, used both as the FileStream buffer size and as the copy chunk size.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// The source hash is built from exactly the bytes written to the copy. An existing destination
    /// is overwritten, and relativePath defaults to the bare file name.
    /// </summary>
    public async Task<WorkCopyItem> ImportFileAsync(
        string sourcePath,
        string workRoot,
        string? relativePath = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("未找到要导入的文件：" + sourcePath);
        }

        relativePath ??= Path.GetFileName(sourcePath);
        var destinationPath = Path.Combine(workRoot, relativePath);
        var destinationDirectory = Path.GetDirectoryName(destinationPath)!;
        Directory.CreateDirectory(destinationDirectory);

        long length;
        string sourceHash;
        // Opening the source with Read, Write and Delete sharing lets it be copied even while
        // another process still has it open for writing.
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (var input = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            BufferSize,
            FileOptions.SequentialScan))
        using (var output = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.SequentialScan))
        {
            var buffer = new byte[BufferSize];
            int bytesRead;
            while ((bytesRead = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                hash.AppendData(buffer, 0, bytesRead);
                await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            }

            length = input.Length;
            // Lowercase hex, 64 characters, so it can be compared directly with
            // ComputeFileSha256Async output.
            sourceHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        // The copy is reread only after its stream is disposed, so the hash covers what actually
        // reached disk.
        var workHash = await ComputeFileSha256Async(destinationPath, cancellationToken);
        // A mismatch does not throw; the item is still returned with Verified set to false.
        var verified = string.Equals(sourceHash, workHash, StringComparison.OrdinalIgnoreCase);

        return new WorkCopyItem(
            sourcePath,
            destinationPath,
            length,
            sourceHash,
            workHash,
            verified,
            DateTimeOffset.Now);
    }

    public async Task<WorkCopyManifest> ImportDirectoryAsync(
        string sourceRoot,
        string workRoot,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(sourceRoot))
        {
            throw new DirectoryNotFoundException("未找到来源目录：" + sourceRoot);
        }

        // The local time down to the second, plus the first 8 of the GUID's 32 hex digits, keeps
        // two imports started in the same second in separate folders.
        var sessionId = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-") +
            Guid.NewGuid().ToString("N")[..8];
        var sessionRoot = Path.Combine(workRoot, sessionId);
        Directory.CreateDirectory(sessionRoot);

        var items = new List<WorkCopyItem>();
        var startedAt = DateTimeOffset.Now;
        // Listing and sorting everything up front gives a stable, case-insensitive processing
        // order.
        var sourcePaths = Directory
            .EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var handledPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourcePath in sourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Add returns false when a database snapshot has already recorded this path.
            if (!handledPaths.Add(sourcePath))
            {
                continue;
            }

            var relativePath = Path.GetRelativePath(sourceRoot, sourcePath);
            progress?.Report(relativePath);

            // The match ignores case, so "Msg.DB" also takes the snapshot path.
            if (sourcePath.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                // Each database gets its own folder named after its relative path, so "a/b.db" is
                // captured under sessionRoot/a/b.db/.
                var snapshotDirectory = Path.Combine(sessionRoot, relativePath);
                // Task.Run keeps the synchronous Capture call off the calling thread.
                var snapshot = await Task.Run(() => ConsistentDatabaseSnapshot.Capture(
                    sourcePath,
                    snapshotDirectory,
                    cancellationToken,
                    5), cancellationToken);
                foreach (var file in snapshot.Files)
                {
                    // Recording each captured file makes the loop skip that path if the walk
                    // reaches it later.
                    handledPaths.Add(file.SourcePath);
                    // Both hashes come from the snapshot's single Sha256 value, and the item is
                    // marked verified without a separate reread.
                    items.Add(new WorkCopyItem(
                        file.SourcePath,
                        file.SnapshotPath,
                        file.SizeBytes,
                        file.Sha256,
                        file.Sha256,
                        true,
                        DateTimeOffset.Now)
                    {
                        SnapshotGroup = sourcePath,
                        SnapshotKind = file.Kind,
                        SnapshotAttempts = snapshot.Attempts
                    });
                }

                continue;
            }

            var item = await ImportFileAsync(
                sourcePath,
                sessionRoot,
                relativePath,
                cancellationToken);
            items.Add(item);
        }

        var manifest = new WorkCopyManifest(
            sessionId,
            sourceRoot,
            sessionRoot,
            startedAt,
            DateTimeOffset.Now,
            items);

        var manifestPath = Path.Combine(sessionRoot, "manifest.json");
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // A failure or cancellation before this point leaves the session folder without a
        // manifest.
        await File.WriteAllTextAsync(manifestPath, json + Environment.NewLine, cancellationToken);

        return manifest;
    }

    /// <summary>
    /// FileShare.Read makes the open fail if another process holds the file open for writing.
    /// </summary>
    public static async Task<string> ComputeFileSha256Async(
        string path,
        CancellationToken cancellationToken = default)
    {
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(input, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
