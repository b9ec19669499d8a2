/*
 * Walks a backup folder tree depth-first from the given root and decides whether it is a Douyin
 * backup. While walking, it sorts each .db or .dbcache file into one of three groups:
 * account-scoped files, user-center files and generic files. It also records evidence strings
 * along the way. User-center files are added to the result only once a marker has been seen, and
 * the final list is sorted ordinally. ResolvePlatformAccount, used during the walk, works out the
 * platform and account id from a file's own name or from its ancestor folders.
 */
using System.Text.RegularExpressions;

namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>
/// Detects Douyin backup layouts.
/// </summary>
public static partial class DouyinBackupLayoutDetector
{
    /// <summary>
    /// Compared case-insensitively with the start of a directory's own last name segment; any match
    /// marks the walk as having seen an overall marker.
    /// </summary>
    private static readonly string[] OverallUidPrefixes = [".im", ".db/db", "db/db", "composite_mgr/.im"];
    /// <summary>
    /// Whole directory names, compared case-insensitively, whose subtrees are never pushed onto the
    /// walk.
    /// </summary>
    private static readonly string[] SkippedDirectoryNames = [".im/overall.db", "db/db/overall.db", "unreadable_name_3", "unreadable_name_4"];
    /// <summary>
    /// The root has depth 0. At exactly this depth a directory's files are still read, but its
    /// children are not listed.
    /// </summary>
    private const int MaxSearchDepth = 8;
    /// <summary>
    /// Generic databases are collected only from depths 0 to 3, while account-scoped files count at
    /// any searched depth.
    /// </summary>
    private const int MaxCollectionDepth = 3;

