/*
 * Installs a tool bundle from a ZIP archive, downloading it first if needed, and reports expected
 * failures as result values instead of exceptions. The archive is scanned without extracting. It
 * is then extracted into a uniquely named staging folder beside the target folder and flattened so
 * the main executable sits at the staging root. Required executables are checked, and the folder
 * is renamed into place. Each step returns a failure message or null, and the caller stops at the
 * first message. A finally block deletes the staging folder unless placement succeeded. A previous
 * install is kept under a retain name until the new one is in place.
 */
using System.IO.Compression;

namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

/// <summary>
/// Installs a downloaded tool-bundle ZIP into the tools directory:
/// extraction to a staging sibling, archive-shape validation
/// (required executable inside, every entry under the bundle root, no
/// parent-directory escapes, a bounded entry count and a bounded total
/// uncompressed size), and a rename into place.
/// </summary>
public sealed class ToolBundleInstaller
{
    /// <summary>Upper bound on entries in a bundle archive; archives with more entries are rejected before extraction.</summary>
    public const int MaxEntries = 256;

    /// <summary>Upper bound on the summed declared uncompressed size of a bundle archive (defends against decompression bombs); any entry that would push the running total past this value is rejected before extraction.</summary>
    public const long MaxTotalUncompressedBytes = 250L * 1024 * 1024;

    /// <summary>
    /// Used as both the FileStream buffer size and the length of the per-file copy buffer.
    /// </summary>
    private const int CopyBufferSize = 81920;

