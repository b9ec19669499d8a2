using System;
using System.Collections.Generic;
using System.IO;
using Localization;

namespace Records;

internal static partial class PathResolver
{
    /// <summary>
    /// Resolves only the configured path, with no fallback candidates. Both delegates are created
    /// on first use and cached in static fields, so later calls reuse the same instances.
    /// </summary>
    internal static string ResolveRootPath(string configuredPath)
    {
        return ResolveExistingPath(configuredPath, DriveProbe.DriveTypeLookup ?? (DriveProbe.DriveTypeLookup = new Func<string, DriveType>(DriveProbe.Shared.GetDriveType)), FileAttributeDelegates.GetAttributes ?? (FileAttributeDelegates.GetAttributes = new Func<string, FileAttributes>(File.GetAttributes)));
    }

    internal static string? ResolveCandidatePath(string configuredPath, string? host, string? userProfile, string? documents = null)
    {
        // Uses DriveTypeReader, not the DriveTypeLookup cache used above; both read
        // DriveInfo.DriveType.
        return ResolveFromCandidates(configuredPath, host, userProfile, documents, DriveProbe.DriveTypeReader ?? (DriveProbe.DriveTypeReader = new Func<string, DriveType>(DriveProbe.Shared.QueryDriveType)), FileAttributeDelegates.GetAttributes ?? (FileAttributeDelegates.GetAttributes = new Func<string, FileAttributes>(File.GetAttributes)));
    }

    /// <summary>
    /// The order of additions is the search priority: host locations first, then documents, then
    /// the user profile. A null or whitespace base adds nothing, so with all three blank only the
    /// configured path can match.
    /// </summary>
    internal static string? ResolveFromCandidates(string? configured, string? host, string? userProfile, string? documents, Func<string, DriveType> driveType, Func<string, FileAttributes> attributes)
    {
        List<string> candidates = [];
        if (!string.IsNullOrWhiteSpace(host))
        {
            candidates.Add(Path.Combine(host, UiStrings.EY(), UiStrings.adB()));
            candidates.Add(Path.Combine(host, UiStrings.EY(), UiStrings.mx(), UiStrings.adB()));
        }
        if (!string.IsNullOrWhiteSpace(documents))
        {
            candidates.Add(Path.Combine(documents, UiStrings.adB()));
            candidates.Add(Path.Combine(documents, UiStrings.mx(), UiStrings.adB()));
        }
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            candidates.Add(Path.Combine(userProfile, UiStrings.Ez(), UiStrings.adB()));
        }
        return ResolveFirstExisting(configured, candidates, driveType, attributes);
    }

    internal static string? ResolveFirstExisting(string? configuredEnv, IEnumerable<string> candidates, Func<string, DriveType> driveType, Func<string, FileAttributes> attributes)
    {
        // A non-blank configured path wins outright. Its result is returned as is, even null, and
        // the candidates are never tried.
        if (!string.IsNullOrWhiteSpace(configuredEnv))
        {
            return ResolveExistingPath(configuredEnv, driveType, attributes);
        }
        // Otherwise the first candidate that resolves to non-null wins, and the rest are not
        // probed.
        foreach (string candidate in candidates)
        {
            string? resolved = ResolveExistingPath(candidate, driveType, attributes);
            if (resolved is not null)
            {
                return resolved;
            }
        }
        return null;
    }

    [Serializable]
    private sealed class DriveProbe
    {
        public static Func<string, DriveType>? DriveTypeLookup;

        public static Func<string, DriveType>? DriveTypeReader;

        public static Predicate<string>? FileNameValidator;

        public static readonly DriveProbe Shared = new DriveProbe();

        public DriveProbe()
        {
        }

        internal DriveType GetDriveType(string path)
        {
            return new DriveInfo(path).DriveType;
        }

        internal DriveType QueryDriveType(string path)
        {
            return new DriveInfo(path).DriveType;
        }

        internal bool IsValidFileName(string name)
        {
            return name.Length == 0 || !(name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }
    }

    private static class FileAttributeDelegates
    {
        public static Func<string, FileAttributes>? GetAttributes;
    }
}
