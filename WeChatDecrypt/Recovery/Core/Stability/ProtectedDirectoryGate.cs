/*
 * Decides whether a target directory may be written to and returns an allow or deny record with a
 * reason code and the normalized target path. The target is normalized and checked against fixed
 * rules for drive roots, recycle-bin and volume folders, Windows system folders, Unix system roots
 * and the user profile. When link resolution yields a different path, that path is checked too.
 * Last, the target is compared with any caller-supplied roots, and overlap in either direction
 * denies. Path-handling exceptions become denials rather than propagating.
 */
using Carving;

namespace WeChatDecrypt.Recovery.Core.Stability;

public sealed record DirectorySafetyCheckResult
(
    bool IsAllowed,
    string ReasonCode,
    string Message,
    string? NormalizedTargetPath
);

public sealed class ProtectedDirectoryGate
{
    public DirectorySafetyCheckResult Check(string targetPath, IEnumerable<string>? additionalProtectedRoots = null, bool resolveSymbolicLinks = true, bool requireNew = false)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
            return Deny("empty-target", "Target path is empty.", Resources.Messages.ev());
        // Stays at this initial value in the denial if NormalizePath itself throws.
        string normalizedPath = Resources.Messages.ev();
        string resolvedPath;
        // Taken from the raw input, because Classify strips a drive prefix that normalization may
        // have added so the Unix rules still apply.
        bool isUnixStyle = targetPath.StartsWith('/');
        try
        {
            normalizedPath = PathNormalizer.NormalizePath(targetPath);
            var result = Classify(normalizedPath, normalizedPath, isUnixStyle);
            if (result != null)
                return result;
            resolvedPath = Resolve(normalizedPath, resolveSymbolicLinks);
        }
        catch (Exception ex) when (IsPathException(ex))
        {
            return Deny("target-normalization-failed", "Failed to normalize target path.", normalizedPath);
        }
        // The resolved path is classified as well, but denials still report the normalized form of
        // the caller's path.
        if (resolvedPath != normalizedPath)
        {
            var resolvedResult = Classify(resolvedPath, normalizedPath, isUnixStyle);
            if (resolvedResult != null)
                return resolvedResult;
        }
        if (additionalProtectedRoots != null)
            foreach (var root in additionalProtectedRoots)
            {
                string normalizedRoot, resolvedRoot;
                try
                {
                    normalizedRoot = PathNormalizer.NormalizePath(root);
                    resolvedRoot = Resolve(normalizedRoot, resolveSymbolicLinks);
                }
                catch (Exception ex) when (IsPathException(ex))
                {
                    // A root that cannot be normalized denies the whole check rather than being
                    // skipped.
                    return Deny("protected-root-normalization-failed", "Failed to normalize protected root path.", normalizedPath);
                }
                // Comparing every pair of original and resolved forms catches overlap reached
                // through a link on either side; because Overlaps works both ways, a parent of a
                // protected root is denied too.
                if (Overlaps(normalizedPath, normalizedRoot) || Overlaps(resolvedPath, resolvedRoot) || Overlaps(resolvedPath, normalizedRoot) || Overlaps(normalizedPath, resolvedRoot))
                {
                    return Deny("protected-overlap", "Target path overlaps a protected runtime root.", normalizedPath);
                }
            }
        if (requireNew && Path.Exists(normalizedPath))
            return Deny("target-exists", "Target path already exists.", normalizedPath);
        return new(true, "allowed", "Target path passed protected directory gate.", normalizedPath);
    }
    private static DirectorySafetyCheckResult? Classify(string path, string reportedPath, bool isUnixStyle)
    {
        var isWindowsPath = PathNormalizer.IsUncOrDrivePath(path);
        var unixPath = path;
        if (isWindowsPath)
        {
            // A colon as second character marks a drive path; otherwise it is UNC, whose root is
            // server plus share. Example: C:\Temp\out splits into C:, Temp, out, so
            // rootSegmentCount is 1 and firstSegment is Temp, while \\srv\share alone has exactly
            // 2 segments and counts as a drive root.
            var hasDrive = path[1] == ':';
            var segments = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            int rootSegmentCount = hasDrive ? 1 : 2;
            if (segments.Length == rootSegmentCount)
                return Deny("drive-root", "Target path is a drive root.", reportedPath);
            string firstSegment = segments[rootSegmentCount];
            if (string.Equals(firstSegment, "System Volume Information", StringComparison.OrdinalIgnoreCase))
            {
                if (segments.Length == rootSegmentCount + 1)
                    return Deny("virtual-root", "Target path is a protected system directory.", reportedPath);
                if (segments.Length == rootSegmentCount + 2)
                    return Deny("hidden-runtime-directory", "Target path is a hidden runtime directory.", reportedPath);
            }
            foreach (var name in VirtualRootNames)
                if (string.Equals(firstSegment, name, StringComparison.OrdinalIgnoreCase))
                    return Deny("virtual-root", "Target path is a virtual or third-party root.", reportedPath);
            if (OperatingSystem.IsWindows())
                foreach (var folder in ProtectedSpecialFolders)
                {
                    // GetFolderPath returns an empty string for folders the system lacks, so those
                    // are skipped.
                    var folderPath = Environment.GetFolderPath(folder);
                    if (folderPath.Length != 0 && Overlaps(path, folderPath))
                        return Deny("virtual-root", "Target path is a virtual or third-party root.", reportedPath);
                }
            if (isUnixStyle & hasDrive)
            {
                var drivePath = path;
                // Example: input /proc/1 normalized to C:\proc\1 becomes /proc/1 again for the
                // Unix checks.
                unixPath = drivePath.Substring(2, drivePath.Length - 2).Replace('\\', '/');
            }
        }
        // Runs for paths that are not drive or UNC paths and for any input that began with a
        // slash.
        if (!isWindowsPath | isUnixStyle)
        {
            if (unixPath == "/")
                return Deny("drive-root", "Target path is a drive root.", reportedPath);
            foreach (var root in VirtualUnixRoots)
                if (Overlaps(unixPath, root))
                    return Deny("virtual-root", "Target path is a virtual or third-party root.", reportedPath);
            if (string.Equals(unixPath, "/proc", StringComparison.OrdinalIgnoreCase) || string.Equals(unixPath, "/sys", StringComparison.OrdinalIgnoreCase))
                return Deny("virtual-root", "Target path is a protected system directory.", reportedPath);
            // Example: /proc/1 is a direct child and denied, while /proc/1/fd has a slash after
            // the child name and is not caught here; /var is denied only as itself.
            if (IsDirectChild(unixPath, "/proc") || IsDirectChild(unixPath, "/sys") || string.Equals(unixPath, "/var", StringComparison.OrdinalIgnoreCase))
                return Deny("hidden-runtime-directory", "Target path is a hidden runtime directory.", reportedPath);
        }
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only the profile folder itself is denied, not folders under it; its trailing separator
        // is trimmed before the exact comparison.
        if (userProfile.Length != 0 && string.Equals(path, Path.TrimEndingDirectorySeparator(userProfile), StringComparison.OrdinalIgnoreCase))
            return Deny("hidden-runtime-directory", "Target path is a hidden runtime directory.", reportedPath);
        return null;
    }
    private static bool IsDirectChild(string path, string root)
    {
        // Example: for root /proc, the path /proc/1 has no slash after index 6, so it counts as a
        // direct child.
        return path.Length > root.Length && PathNormalizer.IsWithinDirectory(path, root, StringComparison.OrdinalIgnoreCase) && path.IndexOf('/', root.Length + 1) == -1;
    }
    private static bool Overlaps(string left, string right)
    {
        // True when either path contains the other, so a parent of a protected folder overlaps as
        // well as a child.
        return PathNormalizer.IsWithinDirectory(left, right, StringComparison.OrdinalIgnoreCase) || PathNormalizer.IsWithinDirectory(right, left, StringComparison.OrdinalIgnoreCase);
    }
    private static string Resolve(string path, bool resolveSymbolicLinks)
    {
        if (!resolveSymbolicLinks)
        {
            // With resolution off the path comes back unchanged, so Check skips the second
            // Classify.
            return path;
        }
        return PathNormalizer.ResolvePhysicalPath(path);
    }
    private static bool IsPathException(Exception exception)
    {
        // Only these path-handling exceptions become denials; any other exception reaches the
        // caller.
        return exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException;
    }
    private static DirectorySafetyCheckResult Deny(string reasonCode, string message, string normalizedTargetPath)
    {
        return new(false, reasonCode, message, normalizedTargetPath);
    }
    private static readonly string[] VirtualRootNames = ["$RECYCLE.BIN", "$Recycle.Bin", "$RECYCLE.BIN.DISABLED", "$Recycle.Bin.Disabled", "System Volume Information", "system volume information"];
    private static readonly string[] VirtualUnixRoots =
    [
        Resources.Messages.EQ(), Resources.Messages.Eq(), Resources.Messages.ER(), Resources.Messages.Er(),
        Resources.Messages.ES(), Resources.Messages.Es(), Resources.Messages.FJ(), Resources.Messages.Fj(),
        Resources.Messages.EV(), Resources.Messages.Et(), Resources.Messages.Ev(), Resources.Messages.FK(),
        Resources.Messages.EW(), Resources.Messages.EU(), Resources.Messages.Fk(), Resources.Messages.Eu(),
        Resources.Messages.FL(), Resources.Messages.Fl()
    ];
    /// <summary>
    /// Compared only when running on Windows.
    /// </summary>
    private static readonly Environment.SpecialFolder[] ProtectedSpecialFolders = [Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData];
}
