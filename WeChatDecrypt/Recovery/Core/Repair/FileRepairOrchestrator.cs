/*
 * Repairs a batch of files into an output folder: each file's kind is detected, the matching
 * repairer (PdfRepairer, ZipRepairer for ZIP and the Office formats, Mp4Repairer for MP4 and
 * MOV) writes a temporary file beside the output, and a usable result is moved to its final name.
 * The sources are only read. Every file gets a report, in input order; a cancelled batch reports
 * the files it did not reach as Cancelled.
 */
using Carving;

namespace WeChatDecrypt.Recovery.Core.Repair;

public static class FileRepairOrchestrator
{
    public static RepairFileKind DetectKind(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        switch (extension)
        {
            case ".pdf": return RepairFileKind.Pdf;
            case ".docx": return RepairFileKind.Docx;
            case ".xlsx": return RepairFileKind.Xlsx;
            case ".pptx": return RepairFileKind.Pptx;
            case ".zip": return RepairFileKind.Zip;
            case ".mp4" or ".m4v" or ".m4a" or ".3gp": return RepairFileKind.Mp4;
            case ".mov": return RepairFileKind.Mov;
        }

        Span<byte> head = stackalloc byte[12];
        int read;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }

        head = head[..read];
        if (head.StartsWith("%PDF"u8)) return RepairFileKind.Pdf;
        if (head.StartsWith("PK\u0003\u0004"u8)) return RepairFileKind.Zip;
        if (head.Length >= 12 && head.Slice(4, 4).SequenceEqual("ftyp"u8))
        {
            return head.Slice(8, 4).SequenceEqual("qt  "u8) ? RepairFileKind.Mov : RepairFileKind.Mp4;
        }

        return RepairFileKind.Unsupported;
    }

    public static Task<IReadOnlyList<FileRepairReport>> RepairBatchAsync(
        IReadOnlyList<string> inputPaths,
        string outputFolder,
        FileRepairOptions options,
        IProgress<(int Current, int Total, string Path)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputPaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        ArgumentNullException.ThrowIfNull(options);
        return Task.Run<IReadOnlyList<FileRepairReport>>(() =>
        {
            Directory.CreateDirectory(outputFolder);
            var reports = new List<FileRepairReport>(inputPaths.Count);
            for (var index = 0; index < inputPaths.Count; index++)
            {
                var path = inputPaths[index];
                if (cancellationToken.IsCancellationRequested)
                {
                    reports.Add(Report(path, RepairFileKind.Unsupported, RepairStatus.Cancelled, "Cancelled before this file was reached."));
                    continue;
                }

                progress?.Report((index, inputPaths.Count, path));
                reports.Add(RepairOne(path, outputFolder, options, cancellationToken));
            }

            progress?.Report((inputPaths.Count, inputPaths.Count, string.Empty));
            return reports.AsReadOnly();
        }, CancellationToken.None);
    }

    private static FileRepairReport RepairOne(string path, string outputFolder, FileRepairOptions options, CancellationToken cancellationToken)
    {
        RepairFileKind kind;
        try
        {
            kind = DetectKind(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Report(path, RepairFileKind.Unsupported, RepairStatus.Skipped, ex.Message);
        }

        if (kind == RepairFileKind.Unsupported)
        {
            return Report(path, kind, RepairStatus.Skipped, "This file type has no repairer.");
        }

        var finalPath = OutputPathFor(path, outputFolder, options.KeepExistingOutputs);
        var temporaryPath = finalPath + ".repairing-" + Guid.NewGuid().ToString("N");
        try
        {
            var attempt = kind switch
            {
                RepairFileKind.Pdf => PdfRepairer.RepairFile(path, temporaryPath, cancellationToken),
                RepairFileKind.Mp4 or RepairFileKind.Mov =>
                    Mp4Repairer.RepairFile(path, temporaryPath, options, kind == RepairFileKind.Mov, cancellationToken),
                _ => ZipRepairer.Repair(path, temporaryPath, kind, cancellationToken),
            };
            string? outputPath = null;
            if (attempt.OutputPath is not null && File.Exists(attempt.OutputPath))
            {
                File.Move(attempt.OutputPath, finalPath, overwrite: true);
                outputPath = finalPath;
            }

            var status = attempt.Status switch
            {
                RepairStatus.ReadyForAtomicReplacement => RepairStatus.Repaired,
                RepairStatus.PartiallyRepaired or RepairStatus.RecoveredLossy => RepairStatus.Partial,
                _ => attempt.Status,
            };
            return new FileRepairReport(
                path,
                attempt.Kind,
                status,
                outputPath,
                outputPath is null ? 0 : attempt.BytesWritten,
                attempt.RecoveredUnits,
                attempt.SkippedUnits,
                attempt.Message,
                attempt.Notes);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Report(path, kind, RepairStatus.Cancelled, "The repair was cancelled.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or SizeLimitException)
        {
            return Report(path, kind, RepairStatus.Unrepairable, ex.Message);
        }
        finally
        {
            FileHelper.DeleteIfExists(temporaryPath);
        }
    }

    private static string OutputPathFor(string path, string outputFolder, bool keepExisting)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var candidate = Path.Combine(outputFolder, name + extension);
        // The source is never replaced, even when the output folder is its own folder.
        if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
        {
            name += " (repaired)";
            candidate = Path.Combine(outputFolder, name + extension);
        }

        for (var number = 1; keepExisting && File.Exists(candidate); number++)
        {
            candidate = Path.Combine(outputFolder, $"{name} ({number}){extension}");
        }

        return candidate;
    }

    private static FileRepairReport Report(string path, RepairFileKind kind, RepairStatus status, string summary)
        => new(path, kind, status, null, 0, 0, 0, summary, Array.Empty<string>());
}
