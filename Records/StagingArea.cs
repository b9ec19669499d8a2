/*
 * Collects exported SNS files in a GUID-named staging folder under the output root, then verifies
 * and commits them or rolls them back. The DecryptedImageExporter built here writes the files.
 * Accumulate and CountResources add up result counts and are allowed only before LoadEntries fixes
 * the list of expected files from the exporter's Finish. ValidateSource and Commit check that list
 * against the folder contents by size and SHA-256. Commit keeps the checked files open, and
 * Rollback or Abort releases them.
 */
using System.IO;
using System.Security.Cryptography;
using AdbBackup;
using Localization;
using WeChatDecrypt.Desktop.Models;

namespace Records;

/// <summary>
/// 내보낸 SNS 자료를 임시 폴더에 모은 뒤 크기와 해시를 검증해 출력 폴더로 확정하거나 되돌린다.
/// </summary>
internal sealed class StagingArea
{
    private readonly string outputRootPath;
    /// <summary>
    /// Null until LoadEntries runs. Once it is set, the counting methods throw, and until then
    /// Commit and verification throw.
    /// </summary>
    private IReadOnlyList<StagedFileEntry>? entries;
    /// <summary>
    /// The committed flag lets Rollback delete the staging folder, and the aborted flag blocks both
    /// Commit and that deletion.
    /// </summary>
    private bool committed;
    private bool aborted;
    /// <summary>
    /// Streams kept open after a successful Commit verification. FileShare.Read refuses other opens
    /// for writing or deleting while they are held.
    /// </summary>
    private readonly List<FileStream> heldStreams = new();

    internal StagingArea(
        string sourcePath,
        IReadOnlySet<string> outputDirectoryNames,
        string workingDirectory,
        string outputRootPath,
        CancellationToken cancellationToken)
    {
        this.outputRootPath = Path.GetFullPath(outputRootPath);
        // The staging folder sits directly under the output root, which is the parent that
        // Rollback requires before deleting it.
        GetStagingPath = Path.Combine(
            this.outputRootPath,
            UiStrings.StagingDirectoryPrefix() + Guid.NewGuid().ToString(UiStrings.StagingDirectoryGuidFormat()));
        // Output goes to the staging path, with the exporter's cache folder placed inside the
        // working directory.
        GetFileSet = new DecryptedImageExporter(
            sourcePath,
            workingDirectory,
            GetStagingPath,
            4_294_967_296L,
            cancellationToken,
            Path.Combine(workingDirectory, UiStrings.ExportCacheDirectoryName()),
            outputDirectoryNames);
    }

    internal DecryptedImageExporter GetFileSet { get; }

    internal string GetStagingPath { get; }

    internal int GetFileCount() => GetFileSet.CachedPathCount();

    internal long GetTotalBytes() => GetFileSet.TotalBytes();

    internal int GetEntryCount() => GetFileSet.ExportCount();

    private int importedCount;

    internal int GetImportedCount() => importedCount;

    private int notFoundCount;

    internal int GetNotFoundCount() => notFoundCount;

    private int invalidCount;

    internal int GetInvalidCount() => invalidCount;

    private int errorCount;

    internal int GetErrorCount() => errorCount;

    internal void Accumulate(MediaExporter mediaExporter)
    {
        // Counts from media exporters must all be added before the entry list is fixed.
        if (entries is not null)
        {
            throw new InvalidOperationException(UiStrings.StagingEntriesAlreadyLoaded());
        }
        importedCount += mediaExporter.ExportedCount();
        notFoundCount += mediaExporter.MissingCount();
        invalidCount += mediaExporter.RejectedCount();
        errorCount += mediaExporter.UnavailableCount();
    }

    internal void LoadEntries()
    {
        // The entry list comes from the exporter's Finish call, so exporting is expected to be
        // complete before this point.
        entries = GetFileSet.Finish();
    }

    internal void CountResources(SnsImportResult result)
    {
        if (entries is not null)
        {
            throw new InvalidOperationException(UiStrings.StagingEntriesAlreadyLoaded());
        }
        foreach (var resource in result.Timelines
                     .SelectMany(static timeline => timeline.Resources)
                     .Where(static resource => resource.Kind == SnsResourceRecord.ImageKind))
        {
            // Body and thumbnail count separately. A body "resolved" with a thumbnail "missing"
            // adds 1 imported and 1 not found. "inspectionFailed" counts as an error,
            // "containmentFailed" counts as invalid, and any other status counts nowhere.
            foreach (var status in new[] { resource.LocalBodyStatus, resource.LocalThumbnailStatus })
            {
                if (status == "resolved")
                {
                    importedCount++;
                }
                else if (status == "missing")
                {
                    notFoundCount++;
                }
                else if (status == "inspectionFailed")
                {
                    errorCount++;
                }
                else if (status == "containmentFailed")
                {
                    invalidCount++;
                }
            }
        }
    }

    internal void ValidateSource()
    {
        // Checks the exporter's staging folder against the entries and closes every stream
        // afterwards.
        VerifyDirectory(GetFileSet.StagingDirectory(), false);
    }