    /// <summary>
    /// Fetches or reuses the archive through the manager, then passes its local path to
    /// InstallFromZipAsync. dataRootDirectory and progress are used only by the manager.
    /// </summary>
    public async Task<ToolBundleInstallResult> EnsureInstalledAsync(
        OnDemandAssetDescriptor zipAsset,
        BundledToolDescriptor tool,
        string dataRootDirectory,
        string toolsRootDirectory,
        IAssetStreamFetcher fetcher,
        OnDemandAssetManager manager,
        IProgress<AssetDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(zipAsset);
        ArgumentNullException.ThrowIfNull(tool);
        ArgumentNullException.ThrowIfNull(fetcher);
        ArgumentNullException.ThrowIfNull(manager);

        var download = await manager.EnsureDownloadedAsync(
            zipAsset,
            dataRootDirectory,
            fetcher,
            progress,
            cancellationToken).ConfigureAwait(false);
        // Only a package-cache hit or a fresh download with a non-blank path continues. Otherwise
        // the message falls back to the status name when the manager gave none.
        if (download.Status is not AssetDownloadStatus.ReadyFromUserPackageCache
                            and not AssetDownloadStatus.Downloaded
            || string.IsNullOrWhiteSpace(download.LocalPath))
        {
            return new ToolBundleInstallResult(
                Succeeded: false,
                Message: "On-demand download did not produce a usable artifact: " + (download.Message ?? download.Status.ToString()));
        }

        return await InstallFromZipAsync(download.LocalPath!, tool, toolsRootDirectory, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// All work runs synchronously on the calling thread, and the Task is built with
    /// Task.FromResult. Cancellation is checked once per archive entry during validation and
    /// extraction.
    /// </summary>
    public Task<ToolBundleInstallResult> InstallFromZipAsync(
        string zipPath,
        BundledToolDescriptor tool,
        string toolsRootDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tool);
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
        {
            return Task.FromResult(new ToolBundleInstallResult(false, Message: "The downloaded bundle archive was not found: " + zipPath));
        }

        // The tool id becomes a folder name under the tools root, so separators and dot segments
        // must be refused before any path is built from it.
        if (!IsSafeToolId(tool.Id))
        {
            return Task.FromResult(new ToolBundleInstallResult(false, Message: "The tool id is missing or contains path characters: " + tool.Id));
        }

        // Relative paths are rejected here, so GetFullPath never resolves them against the current
        // directory.
        if (string.IsNullOrWhiteSpace(toolsRootDirectory) || !Path.IsPathFullyQualified(toolsRootDirectory))
        {
            return Task.FromResult(new ToolBundleInstallResult(false, Message: "The tools root directory is missing or not a fully qualified path."));
        }

        string toolsRoot;
        try
        {
            toolsRoot = Path.GetFullPath(toolsRootDirectory);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Task.FromResult(new ToolBundleInstallResult(false, Message: "The tools root directory could not be normalized: " + error.Message));
        }

        // Example: id "tool-a" gives "tool-a.partial-" followed by 32 hex digits. It is a sibling
        // of the final "tool-a" folder, so the later rename stays within one directory.
        var stagingDirectory = Path.Combine(toolsRoot, tool.Id + ".partial-" + Guid.NewGuid().ToString("N"));
        var toolDirectory = Path.Combine(toolsRoot, tool.Id);
        // This is true only while a staging folder exists that the finally block must delete. It
        // is set right after the folder is created and cleared once the folder has been moved into
        // place.
        var stagingReady = false;
        try
        {
            Directory.CreateDirectory(toolsRoot);
            // Checked after CreateDirectory, so a root that already existed as a link or device is
            // refused before anything is written under it.
            if (IsReparsePointOrDevice(toolsRoot))
            {
                return Task.FromResult(new ToolBundleInstallResult(false, Message: "The tools root directory is a reparse point or device; refusing to install into it."));
            }

            // The whole archive is scanned before the staging folder is created, so a rejected
            // archive leaves nothing to clean up.
            var archiveFault = ValidateArchive(zipPath, cancellationToken);
            if (archiveFault is not null)
            {
                return Task.FromResult(new ToolBundleInstallResult(false, Message: archiveFault));
            }

            Directory.CreateDirectory(stagingDirectory);
            stagingReady = true;
            var extractFault = ExtractArchive(zipPath, stagingDirectory, cancellationToken);
            if (extractFault is not null)
            {
                return Task.FromResult(new ToolBundleInstallResult(false, Message: extractFault));
            }

            var layoutFault = CollapseToBundleRoot(stagingDirectory, tool);
            if (layoutFault is not null)
            {
                return Task.FromResult(new ToolBundleInstallResult(false, Message: layoutFault));
            }

            var postExtractFault = VerifyBundleFiles(stagingDirectory, tool);
            if (postExtractFault is not null)
            {
                return Task.FromResult(new ToolBundleInstallResult(false, Message: postExtractFault));
            }

            var placeFault = PlaceStagingDirectory(stagingDirectory, toolDirectory);
            if (placeFault is not null)
            {
                return Task.FromResult(new ToolBundleInstallResult(false, Message: placeFault));
            }

            // The staging path has become the installed folder, so the finally block must not
            // delete anything.
            stagingReady = false;
            return Task.FromResult(new ToolBundleInstallResult(
                Succeeded: true,
                InstalledDirectory: toolDirectory,
                ExecutablePath: Path.Combine(toolDirectory, tool.ExecutableName),
                Message: "The bundle was installed and verified."));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult(new ToolBundleInstallResult(false, Message: "The bundle installation was cancelled."));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            return Task.FromResult(new ToolBundleInstallResult(false, Message: "The bundle could not be installed: " + error.Message));
        }
        finally
        {
            if (stagingReady)
            {
                TryDeleteDirectory(stagingDirectory);
            }
        }
    }

    /// <summary>
    /// Checks the entry list without opening any entry stream. It returns the first failure
    /// message, or null when every entry passes.
    /// </summary>
    private static string? ValidateArchive(string zipPath, CancellationToken cancellationToken)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            if (archive.Entries.Count == 0)
            {
                return "The bundle archive is empty.";
            }

            if (archive.Entries.Count > MaxEntries)
            {
                return $"The bundle archive has {archive.Entries.Count} entries, above the read-side cap of {MaxEntries}.";
            }

            // Running sum of the declared uncompressed lengths of file entries; directory entries
            // add nothing.
            long declaredTotal = 0;
            // Names are compared ignoring case, after backslashes become slashes. So "bin/a.dll"
            // followed by "BIN\a.dll" counts as a duplicate and is rejected.
            var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entryName = entry.FullName;
                // An empty Name means the full name ends in a separator.
                var isDirectoryEntry = entry.Name.Length == 0;
                if (isDirectoryEntry)
                {
                    // Directory entries carry a trailing separator; it is stripped before validation.
                    entryName = entryName.TrimEnd('/', '\\');
                }

                if (!OnDemandAssetValidation.IsSafeRelativeTargetPath(entryName))
                {
                    return "The bundle archive contains an unsafe entry path: " + entry.FullName;
                }

                if (IsLinkOrReparseEntry(entry))
                {
                    return "The bundle archive contains a symlink or reparse entry: " + entry.FullName;
                }

                if (!entryNames.Add(entryName.Replace('\\', '/')))
                {
                    return "The bundle archive contains a duplicate entry path: " + entry.FullName;
                }

                if (!isDirectoryEntry)
                {
                    try
                    {
                        // Reading Length may throw InvalidDataException. That is reported for the
                        // single entry rather than as an unreadable archive.
                        declaredTotal += entry.Length;
                    }
                    catch (InvalidDataException)
                    {
                        return "The bundle archive declares an invalid uncompressed size: " + entry.FullName;
                    }

                    // The cap is 262,144,000 bytes, shown as 250 MiB after dividing by 1024 *
                    // 1024. It fails as soon as the running total passes it: two 200 MiB entries
                    // fail on the second.
                    if (declaredTotal > MaxTotalUncompressedBytes)
                    {
                        return $"The bundle archive declares more than {MaxTotalUncompressedBytes / (1024 * 1024)} MiB uncompressed, above the read-side cap.";
                    }
                }
            }

