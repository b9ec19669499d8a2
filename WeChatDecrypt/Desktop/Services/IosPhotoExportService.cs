/*
 * Copies photo files out of an iOS backup folder into a target folder, hashing each file as it
 * streams and writing a JSON-lines manifest of the copies. ExportAsync walks the records in order
 * and resolves each backup path through IosPhotoLibraryParser. It then picks an output name that
 * does not collide with files already there and calls CopyAndHashAsync. A single Result collects
 * counters and failure messages across the run. The manifest is written once, after all records,
 * so a cancellation, which propagates out of the loop, leaves no manifest from that call.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class IosPhotoExportService
{
    public const string BackupRootUnavailable = "backup_root_unavailable";

    public sealed class Result
    {
        private readonly List<string> failures = new();
        /// <summary>
        /// Counts every failure, while the list keeps at most 50 messages, so IsBalanced stays
        /// correct past that cap.
        /// </summary>
        private long failureCount;

        public string ErrorReason { get; internal set; }
        public long InputCount { get; internal set; }
        public long CopiedCount { get; internal set; }
        public long SkippedExistingCount { get; internal set; }
        public long SkippedMissingCount { get; internal set; }
        public long HashMismatchCount { get; internal set; }
        public long TotalBytesCopied { get; internal set; }
        public IReadOnlyList<string> Failures => failures;
        public string ManifestPath { get; internal set; } = string.Empty;
        public bool ExportSucceeded => string.IsNullOrEmpty(ErrorReason);
        /// <summary>
        /// True only when no record failed or mismatched and at least one file now sits in the
        /// target, either copied in this run or already there.
        /// </summary>
        public bool HasDeliveredResult => ExportSucceeded
            && failures.Count == 0
            && HashMismatchCount == 0
            && CopiedCount + SkippedExistingCount > 0;

        /// <summary>
        /// Each input record lands in exactly one of these four counts; a hash mismatch is still
        /// counted as copied.
        /// </summary>
        public bool IsBalanced => InputCount == CopiedCount + SkippedExistingCount + SkippedMissingCount + failureCount;

        internal void AddFailure(string message)
        {
            failureCount++;
            if (failures.Count < 50) failures.Add(message);
        }

        internal static Result WithError(string reason) => new() { ErrorReason = reason };
    }

    public static async Task<Result> ExportAsync(
        string backupRootDirectory,
        IEnumerable<IosPhotoRecord> records,
        string targetDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (string.IsNullOrWhiteSpace(backupRootDirectory) || !Directory.Exists(backupRootDirectory))
            return Result.WithError(BackupRootUnavailable);
        if (string.IsNullOrWhiteSpace(targetDirectory))
            return Result.WithError(IosPhotoLibraryParser.BackupRootUnavailable);

        var backupRoot = Path.GetFullPath(backupRootDirectory);
        // Must run before the folder is enumerated. Files already present are reserved so a new
        // copy cannot overwrite them under the same name.
        Directory.CreateDirectory(targetDirectory);
        var result = new Result { ManifestPath = Path.Combine(targetDirectory, "photo-assets-manifest.jsonl") };

        var recordsInStableOrder = records.ToList();
        var manifestLines = new List<string>();
        var reservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds names written or accepted in this run, so a later record with the same name cannot
        // count as already exported and gets a unique name instead.
        var claimedThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var existingFile in Directory.EnumerateFiles(targetDirectory))
        {
            reservedNames.Add(Path.GetFileName(existingFile));
        }

        foreach (var record in recordsInStableOrder)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.InputCount++;
            if (!record.IsFilePresent || record.FileId.Length == 0)
            {
                result.SkippedMissingCount++;
                continue;
            }

            var source = IosPhotoLibraryParser.ResolveBackupPath(backupRoot, record.FileId);
            if (!File.Exists(source))
            {
                result.SkippedMissingCount++;
                continue;
            }

            var displayName = ExportDisplayName(record);
            var destination = Path.Combine(targetDirectory, displayName);
            var outputName = displayName;
            if (reservedNames.Contains(outputName) || File.Exists(destination))
            {
                // An existing file with the same name and byte length is taken as already
                // exported; length is the only check and the contents are not compared.
                if (!claimedThisRun.Contains(outputName)
                    && File.Exists(destination)
                    && new FileInfo(destination).Length == new FileInfo(source).Length)
                {
                    reservedNames.Add(outputName);
                    claimedThisRun.Add(outputName);
                    result.SkippedExistingCount++;
                    continue;
                }

                outputName = UniqueExportFileName(record, reservedNames);
                destination = Path.Combine(targetDirectory, outputName);
            }

            try
            {
                // Files are copied one at a time, each awaited before the next record.
                var (bytesCopied, computedSha256) = await CopyAndHashAsync(source, destination, cancellationToken).ConfigureAwait(false);
                reservedNames.Add(outputName);
                claimedThisRun.Add(outputName);

                result.CopiedCount++;
                result.TotalBytesCopied += bytesCopied;
                // The hash is checked only when the record carries an expected value, and the
                // comparison ignores case.
                if (record.Sha256.Length > 0 && !string.Equals(record.Sha256, computedSha256, StringComparison.OrdinalIgnoreCase))
                    result.HashMismatchCount++;

                manifestLines.Add(JsonSerializer.Serialize(new
                {
                    fileId = record.FileId,
                    relativePath = record.RelativePath,
                    exportedFileName = outputName,
                    bytes = bytesCopied,
                    sha256 = computedSha256,
                    isDeleted = record.IsDeleted,
                    mediaType = record.MediaType
                }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.AddFailure(record.RelativePath + " -> " + ex.Message);
            }
        }

        // Replaces any earlier manifest and is written even when no file was copied.
        File.WriteAllLines(result.ManifestPath, manifestLines);
        return result;
    }

    private static string ExportDisplayName(IosPhotoRecord record)
    {
        var name = Path.GetFileName(record.FileName);
        // Names such as "", "." or ".." trim to empty and fall back to the last segment of FileId.
        if (name.Trim('.').Length == 0)
            name = Path.GetFileName(record.FileId);
        return name;
    }

    private static string UniqueExportFileName(IosPhotoRecord record, HashSet<string> reservedNames)
    {
        var displayName = ExportDisplayName(record);
        var stem = Path.GetFileNameWithoutExtension(displayName);
        var extension = Path.GetExtension(displayName);
        // Example: "IMG_0001.JPG" with a FileId starting "3f9a2c1b" gives "IMG_0001.3f9a2c1b.JPG",
        // then "IMG_0001.3f9a2c1b.2.JPG", ".3" and so on.
        var shortId = record.FileId.Length >= 8 ? record.FileId[..8] : record.FileId;
        var candidate = stem + "." + shortId + extension;
        var duplicateIndex = 2;
        // Only reservedNames is checked, which holds the names present at the start plus those
        // claimed during the run.
        while (reservedNames.Contains(candidate))
        {
            candidate = stem + "." + shortId + "." + duplicateIndex.ToString() + extension;
            duplicateIndex++;
        }
        return candidate;
    }

    private static async Task<(long BytesCopied, string Sha256)> CopyAndHashAsync(
        string sourcePath,
        string targetPath,
        CancellationToken cancellationToken)
    {
        // The ReadWrite share lets the source open even while another handle has it open for
        // writing; FileMode.Create truncates any existing target.
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1048576];
        long bytesCopied = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read <= 0)
                break;
            // The hash gets exactly the bytes written, so the digest describes the copy without
            // reading it back.
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            bytesCopied += read;
        }
        await target.FlushAsync(cancellationToken);
        // Lowercase hex, the form written to the manifest.
        return (bytesCopied, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }
}
