/*
 * Turns paths into one absolute, canonical form, follows symbolic links one component at a time,
 * and tests whether one path lies inside another. NormalizePath sends drive-letter and UNC paths
 * through a segment parser that uppercases the drive, collapses . and .., and rejects reserved
 * characters; other paths go through Path.GetFullPath. ScrcpyMirrorLauncher runs NormalizePath,
 * then ResolvePhysicalPath, and compares the results with IsWithinDirectory.
 */
using System.Collections.Generic;
using System.IO;

namespace Carving;

internal static class PathNormalizer
{
    /// <summary>
    /// Limit on nested link resolutions; reaching it throws IOException, so a link cycle cannot
    /// recurse forever.
    /// </summary>
    private const int MaximumLinkDepth = 40;

    private static readonly char[] PhysicalPathSeparators = ['\\', '/'];

    /// <summary>
    /// Characters Windows does not allow inside a file name segment.
    /// </summary>
    private static readonly char[] SegmentReservedCharacters = ['<', '>', ':', '"', '|', '?', '*'];

    internal static bool IsUncOrDrivePath(string path)
        => path.Length >= 2 && (char.IsAsciiLetter(path[0]) && path[1] == ':') || path.StartsWith("\\", StringComparison.Ordinal);

    internal static string NormalizePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, nameof(path));
        if (IsUncOrDrivePath(path)) {
            string physical = NormalizePhysicalPath(path);
            return OperatingSystem.IsWindows() ? Path.GetFullPath(physical) : physical;
        }

        // Trailing separators are trimmed so equal directories compare equal, e.g. /opt/tools/
        // becomes /opt/tools.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return OperatingSystem.IsWindows() ? NormalizePhysicalPath(full) : full;
    }

    private static string NormalizePhysicalPath(string path)
    {
        string root;
        string rest;
        int restStart;
        string[] parts;
        List<string> segments;
        char letter;
        // Drive form: a letter, a colon and either separator. Example: c:/Data/./a/../b/ gives
        // root C:\ and parts Data . a .. b, which the loop below reduces to C:\Data\b.
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && IsPhysicalSeparator(path[2])) {
            letter = char.ToUpperInvariant(path[0]);
            root = letter.ToString() + ":\\";
            rest = path;
            parts = rest.Substring(3, rest.Length - 3).Split(PhysicalPathSeparators, StringSplitOptions.RemoveEmptyEntries);
            restStart = 0;
        } else if (path.Length >= 2 && IsPhysicalSeparator(path[0]) && IsPhysicalSeparator(path[1])) {
            rest = path;
            parts = rest.Substring(2, rest.Length - 2).Split(PhysicalPathSeparators, StringSplitOptions.RemoveEmptyEntries);
            // UNC form: the first two parts form the root and both must be safe segments; fewer
            // than two parts throws.
            if (parts.Length < 2 || !IsSafePhysicalSegment(parts[0]) || !IsSafePhysicalSegment(parts[1])) {
                throw new ArgumentException("device save catalog against And invalid.", nameof(path));
            }

            root = "\\" + parts[0] + "\\" + parts[1] + "\\";
            restStart = 2;
        } else {
            // Anything else, including a bare C: or a drive-relative C:x, is rejected.
            throw new ArgumentException("only folder path supportpendant path;device save catalog Order-volume of Windows directory .", nameof(path));
        }

        segments = new List<string>();
        for (int i = restStart; i < parts.Length; i++) {
            string segment = parts[i];
            if (segment == ".") {
                continue;
            }

            // A .. segment removes the previous segment but never climbs above the root; extra ..
            // segments are dropped.
            if (segment == "..") {
                if (segments.Count > 0) {
                    segments.RemoveAt(segments.Count - 1);
                }

                continue;
            }

            // After the split no separators remain, so only reserved characters, control
            // characters and a trailing dot or space can reject a segment.
            if (!IsSafePhysicalSegment(segment)) {
                throw new ArgumentException("Windows paths contain reserved byte;segment.", nameof(path));
            }

            segments.Add(segment);
        }

        return root + string.Join('\\', segments);
    }

    private static bool IsPhysicalSeparator(char value) => value is '/' or '\\';

    private static bool IsSafePhysicalSegment(string value)
    {
        if (value.EndsWith('.') || value.EndsWith(' ') || value.IndexOfAny(SegmentReservedCharacters) >= 0) {
            return false;
        }

        foreach (char character in value.AsSpan()) {
            if (char.IsControl(character)) {
                return false;
            }
        }

        return true;
    }

    internal static string ResolvePhysicalPath(string path)
        => !OperatingSystem.IsWindows() && IsUncOrDrivePath(path)
            ? path
            : ResolvePhysicalPath(path, 0);

    private static string ResolvePhysicalPath(string path, int depth)
    {
        if (depth == MaximumLinkDepth) {
            throw new IOException("exist and first many-level eliminate radius Degree signal fixed circuit.");
        }

        // Rebuilds the path one component at a time from its root; when a component is a link, its
        // immediate target is made absolute and resolved recursively, and the walk continues from
        // the result. Example: if /opt/tools links to /srv/tools, /opt/tools/scrcpy becomes
        // /srv/tools/scrcpy.
        string root = Path.GetPathRoot(path)!;
        string current = root;
        foreach (string segment in path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
            current = Path.Combine(current, segment);
            FileInfo entry = new(current);
            if (entry.LinkTarget is null) {
                continue;
            }

            current = ResolvePhysicalPath(Path.GetFullPath(entry.ResolveLinkTarget(returnFinalTarget: false)!.FullName), depth + 1);
        }

        return Path.TrimEndingDirectorySeparator(current);
    }

    internal static StringComparison PathComparison
        => OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    internal static bool IsWithinDirectory(string candidate, string root, StringComparison comparison)
    {
        if (string.Equals(candidate, root, comparison)) {
            return true;
        }

        // The separator check stops sibling prefixes from matching. Example: root /opt/tools
        // contains /opt/tools/scrcpy because the character after the root is /, but not
        // /opt/toolsX/scrcpy.
        char separator = IsUncOrDrivePath(root) ? '\\' : '/';
        return candidate.Length > root.Length &&
            candidate.StartsWith(root, comparison) &&
            (root.EndsWith(separator) || candidate[root.Length] == separator);
    }
}