    /// <summary>
    /// Anchored, case-insensitive whole-name match; for example, 12345_im_message_2.db yields uid
    /// 12345, while 12345_im_message.db does not match.
    /// </summary>
    [GeneratedRegex(pattern: @"\A(?<uid>[0-9]{1,25})_im_(?:conversation|info|fts|message_[0-9]+)\.db\z", options: RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserCenterDatabaseRegex();

    /// <summary>
    /// Whole name of 1 to 25 digits.
    /// </summary>
    [GeneratedRegex(pattern: @"\A[0-9]{1,25}\z")]
    private static partial Regex UidDirectoryRegex();

    /// <summary>Detects a Douyin backup root and ordered candidate databases.</summary>
    public static DouyinBackupLayout Detect(string root)
    {
        // A null or empty root throws; a path that does not exist returns a non-backup layout with
        // no evidence.
        ArgumentException.ThrowIfNullOrEmpty(root);

        var fullRoot = Path.GetFullPath(root);
        var evidence = new List<string>();
        var databases = new List<string>();
        if (!Directory.Exists(fullRoot))
        {
            return new DouyinBackupLayout
            {
                Root = fullRoot,
                Evidence = [],
                Databases = [],
                IsDouyinBackup = false
            };
        }

        var hasOverallMarker = false;
        var hasLinkToDeviceMarker = false;
        var userCenterDatabases = new List<string>();
        // An explicit stack avoids recursion, and the case-insensitive visited set makes a path
        // that is reached again be skipped.
        var pending = new Stack<(string Path, int Depth)>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        pending.Push((fullRoot, 0));

        while (pending.Count > 0)
        {
            var (current, depth) = pending.Pop();
            if (depth > MaxSearchDepth || !visited.Add(current))
            {
                continue;
            }

            var currentName = Path.GetFileName(current);
            // Only the last segment is tested, so the root folder itself can count as a marker.
            if (HasOverallMarker(currentName))
            {
                hasOverallMarker = true;
                evidence.Add(item: "Overall marker: " + currentName);
            }

            // If the files cannot be listed, the failure is noted as evidence and the directory's
            // children are not explored.
            string[] files;
            try
            {
                files = Directory.GetFiles(current);
            }
            catch (UnauthorizedAccessException)
            {
                evidence.Add(item: "Unreadable directory skipped: " + currentName);
                continue;
            }
            catch (IOException)
            {
                evidence.Add(item: "Unreadable directory skipped: " + currentName);
                continue;
            }

            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                if (!extension.Equals(value: ".db", StringComparison.OrdinalIgnoreCase) && !extension.Equals(value: ".dbcache", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The order of the tests matters: each file lands in at most one list, and the
                // account-scoped test wins over the user-center test, which wins over the generic
                // case.
                var userCenter = ResolvePlatformAccount(file);
                if (userCenter is not null)
                {
                    // Only the first account-scoped file's platform is written to evidence.
                    if (!hasLinkToDeviceMarker)
                    {
                        evidence.Add(item: "Link-to-device UID scope: " + userCenter.Value.Platform);
                    }

                    hasLinkToDeviceMarker = true;
                    databases.Add(file);
                }
                else if (DouyinPassphraseDeriver.IsUserCenterDatabase(file))
                {
                    // User-center files are held back and only added at the end if a marker was
                    // found.
                    userCenterDatabases.Add(file);
                }
                else if (depth <= MaxCollectionDepth)
                {
                    databases.Add(file);
                }
            }

            if (depth >= MaxSearchDepth)
            {
                continue;
            }

            string[] directories;
            try
            {
                directories = Directory.GetDirectories(current);
            }
            catch (UnauthorizedAccessException)
            {
                // A failure to list subdirectories only skips the children, without adding
                // evidence.
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var directory in directories)
            {
                if (!IsSkippedDirectory(Path.GetFileName(directory)))
                {
                    pending.Push((directory, depth + 1));
                }
            }
        }

        if (hasLinkToDeviceMarker || hasOverallMarker)
        {
            databases.AddRange(userCenterDatabases);
        }

        // Ordinal sorting makes the output order independent of the stack's traversal order.
        databases.Sort(StringComparer.Ordinal);
        // For example, an overall marker with zero databases gives false plus an evidence note,
        // while a single account-scoped file alone gives true.
        var isBackup = hasLinkToDeviceMarker || (hasOverallMarker && databases.Count > 0);
        if (hasOverallMarker && databases.Count == 0)
        {
            evidence.Add(item: "Overall marker without candidate database");
        }

        return new DouyinBackupLayout
        {
            Root = fullRoot,
            Evidence = evidence,
            Databases = databases,
            IsDouyinBackup = isBackup
        };
    }

    private static bool HasOverallMarker(string directory)
    {
        return OverallUidPrefixes.Any(prefix => directory.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSkippedDirectory(string directory)
    {
        return SkippedDirectoryNames.Any(name => name.Equals(directory, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Three tests run in order: the HarmonyOS name regex, then ExtractUid, then an ancestor walk.
    /// The method returns null when none of them succeeds.
    /// </summary>
    internal static (DouyinPlatform Platform, string Uid)? ResolvePlatformAccount(string path)
    {
        var fileName = Path.GetFileName(path);
        var harmonyMatch = UserCenterDatabaseRegex().Match(fileName);
        if (harmonyMatch.Success)
        {
            return (DouyinPlatform.HarmonyOS, harmonyMatch.Groups["uid"].Value);
        }

        var referencedUid = DouyinPassphraseDeriver.ExtractUid(fileName);
        if (referencedUid is not null)
        {
            // Android is chosen only when IsUnderMarkerDirectory finds a matching path segment;
            // otherwise the platform is HarmonyOS.
            var androidClientVariant = IsUnderMarkerDirectory(path);
            var platform = androidClientVariant ? DouyinPlatform.Android : DouyinPlatform.HarmonyOS;
            return (platform, referencedUid);
        }

        // The walk goes upward from the file's folder. For example, …/im_wallet/cipher/12345/a.db
        // gives (Ios, "12345"); a numeric folder without that parent chain is passed over and the
        // walk continues higher.
        for (var directory = new FileInfo(path).Directory; directory is not null; directory = directory.Parent)
        {
            if (!UidDirectoryRegex().IsMatch(directory.Name))
            {
                continue;
            }

            var namespaceDirectory = directory.Parent;
            if (namespaceDirectory?.Name.Equals(value: "cipher", StringComparison.OrdinalIgnoreCase) != true)
            {
                continue;
            }

            var accountDirectory = namespaceDirectory.Parent;
            if (accountDirectory?.Name.Equals(value: "im_wallet", StringComparison.OrdinalIgnoreCase) == true)
            {
                return (DouyinPlatform.Ios, directory.Name);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the last path segment when it is all digits (1 to 25 of them); otherwise returns
    /// null.
    /// </summary>
    internal static string? GetNumericName(string path)
    {
        var fileName = Path.GetFileName(path);
        if (!UidDirectoryRegex().IsMatch(fileName))
        {
            return null;
        }

        return fileName;
    }

    private static bool IsUnderMarkerDirectory(string path)
    {
        // Splits on both separator characters, so mixed-slash paths still break into segments.
        var parts = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return parts.Any(part => part.Equals(value: ".db/db", StringComparison.OrdinalIgnoreCase));
    }
}
