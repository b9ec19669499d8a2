/*
 * Works out what kind of phone-backup layout a chosen path is, and lists the archive and
 * personal-data files inside it. Detect resolves the path and hands files to FromArchiveFile and
 * folders to FromDirectory. The folder branch walks the tree through EnumerateFilesRecursive,
 * within fixed depth and count limits. It tests each relative path with the segment helpers, and
 * the container flags it raises decide the layout kind. Both branches return a record whose
 * Evidence strings give a readable trail of why that kind was picked.
 */
using System.Diagnostics.CodeAnalysis;

namespace WeChatDecrypt.Recovery.Core.OppoBackup;

/// <summary>A normalized, project-owned OPPO backup fact.</summary>
public sealed record OppoBackupArchive
{
    public required string Path { get; init; }

    /// <summary>
    /// True when some path segment equals "Backup&amp;Restore-Backup&amp;Restore". The folder
    /// branch tests only the part below the selected root, while the file branch tests the whole
    /// path.
    /// </summary>
    public required bool IsClone { get; init; }
}

/// <summary>A project-owned OPPO local-backup taxonomy value.</summary>
public sealed record OppoLocalBackupLayout
{
    /// <summary>
    /// The resolved full path that was selected, which may be a file or a folder.
    /// </summary>
    public required string Root { get; init; }

    public required OppoLocalBackupLayoutKind Kind { get; init; }

    /// <summary>
    /// For a folder, true when at least one archive or personal-data file was found. For a file,
    /// true only when its suffix is supported, even if personal-data files sit beside it.
    /// </summary>
    public required bool IsRecognized { get; init; }

    public IReadOnlyList<OppoBackupArchive> Archives { get; init; }
        = Array.Empty<OppoBackupArchive>();

    public IReadOnlyList<string> PersonalDataFiles { get; init; }
        = Array.Empty<string>();

    public IReadOnlyList<string> Evidence { get; init; }
        = Array.Empty<string>();

    /// <summary>Indicates that an archive inside a clone domain was observed locally.</summary>
    public bool HasCloneDomain => Archives.Any(static archive => archive.IsClone);
}

/// <summary>Detects the closed set of OPPO local-backup shapes from normalized evidence.</summary>
public static class OppoLocalBackupLayoutDetector
{
    /// <summary>
    /// The walk does not descend into subfolders of a folder at this depth, though that folder's
    /// own files are still listed.
    /// </summary>
    internal const int MaxDepth = 8;
    /// <summary>
    /// This limit stops the whole walk; the archive and personal-data limits below only stop adding
    /// entries to their lists.
    /// </summary>
    internal const int MaxEnumeratedFiles = 20_000;
    internal const int MaxArchives = 256;
    internal const int MaxPersonalDataFiles = 200;

    /// <summary>
    /// Each suffix is matched with EndsWith against the file name, so any ".db" file passes this
    /// test.
    /// </summary>
    private static readonly string[] SupportedArchiveSuffixes =
    [
        ".db",
        ".ebak",
        ".backup.key",
        ".restore",
        ".hdiff",
        ".arc"
    ];

    /// <summary>
    /// Throws ArgumentException for null or blank input and DirectoryNotFoundException when the
    /// path is neither a file nor a folder. File.Exists is checked first.
    /// </summary>
    public static OppoLocalBackupLayout Detect(string selectedPath)
    {
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            throw new ArgumentException("离线备份路径不能为空。", nameof(selectedPath));
        }

        // A relative input is resolved against the process's current directory, so Root and all
        // listed paths are absolute.
        var fullPath = Path.GetFullPath(selectedPath);
        if (File.Exists(fullPath)) return FromArchiveFile(fullPath);
        if (Directory.Exists(fullPath)) return FromDirectory(fullPath);

