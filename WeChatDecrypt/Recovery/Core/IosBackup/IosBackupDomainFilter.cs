/*
 * Decides whether a backup entry falls inside a requested selection, built from three independent
 * selectors: domains, categories and relative-path prefixes. An empty selector never restricts, so
 * the shared All instance accepts everything. MatchesDomain applies the domain and category
 * selectors together, and MatchesRelativePath applies the prefix selector on its own.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class IosBackupDomainFilter
{
    /// <summary>
    /// The backing fields start as empty arrays, so any selector left unset means "no restriction"
    /// and is not null.
    /// </summary>
    private readonly IReadOnlyCollection<IosBackupDomainCategory> categories = Array.Empty<IosBackupDomainCategory>();
    private readonly IReadOnlyCollection<string> domains = Array.Empty<string>();
    private readonly IReadOnlyCollection<string> relativePathPrefixes = Array.Empty<string>();

    public static IosBackupDomainFilter All { get; } = new IosBackupDomainFilter();

    public IReadOnlyCollection<IosBackupDomainCategory> Categories
    {
        get => categories;
        init => categories = value;
    }

    public IReadOnlyCollection<string> Domains
    {
        get => domains;
        init => domains = value;
    }

    public IReadOnlyCollection<string> RelativePathPrefixes
    {
        get => relativePathPrefixes;
        init => relativePathPrefixes = value;
    }

    /// <summary>
    /// True only when all three selectors are empty, which is the state All is created in.
    /// </summary>
    public bool IsUnrestricted => Categories.Count == 0 && Domains.Count == 0 && RelativePathPrefixes.Count == 0;

    public bool MatchesDomain(string domain, IosBackupDomainCategory category)
    {
        // Both checks must pass when their lists are non-empty. The domain comparison ignores
        // case, and the category comparison is exact enum equality.
        if (Domains.Count > 0 && !Domains.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)))
            return false;
        if (Categories.Count > 0 && !Categories.Contains(category))
            return false;
        return true;
    }

    public bool MatchesRelativePath(string relativePath)
    {
        if (RelativePathPrefixes.Count == 0)
            return true;

        // Backslashes in both the path and each prefix become forward slashes, so
        // "Library\SMS\a.db" matches "Library/SMS/". The match itself is ordinal, so it is
        // case-sensitive.
        var normalized = relativePath.Replace('\\', '/');
        return RelativePathPrefixes
            .Any(p => {
                // A null or empty prefix matches every path, so one blank entry lifts the path
                // restriction entirely.
                if (string.IsNullOrEmpty(p)) return true;
                var normalizedPrefix = p.Replace('\\', '/');
                return normalized.StartsWith(normalizedPrefix, StringComparison.Ordinal);
            });
    }
}
