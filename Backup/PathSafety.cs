/*
 * Checks that a resolved absolute target stays under a root folder, and that a path ends in one
 * expected name component. Failures throw PathEscapeException or ExtractionException.
 */
namespace Backup;

internal static class PathSafety
{
    internal static void EnsurePathContained(string rootPath, string targetPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        if (!Path.IsPathFullyQualified(targetPath))
        {
            throw new ArgumentException("Relative path is not permitted for containment enforcement.", nameof(targetPath));
        }

        var root = Path.GetFullPath(rootPath);
        var target = Path.GetFullPath(targetPath);
        // Strips a \\?\ prefix from a drive-letter path, so \\?\C:\out\f becomes C:\out\f before
        // it is compared with the plain root.
        if (target.StartsWith(@"\\?\", StringComparison.Ordinal) && !target.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            && target.Length >= 7 && char.IsAsciiLetter(target[4]) && target[5] == ':')
        {
            target = Path.GetFullPath(target[4..]);
        }

        var rel = Path.GetRelativePath(root, target);
        // For the root C:\out, the target C:\other\f gives ..\other\f and throws, a target on
        // another drive gives a rooted result and throws, and a name like ..x passes.
        if (Path.IsPathFullyQualified(rel) || string.Equals(rel, "..", StringComparison.Ordinal)
            || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new PathEscapeException();
        }
    }

    internal static void EnsureLeafNameMatches(string path, string? leafName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (string.IsNullOrWhiteSpace(leafName) || leafName == ".." || leafName == "." || leafName.IndexOfAny(['/', '\\', ':', '\0']) >= 0)
        {
            throw new ArgumentException("One path component is required.", nameof(leafName));
        }

        // Trailing separators are ignored, so C:\out\data\ matches the leaf name data, compared
        // with case.
        if (!string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), leafName, StringComparison.Ordinal))
        {
            throw new ExtractionException(RecordKind.Value2);
        }
    }
}