        throw new DirectoryNotFoundException("选择的 OPPO 离线备份路径不存在：" + fullPath);
    }

    public static bool HasSupportedArchiveSuffix(string fileNameOrPath)
    {
        var name = Path.GetFileName(fileNameOrPath);
        foreach (var suffix in SupportedArchiveSuffixes)
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike the folder branch, this branch needs no "oppoencrypt" prefix, so any file with a
    /// supported suffix counts. For example, ".../Backup&amp;Restore-Backup&amp;Restore/a.db" gives
    /// one archive with IsClone true.
    /// </summary>
    private static OppoLocalBackupLayout FromArchiveFile(string fullPath)
    {
        var recognized = HasSupportedArchiveSuffix(fullPath);
        var cloned = IsWithinCloneDomain(fullPath);
        var directArchives = recognized
            ? new[] { new OppoBackupArchive { Path = fullPath, IsClone = cloned } }
            : Array.Empty<OppoBackupArchive>();
        // Sibling personal data is looked up only in the parent's fixed subfolders, not by walking
        // the parent's tree. A root-level file has no parent, so it gets an empty list.
        var parent = Path.GetDirectoryName(fullPath);
        var siblingPersonalData = parent is null
            ? Array.Empty<string>()
            : EnumeratePersonalDataFiles(parent);

        var evidence = new List<string>();
        evidence.Add(recognized
            ? "selected archive " + Path.GetFileName(fullPath) + (cloned ? " (clone path segment)" : string.Empty)
            : "selected path is not an OPLUS archive");
        if (siblingPersonalData.Count > 0)
        {
            evidence.Add("parent has " + siblingPersonalData.Count + " personal-data file(s); not selected");
        }

        return new OppoLocalBackupLayout
        {
            Root = fullPath,
            Kind = recognized ? OppoLocalBackupLayoutKind.LogicalSlotArchiveFile : OppoLocalBackupLayoutKind.Unknown,
            IsRecognized = recognized,
            Archives = directArchives,
            PersonalDataFiles = siblingPersonalData,
            Evidence = evidence
        };
    }

    private static OppoLocalBackupLayout FromDirectory(string fullPath)
    {
        var archives = new List<OppoBackupArchive>();
        var personalData = new List<string>();
        var evidence = new List<string>();
        var sawRestoreContainer = false;
        var sawLegacyBackupContainer = false;

        foreach (var file in EnumerateFilesRecursive(fullPath))
        {
            // Segment tests use the path relative to the selected root, so folder names above the
            // root cannot mark an inner file as clone or personal data.
            var relative = Path.GetRelativePath(fullPath, file);
            // After MaxArchives is reached, later archives are dropped, but the loop keeps going
            // so the container flags can still be set.
            if (archives.Count < MaxArchives
                && IsArchiveFileName(Path.GetFileName(file)))
            {
                archives.Add(new OppoBackupArchive
                {
                    Path = file,
                    IsClone = IsWithinCloneDomain(relative)
                });
            }

            if (personalData.Count < MaxPersonalDataFiles && IsPersonalDataFile(relative))
            {
                personalData.Add(file);
            }

            if (HasPathSegment(relative, "Backup&Restore-Backup")) sawRestoreContainer = true;
            if (IsLegacyBackupContainer(relative)) sawLegacyBackupContainer = true;
        }

        // The selected path itself is also tested, so choosing a folder inside one of these
        // containers still gives that kind, even when the relative paths below it no longer
        // contain the marker segment.
        if (HasPathSegment(fullPath, "Backup&Restore-Backup"))
        {
            sawRestoreContainer = true;
            evidence.Add("selected Backup&Restore-Backup domain");
        }
        else if (sawRestoreContainer)
        {
            evidence.Add("contains nested Backup&Restore-Backup domain");
        }

        if (IsLegacyBackupContainer(fullPath))
        {
            sawLegacyBackupContainer = true;
            evidence.Add("selected old HomeData backup file");
        }
        else if (sawLegacyBackupContainer)
        {
            evidence.Add("contains old HomeData backup file(s)");
        }

        // false sorts before true, so non-clone archives come first, each group in ordinal path
        // order. For example, [clone "/a", plain "/z"] becomes ["/z", "/a"].
        archives.Sort(static (left, right) =>
        {
            var cloneOrder = left.IsClone.CompareTo(right.IsClone);
            return cloneOrder == 0 ? string.CompareOrdinal(left.Path, right.Path) : cloneOrder;
        });

        // The first match wins: a restore container, then an old-style container, then any found
        // file. Otherwise the kind is Unknown.
        var kind = sawRestoreContainer
            ? OppoLocalBackupLayoutKind.ColorOsBackupRestore
            : sawLegacyBackupContainer
                ? OppoLocalBackupLayoutKind.ColorOsBackup
                : archives.Count > 0 || personalData.Count > 0
                    ? OppoLocalBackupLayoutKind.WeChatArchiveDirectory
                    : OppoLocalBackupLayoutKind.Unknown;

        evidence.Add("archive count " + archives.Count + " file(s)" + (archives.Any(static archive => archive.IsClone) ? " includes clone path" : string.Empty));
        evidence.Add("personal-data count " + personalData.Count + " file(s)");
        return new OppoLocalBackupLayout
        {
            Root = fullPath,
            Kind = kind,
            IsRecognized = archives.Count > 0 || personalData.Count > 0,
            Archives = archives,
            PersonalDataFiles = personalData,
            Evidence = evidence
        };
    }

    /// <summary>
    /// An iterative depth-first walk driven by an explicit stack, with the root at depth 0. Because
    /// the stack pops the last child pushed, sibling order is reversed. Folders that fail to list
    /// are skipped silently.
    /// </summary>
    internal static IReadOnlyList<string> EnumerateFilesRecursive(string rootDirectory)
    {
        var files = new List<string>();
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((rootDirectory, 0));

        // Files are gathered before subfolders are pushed, so once the limit is hit, no folder
        // still on the stack is ever read.
        while (pending.Count > 0 && files.Count < MaxEnumeratedFiles)
        {
            var (path, depth) = pending.Pop();

            IEnumerable<string> childFiles;
            try { childFiles = Directory.EnumerateFiles(path); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var file in childFiles)
            {
                if (files.Count >= MaxEnumeratedFiles) break;
                files.Add(file);
            }

            // Subfolders of a folder at MaxDepth are not queued, so with MaxDepth 8 the deepest
            // files read are in folders at depth 8.
            if (depth >= MaxDepth) continue;

            IEnumerable<string> childDirectories;
            try { childDirectories = Directory.EnumerateDirectories(path); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var child in childDirectories)
            {
                try
                {
                    // Reparse points such as symbolic links and junctions are not followed, so a
                    // link that loops back cannot make the walk repeat itself.
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                pending.Push((child, depth + 1));
            }
        }

        return files;
    }

    /// <summary>
    /// Looks only at the top level of four fixed subfolders. The shared limit holds across all of
    /// them because each Take uses the space left in the list.
    /// </summary>
    private static IReadOnlyList<string> EnumeratePersonalDataFiles(string directory)
    {
        var files = new List<string>();
        var knownRoots = new[]
        {
            Path.Combine(directory, "Backup&Restore-Backup"),
            Path.Combine(directory, "HomeData"),
            Path.Combine(directory, "HomeData2")
        };

        AddMatchingFiles(knownRoots[0], "oppoencrypt*.*", files);
        AddMatchingFiles(knownRoots[1], "key_*.db", files);
        AddMatchingFiles(knownRoots[2], "key_*.db", files);

        var sharedPreferences = Path.Combine(directory, "Backup&Restore_less_restore");
        if (Directory.Exists(sharedPreferences))
        {
            try
            {
                files.AddRange(Directory.EnumerateFiles(
                    sharedPreferences,
                    "*",
                    SearchOption.TopDirectoryOnly)
                    .Take(MaxPersonalDataFiles - files.Count));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return files;
    }

    private static void AddMatchingFiles(string directory, string pattern, List<string> target)
    {
        // A missing folder or a full list returns at once. I/O and access errors are swallowed, so
        // a failing folder adds nothing rather than throwing.
        if (!Directory.Exists(directory) || target.Count >= MaxPersonalDataFiles) return;
        try
        {
            target.AddRange(Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
                .Take(MaxPersonalDataFiles - target.Count));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Both the prefix and a supported suffix are needed. For example, "oppoencrypt_1.ebak"
    /// matches, while "msg.db" does not.
    /// </summary>
    private static bool IsArchiveFileName(string fileName)
    {
        return fileName.StartsWith("oppoencrypt", StringComparison.OrdinalIgnoreCase)
            && HasSupportedArchiveSuffix(fileName);
    }

    /// <summary>
    /// Backslashes are turned into slashes first, so Windows and Unix-style paths split the same
    /// way. A segment must equal the name exactly, apart from case, not merely contain it.
    /// </summary>
    private static bool IsWithinCloneDomain(string path) =>
        path.Replace('\\', '/').Split('/').Any(static segment => string.Equals(
            segment,
            "Backup&Restore-Backup&Restore",
            StringComparison.OrdinalIgnoreCase));

    private static bool HasPathSegment(string path, string expected) =>
        path.Replace('\\', '/').Split('/').Any(segment => string.Equals(
            segment,
            expected,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Needs a "Backup" segment directly followed by "HomeData" or "HomeData2". For example,
    /// "Backup/HomeData2/x" gives true, but "HomeData/x" gives false. The loop stops one before the
    /// end because each match needs a following segment.
    /// </summary>
    private static bool IsLegacyBackupContainer(string path)
    {
        var segments = path.Replace('\\', '/').Split('/');
        for (var index = 0; index < segments.Length - 1; index++)
        {
            if (!string.Equals(segments[index], "Backup", StringComparison.OrdinalIgnoreCase)) continue;

            var next = segments[index + 1];
            if (string.Equals(next, "HomeData", StringComparison.OrdinalIgnoreCase)
                || string.Equals(next, "HomeData2", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Only folder segments are tested, never the file name itself. For example,
    /// "HomeData/key_1.db" and "x/Backup&amp;Restore-Backup/a.key" match, while "HomeData.db" does
    /// not.
    /// </summary>
    private static bool IsPersonalDataFile(string path)
    {
        var normalized = path.Replace('\\', '/');
        var segments = normalized.Split('/');
        // A bare file name has no folder segment, so it is never personal data.
        if (segments.Length < 2) return false;

        var extension = Path.GetExtension(normalized);
        for (var index = 0; index < segments.Length - 1; index++)
        {
            var segment = segments[index];
            if (string.Equals(segment, "Backup&Restore-Backup", StringComparison.OrdinalIgnoreCase)
                && string.Equals(extension, ".key", StringComparison.OrdinalIgnoreCase)) return true;

            if ((string.Equals(segment, "HomeData", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(segment, "HomeData2", StringComparison.OrdinalIgnoreCase))
                && string.Equals(extension, ".db", StringComparison.OrdinalIgnoreCase)) return true;

            // Any file at any depth under this folder counts, whatever its extension. The file
            // branch, by contrast, reads only this folder's top level.
            if (string.Equals(segment, "Backup&Restore_less_restore", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
