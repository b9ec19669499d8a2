/*
 * Finds the backup directory holding Manifest.db for an iOS account directory. FindBackupRoot
 * first tries a registered root, then walks the ordered list from BuildCandidateBackupRoots, and
 * returns the first directory that has a Manifest and passes IsBackupRootForAccount. Ownership is
 * checked by taking a 32-hex-digit key from the account directory name and looking for a WeChat
 * app-domain file path containing that key in the Manifest's Files table. When there is no key, or
 * the Manifest cannot be queried, the check passes. The candidate search is bounded by ancestor
 * depth, subdirectory depth and a cap on the number of candidates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Desktop.Services;

public static class IosBackupRootLocator
{
    public const string ManifestFileName = "Manifest.db";

    public const string BackupRootNeededGuidance =
        "未找到该账号对应的原始备份目录（含 Manifest.db）。通讯录/短信/通话记录/照片需要从完整 iTunes 备份解析；" +
        "若该账号来自提取副本，请用“选择原始备份目录”指到备份所在目录（直连备份产物在 iPhoneDirect_* 下的 <UDID> 目录）。";

    internal const int MaxAncestorDepth = 6;
    internal const int MaxSubdirectoryDepth = 2;
    /// <summary>
    /// The cap counts every Add call, duplicates included, so a wide directory tree stops
    /// enumeration early.
    /// </summary>
    internal const int MaxCandidateCount = 400;

    public static bool IsBackupRoot(string? directory)
    {
        return !string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, ManifestFileName));
    }

    /// <summary>
    /// Locate the backup root for an account directory:
    ///   1. a user-registered backup root, when its Manifest belongs to this account;
    ///   2. the account directory itself;
    ///   3. up to MaxAncestorDepth ancestors, each together with its subdirectories up to
    ///      MaxSubdirectoryDepth levels deep.
    /// Candidates whose Manifest belongs to a different account are skipped.
    /// Returns null when nothing matches.
    /// </summary>
    public static string? FindBackupRoot(string accountRootDirectory, string? registeredBackupRootDirectory = null)
    {
        if (!string.IsNullOrWhiteSpace(registeredBackupRootDirectory)
            && IsBackupRoot(registeredBackupRootDirectory)
            && IsBackupRootForAccount(registeredBackupRootDirectory, accountRootDirectory))
        {
            // The registered root is returned as a full path with no trailing separator, the same
            // form the generated candidates take.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(registeredBackupRootDirectory));
        }

        // The first match wins, so the account directory beats its ancestors, and each nearer
        // ancestor (followed by its own descendants) beats farther ones.
        foreach (var candidate in BuildCandidateBackupRoots(accountRootDirectory))
        {
            if (IsBackupRoot(candidate) && IsBackupRootForAccount(candidate, accountRootDirectory))
            {
                return candidate;
            }
        }

        return null;
    }

    internal static bool IsBackupRootForAccount(string candidateRoot, string accountRootDirectory)
    {
        // With optimistic set to true, a candidate is accepted when the account has no key or its
        // Manifest cannot be read.
        return AccountMatchesBackup(Path.Combine(candidateRoot, ManifestFileName), accountRootDirectory, optimistic: true);
    }

    internal static bool AccountMatchesBackup(string manifestPath, string accountRootDirectory, bool optimistic)
    {
        // A null account directory becomes an empty name, which yields no key.
        var accountKey = AccountKeyOf(Path.GetFileName(Path.TrimEndingDirectorySeparator(accountRootDirectory ?? string.Empty)));
        if (accountKey is null)
        {
            // No account id in the directory name, so there is nothing to match against.
            return optimistic;
        }

        // A file path in the Manifest that mentions the account directory identifies its owner.
        try
        {
            // Opened read-only with pooling off, so the Manifest file is not held open after the
            // connection is disposed.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = manifestPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using var command = connection.CreateCommand();
            // The key is lowercase, and relativePath is lowercased before LIKE, so the case of the
            // stored path does not matter. For example, "Documents/<key>/DB/MM.sqlite" matches
            // because the pattern is key followed by a slash.
            command.CommandText = "SELECT 1 FROM Files WHERE domain = @domain AND lower(relativePath) LIKE @needle LIMIT 1";
            command.Parameters.AddWithValue("@domain", "AppDomain-com.tencent.xin");
            command.Parameters.AddWithValue("@needle", "%" + accountKey + "/%");
            return command.ExecuteScalar() is not null;
        }
        catch (Exception)
        {
            // Any failure to open or query the Manifest, such as a missing Files table or an
            // unreadable file, yields the optimistic value.
            return optimistic;
        }
    }

    private static string? AccountKeyOf(string? accountDirectoryName)
    {
        // Matches 32 lowercase hex digits at the start of the name, followed by the end or an
        // underscore; for example, "<32 hex>_x" yields the 32 digits. Names with uppercase hex
        // produce no key.
        var match = Regex.Match(accountDirectoryName ?? string.Empty,
            @"^([0-9a-f]{32})(?:$|_)", RegexOptions.CultureInvariant);
        if (match.Success)
        {
            return match.Groups[1].Value.ToLowerInvariant();
        }

        return Regex.IsMatch(accountDirectoryName ?? string.Empty, "^[0-9a-f]{32}$",
            RegexOptions.CultureInvariant)
            ? accountDirectoryName!.ToLowerInvariant()
            : null;
    }

    public static IReadOnlyList<string> BuildCandidateBackupRoots(string accountRootDirectory)
    {
        var candidates = new List<string>();
        if (string.IsNullOrWhiteSpace(accountRootDirectory))
        {
            return candidates;
        }

        string normalizedRoot;
        try
        {
            normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(accountRootDirectory));
        }
        catch (Exception)
        {
            return candidates;
        }

        // Duplicates are removed case-insensitively, so a directory reached both as an ancestor
        // and as a descendant appears only once, at its first position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var budget = 0;

        Add(normalizedRoot);

        var current = Path.GetDirectoryName(normalizedRoot);
        // Climbs at most MaxAncestorDepth levels and stops early at the filesystem root, where
        // GetDirectoryName returns null.
        for (var depth = 0; depth < MaxAncestorDepth && !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current), depth++)
        {
            Add(current);
            // An ancestor's descendants include the account directory's siblings and nearby
            // cousins; the account directory itself shows up again there but is dropped as a
            // duplicate.
            AddDescendants(current, MaxSubdirectoryDepth);
        }

        return candidates;

        void Add(string value)
        {
            // Once the budget is used up, every later value is ignored, even new ones.
            if (budget >= MaxCandidateCount)
            {
                return;
            }

            budget++;
            if (seen.Add(value))
            {
                candidates.Add(value);
            }
        }

        void AddDescendants(string parent, int levels)
        {
            if (levels <= 0 || budget >= MaxCandidateCount)
            {
                return;
            }

            IEnumerable<string> children;
            try
            {
                // A parent that cannot be listed, for example because access is denied, is skipped
                // without ending the search.
                children = Directory.EnumerateDirectories(parent);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var child in children)
            {
                if (budget >= MaxCandidateCount)
                {
                    return;
                }

                Add(child);
                // The walk is depth-first: each child is followed by its own subtree, and levels 2
                // means children and grandchildren.
                AddDescendants(child, levels - 1);
            }
        }
    }
}