    internal void Commit()
    {
        if (entries is null || committed || aborted)
        {
            throw new InvalidOperationException(UiStrings.StagingCommitNotAllowed());
        }
        // An empty entry list returns without moving anything and leaves committed false.
        if (entries.Count == 0)
        {
            return;
        }
        if (!MediaExporter.HasNoReparsePoints(outputRootPath) || !MediaExporter.HasNoReparsePoints(GetFileSet.StagingDirectory()))
        {
            throw new IOException(UiStrings.StagingPathUnsafe());
        }
        // The committed flag is set right after the move and before verification, so a failed
        // check still lets Rollback remove the moved folder.
        Directory.Move(GetFileSet.StagingDirectory(), GetStagingPath);
        committed = true;
        VerifyDirectory(GetStagingPath, true);
    }

    internal Exception? Abort()
    {
        // After Abort, Commit throws and Rollback only releases streams and never deletes the
        // folder.
        aborted = true;
        return ReleaseStreams();
    }

    internal Exception? Rollback()
    {
        var failures = new List<Exception>();
        // Streams are released first, because open handles would block deleting the folder.
        var releaseFailure = ReleaseStreams();
        if (releaseFailure is not null)
        {
            failures.Add(releaseFailure);
        }
        if (committed && !aborted)
        {
            try
            {
                if (Directory.Exists(GetStagingPath))
                {
                    // Deletion goes ahead only when the folder's parent equals the output root
                    // (ignoring case) and no reparse point is found.
                    if (!string.Equals(Path.GetDirectoryName(GetStagingPath), outputRootPath, StringComparison.OrdinalIgnoreCase) ||
                        !MediaExporter.HasNoReparsePoints(GetStagingPath))
                    {
                        throw new IOException(UiStrings.StagingRollbackPathUnsafe());
                    }
                    Directory.Delete(GetStagingPath, true);
                }
                // The flag is reset only when deletion succeeds or the folder is already gone, so
                // a failed deletion leaves it set and a later Rollback retries.
                committed = false;
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }
        return CombineExceptions(failures);
    }

    // 목록의 모든 파일이 폴더 안에 정확한 크기와 해시로 있고 목록 밖의 파일이나 연결 지점이 없는지 확인한다.
    private void VerifyDirectory(string directory, bool keepOpen)
    {
        if (entries is null)
        {
            throw new InvalidOperationException(UiStrings.StagingEntriesNotLoaded());
        }
        var openedStreams = new List<FileStream>();
        try
        {
            var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directoryPrefix = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
            foreach (var entry in entries)
            {
                var fullPath = Path.GetFullPath(Path.Combine(directory, entry.RelativePath));
                // Each entry must resolve inside the folder, appear once (ignoring case), have no
                // reparse point in its parent and be a plain file.
                if (!fullPath.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase) ||
                    !expectedPaths.Add(fullPath) ||
                    !MediaExporter.HasNoReparsePoints(Path.GetDirectoryName(fullPath)) ||
                    (File.GetAttributes(fullPath) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    throw CreateVerificationException();
                }
                var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                openedStreams.Add(stream);
                // The length and the hex SHA-256 must both match the entry, compared without
                // regard to case.
                if (stream.Length != entry.Length ||
                    !string.Equals(Convert.ToHexString(SHA256.HashData(stream)), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw CreateVerificationException();
                }
            }
            if (Directory.Exists(directory))
            {
                if (!MediaExporter.HasNoReparsePoints(directory))
                {
                    throw CreateVerificationException();
                }
                // A depth-first walk fails on any reparse point or any file not in the entry list,
                // and then requires the file count to equal the number of entries.
                var pending = new Stack<string>();
                pending.Push(directory);
                var fileCount = 0;
                while (pending.Count > 0)
                {
                    foreach (var entryPath in Directory.EnumerateFileSystemEntries(pending.Pop()))
                    {
                        var attributes = File.GetAttributes(entryPath);
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            throw CreateVerificationException();
                        }
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            pending.Push(entryPath);
                        }
                        else
                        {
                            if (!expectedPaths.Contains(Path.GetFullPath(entryPath)))
                            {
                                throw CreateVerificationException();
                            }
                            fileCount++;
                        }
                    }
                }
                if (fileCount != expectedPaths.Count)
                {
                    throw CreateVerificationException();
                }
            }
            else if (expectedPaths.Count != 0)
            {
                throw CreateVerificationException();
            }
            // On success with keepOpen, ownership of the streams moves to heldStreams, and
            // clearing the list keeps the finally block from closing them.
            if (keepOpen)
            {
                heldStreams.AddRange(openedStreams);
                openedStreams.Clear();
            }
        }
        catch (FileNotFoundException exception)
        {
            throw CreateVerificationException(exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw CreateVerificationException(exception);
        }
        finally
        {
            // Runs on failure as well, so no stream opened during a failed check stays open.
            foreach (var stream in openedStreams)
            {
                stream.Dispose();
            }
        }
    }

    private Exception? ReleaseStreams()
    {
        var failures = new List<Exception>();
        foreach (var stream in heldStreams)
        {
            try
            {
                stream.Dispose();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }
        // Cleared even when some Dispose calls fail, so those streams are not disposed a second
        // time.
        heldStreams.Clear();
        return CombineExceptions(failures);
    }

    private static BackupRecoveryException CreateVerificationException(Exception? exception = null)
    {
        return new BackupRecoveryException(UiStrings.StagingVerificationFailed(), exception);
    }

    private static Exception? CombineExceptions(List<Exception> failures)
    {
        // Zero failures give null, one is returned as is, and several are wrapped in an
        // AggregateException.
        return failures.Count switch
        {
            0 => null,
            1 => failures[0],
            _ => new AggregateException(failures)
        };
    }
}