            return null;
        }
        catch (InvalidDataException error)
        {
            return "The bundle archive could not be read: " + error.Message;
        }
    }

    /// <summary>
    /// Writes every entry under the staging folder and re-checks each resolved path. The cap is
    /// applied to bytes actually read, not to declared lengths.
    /// </summary>
    private static string? ExtractArchive(string zipPath, string destinationDirectory, CancellationToken cancellationToken)
    {
        var destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDirectory));
        // The trailing separator keeps the prefix test exact: with root "/t/x", the path "/t/x2/f"
        // does not match "/t/x/".
        var destinationPrefix = destinationRoot + Path.DirectorySeparatorChar;
        long declaredTotal = 0;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Directory entries drop their trailing separator so they resolve to the folder
            // itself.
            var relativePath = entry.Name.Length == 0 ? entry.FullName.TrimEnd('/', '\\') : entry.FullName;
            string targetPath;
            try
            {
                targetPath = Path.GetFullPath(Path.Combine(destinationRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return "A bundle archive entry path could not be resolved safely: " + entry.FullName;
            }

            // Defense in depth behind the entry-name validation in ValidateArchive.
            if (!targetPath.StartsWith(destinationPrefix, PathComparison()))
            {
                return "A bundle archive entry resolved outside the staging directory: " + entry.FullName;
            }

            if (entry.Name.Length == 0)
            {
                // Parent folders of file entries are also created on demand below, so a file needs
                // no preceding directory entry.
                Directory.CreateDirectory(targetPath);
                continue;
            }

            var directory = Path.GetDirectoryName(targetPath);
            if (string.IsNullOrEmpty(directory))
            {
                return "A bundle archive entry path could not be resolved safely: " + entry.FullName;
            }

            Directory.CreateDirectory(directory);
            using var source = entry.Open();
            // CreateNew throws IOException if the file already exists, and the caller reports that
            // as an install failure instead of overwriting.
            using var destination = new FileStream(
                targetPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                CopyBufferSize,
                FileOptions.SequentialScan);
            var buffer = new byte[CopyBufferSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The count runs across all entries. Three 100 MiB files fail partway through the
                // third, and the partial file stays in staging until the caller deletes it.
                declaredTotal += read;
                if (declaredTotal > MaxTotalUncompressedBytes)
                {
                    return $"The bundle archive expanded to more than {MaxTotalUncompressedBytes / (1024 * 1024)} MiB, above the read-side cap.";
                }

                destination.Write(buffer, 0, read);
            }

            destination.Flush(flushToDisk: false);
        }

        return null;
    }

    /// <summary>
    /// Moves the main executable to the staging root. If it is already there, the file only has to
    /// be non-empty. Otherwise exactly one copy must exist at any depth, and its folder's contents
    /// are moved up. Example: "pkg/&lt;exe&gt;" and "pkg/lib/a.dll" become "&lt;exe&gt;" and
    /// "lib/a.dll", and the emptied "pkg" is removed.
    /// </summary>
    private static string? CollapseToBundleRoot(string stagingDirectory, BundledToolDescriptor tool)
    {
        var executablePath = Path.Combine(stagingDirectory, tool.ExecutableName);
        if (File.Exists(executablePath))
        {
            if (new FileInfo(executablePath).Length == 0)
            {
                return $"The bundle main executable is present but empty: {tool.ExecutableName}";
            }

            return null;
        }

        var candidates = Directory.EnumerateFiles(stagingDirectory, tool.ExecutableName, SearchOption.AllDirectories)
            .Where(candidate => string.Equals(Path.GetFileName(candidate), tool.ExecutableName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count == 0)
        {
            return $"The bundle is missing its main executable: {tool.ExecutableName}";
        }

        if (candidates.Count > 1)
        {
            return $"The bundle contains more than one copy of its main executable: {tool.ExecutableName}";
        }

        var nestedDirectory = Path.GetDirectoryName(candidates[0]);
        // A match directly in the staging root means the exact-path check above failed, as when
        // names differ only in case on a case-sensitive file system. It is reported as missing.
        if (string.IsNullOrEmpty(nestedDirectory)
            || string.Equals(
                Path.TrimEndingDirectorySeparator(nestedDirectory),
                Path.TrimEndingDirectorySeparator(stagingDirectory),
                PathComparison()))
        {
            return $"The bundle is missing its main executable: {tool.ExecutableName}";
        }

        // The listing is materialized first because entries are moved while iterating.
        foreach (var entry in Directory.EnumerateFileSystemEntries(nestedDirectory).ToArray())
        {
            if (IsReparsePointOrDevice(entry))
            {
                return "The bundle root contains a reparse point entry: " + Path.GetFileName(entry);
            }

            var destination = Path.Combine(stagingDirectory, Path.GetFileName(entry));
            // Example: if "pkg" itself contains a "pkg" entry, it would land on the folder being
            // emptied, so it is rejected as a collision.
            if (File.Exists(destination) || Directory.Exists(destination))
            {
                return "A bundle root entry collides with an entry directory: " + Path.GetFileName(entry);
            }

            if (Directory.Exists(entry))
            {
                Directory.Move(entry, destination);
            }
            else
            {
                File.Move(entry, destination);
            }
        }

        // Best-effort removal of the emptied folder. Archive content outside that folder stays
        // where it was extracted.
        TryDeleteDirectory(nestedDirectory);
        if (!File.Exists(executablePath))
        {
            return $"The bundle is missing its main executable: {tool.ExecutableName}";
        }

        if (new FileInfo(executablePath).Length == 0)
        {
            return $"The bundle main executable is present but empty: {tool.ExecutableName}";
        }

        return null;
    }

    /// <summary>
    /// Final check before placement: the main executable and every listed companion must exist at
    /// their staging-root paths and be non-empty.
    /// </summary>
    private static string? VerifyBundleFiles(string stagingDirectory, BundledToolDescriptor tool)
    {
        var executablePath = Path.Combine(stagingDirectory, tool.ExecutableName);
        if (!File.Exists(executablePath) || new FileInfo(executablePath).Length == 0)
        {
            return $"The bundle is missing its main executable: {tool.ExecutableName}";
        }

        foreach (var companion in tool.CompanionExecutables)
        {
            var companionPath = Path.Combine(stagingDirectory, companion);
            if (!File.Exists(companionPath) || new FileInfo(companionPath).Length == 0)
            {
                return $"The bundle is missing companion executable: {companion}";
            }
        }

        return null;
    }

    /// <summary>
    /// An existing install is renamed to a retain name, then staging is renamed to the target. The
    /// retained copy is deleted only after that second rename succeeds.
    /// </summary>
    private static string? PlaceStagingDirectory(string stagingDirectory, string toolDirectory)
    {
        string? retainedDirectory = null;
        try
        {
            if (Directory.Exists(toolDirectory))
            {
                if (IsReparsePointOrDevice(toolDirectory))
                {
                    return "The installed tool directory is a reparse point or device; refusing to replace it.";
                }

                // A sibling with a fresh suffix, for example "tool-a.retain-" plus 32 hex digits,
                // so it cannot clash with a leftover from an earlier run.
                retainedDirectory = toolDirectory + ".retain-" + Guid.NewGuid().ToString("N");
                Directory.Move(toolDirectory, retainedDirectory);
            }

            Directory.Move(stagingDirectory, toolDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The previous install is put back only if it was moved aside and nothing has taken
            // its place.
            if (retainedDirectory is not null && !Directory.Exists(toolDirectory) && Directory.Exists(retainedDirectory))
            {
                RestoreDirectory(retainedDirectory, toolDirectory);
            }

            return "The verified bundle could not be moved into place: " + error.Message;
        }

        if (retainedDirectory is not null)
        {
            TryDeleteDirectory(retainedDirectory);
        }

        return null;
    }

    private static bool IsLinkOrReparseEntry(ZipArchiveEntry entry)
    {
        // Unix type bits stored in the external attributes; S_IFLNK marks symlink entries.
        return ((entry.ExternalAttributes >> 16) & 0xFFFF & 0xF000) == 0xA000;
    }

    /// <summary>
    /// Any IOException or UnauthorizedAccessException while reading attributes, including a missing
    /// path, yields true. An unreadable path is therefore refused like a link.
    /// </summary>
    private static bool IsReparsePointOrDevice(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            return (attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) != 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static StringComparison PathComparison()
    {
        // Windows paths compare case-insensitively; other systems compare ordinally.
        return OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    }

    /// <summary>
    /// Accepts only ASCII letters, digits, '-', '.' and '_', and rejects "." and any "..". So
    /// "tool-a" passes, while "a..b" and "a/b" fail.
    /// </summary>
    private static bool IsSafeToolId(string? toolId)
    {
        if (string.IsNullOrEmpty(toolId) || toolId == "." || toolId.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        return toolId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    private static void RestoreDirectory(string retainedDirectory, string toolDirectory)
    {
        try
        {
            Directory.Move(retainedDirectory, toolDirectory);
        }
        catch (Exception)
        {
            // Best-effort: the caller already reports the failure.
        }
    }

    /// <summary>
    /// Missing folders are skipped, so the call has no effect after the staging folder has been
    /// renamed away.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception)
        {
            // Best-effort cleanup of the staging or retain directory.
        }
    }
}
