/*
 * Chooses where raw extracted files are staged, and guards the folders it creates or deletes.
 * ResolveSafeStagingRoot only computes a path. It keeps the preferred root when its normalized
 * form is printable ASCII with no whitespace; otherwise it builds a prefixed random subfolder
 * under the fallback root, or returns a rejection with a reason. EnsureOwnedStagingDirectory then
 * creates that folder and TryCleanupOwnedStagingDirectory removes it, and both first require
 * IsOwnedStagingPath, which checks only the leaf name prefix. DescribeTransferPlan turns the same
 * result into operator text.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// Decides whether raw extraction can safely run in a stable ASCII staging directory
/// instead of inside a user profile path that contains CJK characters or whitespace.
///
/// The guard never inspects database bytes and never opens WeChat files. It only owns
/// the lifecycle of a small app-owned staging directory (well defined prefix under a
/// caller-provided root). The path result is intentionally simple so the surrounding
/// orchestrator can record it in evidence and skip work it cannot do safely.
/// </summary>
public static class AsciiStagingPathGuard
{
    /// <summary>Directory name prefix that identifies app-owned staging directories.</summary>
    public const string StagingDirectoryPrefix = "wcd-ascii-staging-";

    /// <summary>
    /// Returns true when the supplied path contains a character outside printable
    /// 7-bit ASCII (space..~). Empty/null input is treated as not-non-ASCII so callers
    /// can decide what to do with a missing value separately.
    /// </summary>
    public static bool ContainsNonAscii(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        foreach (var ch in path)
        {
            // '~' is 0x7E and ' ' is 0x20, so tabs, newlines, DEL and anything above 0x7E
            // (accented letters, CJK) count as non-ASCII. A plain space passes, which is why
            // ContainsWhitespace is always checked alongside this. Each UTF-16 unit is tested, so
            // each half of a surrogate pair is also flagged.
            if (ch > '~' || ch < ' ')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Returns true when the path contains any Unicode whitespace character.</summary>
    public static bool ContainsWhitespace(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        foreach (var ch in path)
        {
            // char.IsWhiteSpace also covers Unicode spaces such as U+3000, and it catches the
            // ordinary space that ContainsNonAscii lets through.
            if (char.IsWhiteSpace(ch))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves a safe staging root from an authorized WeChat profile folder and an
    /// app-owned temp root. The profile folder is used as it is when it is a stable
    /// ASCII path; otherwise a unique <see cref="StagingDirectoryPrefix"/>-prefixed
    /// subfolder under the temp root is used when that root is a stable ASCII path.
    /// In every other case a rejected result with a human-readable reason is returned.
    ///
    /// The function does not touch the disk: the caller is responsible for creating
    /// the directory, and the caller is responsible for cleaning it up.
    /// </summary>
    public static AsciiStagingRoot ResolveSafeStagingRoot(string? preferredRoot, string? fallbackTempRoot)
    {
        // Both inputs are checked before any trimming. When both are missing, the message names
        // the profile folder because that check runs first.
        if (string.IsNullOrWhiteSpace(preferredRoot))
        {
            return AsciiStagingRoot.Reject("No authorized profile folder was supplied for ASCII staging.");
        }

        if (string.IsNullOrWhiteSpace(fallbackTempRoot))
        {
            return AsciiStagingRoot.Reject("No app-owned temp folder was supplied for ASCII staging.");
        }

        var preferred = preferredRoot.Trim();
        var fallback = fallbackTempRoot.Trim();

        // Drive-relative forms such as "C:foo" and driveless rooted forms such as "\foo" fail here
        // on Windows, so GetFullPath below never resolves against the process's current directory.
        if (!Path.IsPathFullyQualified(preferred) || !Path.IsPathFullyQualified(fallback))
        {
            return AsciiStagingRoot.Reject("Preferred and fallback staging paths must both be absolute.");
        }

        // Reject roots that contain parent-directory segments.
        if (IsUnsupportedRoot(preferred) || IsUnsupportedRoot(fallback))
        {
            return AsciiStagingRoot.Reject("Staging roots cannot be device paths, UNC paths, or drive-relative paths.");
        }

        string normalizedPreferred;
        string normalizedFallback;
        try
        {
            // GetFullPath collapses "." segments and mixed separators, so the ASCII and whitespace
            // tests see the path in the form the OS will use.
            normalizedPreferred = Path.GetFullPath(preferred);
            normalizedFallback = Path.GetFullPath(fallback);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            // Only these three exception types become a rejection; any other exception propagates
            // to the caller.
            return AsciiStagingRoot.Reject("Could not normalize the staging paths: " + exception.Message);
        }

        // The preferred root wins without looking at the fallback. For example, "C:\Data\Profile"
        // is returned as-is, while "C:\My Docs\Profile" or a path with CJK characters falls
        // through to the fallback checks.
        if (!ContainsNonAscii(normalizedPreferred) && !ContainsWhitespace(normalizedPreferred))
        {
            return new AsciiStagingRoot(
                normalizedPreferred,
                UsedAsciiFallback: false,
                Reason: "The authorized profile folder is a stable ASCII path; staging stays in place.");
        }

        if (ContainsNonAscii(normalizedFallback) || ContainsWhitespace(normalizedFallback))
        {
            return AsciiStagingRoot.Reject(
                "Neither the authorized profile folder nor the app-owned temp folder is a stable ASCII path. Raw extraction is refused until you free C:\\WCD_STAGING to a credential-free path.");
        }

        // The "N" format gives 32 hex digits with no dashes, and the first 8 are kept, e.g.
        // "C:\Temp\wcd-ascii-staging-3f9a0c1b". The folder is not checked for existence here.
        var unique = Path.Combine(
            normalizedFallback,
            StagingDirectoryPrefix + Guid.NewGuid().ToString("N")[..8].ToLowerInvariant());

        // The unique subdir is itself ASCII because the fallback is and the suffix is hex.
        if (ContainsNonAscii(unique) || ContainsWhitespace(unique))
        {
            return AsciiStagingRoot.Reject("Could not derive an ASCII-safe unique staging folder.");
        }

        return new AsciiStagingRoot(
            unique,
            UsedAsciiFallback: true,
            Reason: "Authorized profile path contains CJK or whitespace, so raw artifacts will stage under an ASCII temp folder.");
    }

    /// <summary>
    /// Creates the staging directory at the resolved <paramref name="root"/> when
    /// it is usable, returning the path that the caller should use as the destination
    /// for raw artifact copies. Throws when the root is rejected or is not an app-owned
    /// staging folder so the caller cannot silently stage into the original CJK path.
    /// </summary>
    public static string EnsureOwnedStagingDirectory(AsciiStagingRoot root)
    {
        // Creation requires a usable root whose leaf carries the prefix. A root that kept the
        // preferred folder in place therefore throws at the second check unless its own leaf name
        // starts with the prefix.
        ArgumentNullException.ThrowIfNull(root);

        if (!root.IsUsable)
        {
            throw new InvalidOperationException(
                "ASCII staging root is not usable: " + root.Reason);
        }

        if (!IsOwnedStagingPath(root.RootPath))
        {
            throw new InvalidOperationException(
                "Refusing to create a staging folder outside the app-owned prefix: " + root.RootPath);
        }

        // CreateDirectory also creates missing parents, and it does nothing when the folder
        // already exists.
        Directory.CreateDirectory(root.RootPath);
        return root.RootPath;
    }

    /// <summary>
    /// Recursively deletes the staging directory only when the path matches the
    /// app-owned prefix. The prefix guard prevents accidentally removing real
    /// WeChat data because a caller mis-resolved a profile path as a staging dir.
    /// </summary>
    public static bool TryCleanupOwnedStagingDirectory(string? path, out string message)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            message = "No staging directory was supplied for cleanup.";
            return false;
        }

        // Ownership is judged by the leaf name alone, so any folder whose leaf carries the prefix
        // qualifies, whatever its parent.
        if (!IsOwnedStagingPath(path))
        {
            message = "Refused to delete a directory that is not app-owned staging: " + path;
            return false;
        }

        try
        {
            // A folder that is already gone still counts as success, so repeated cleanup calls
            // keep returning true.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }

            message = "Removed the ASCII staging directory.";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            message = "Could not remove the ASCII staging directory: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Recognises staging directories that are owned by this app by checking for the
    /// well-known prefix on the leaf name. The check is case-insensitive because
    /// Windows is.
    /// </summary>
    public static bool IsOwnedStagingPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Trailing separators are trimmed first because GetFileName returns an empty string for
        // "C:\T\wcd-ascii-staging-ab\".
        var leaf = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // The length must be strictly greater, so a leaf that is exactly the prefix with no suffix
        // is not treated as owned.
        return leaf.Length > StagingDirectoryPrefix.Length &&
               leaf.StartsWith(StagingDirectoryPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a small operator-facing summary the caller can show inside a Settings
    /// card or attach to evidence.
    /// </summary>
    public static AsciiStagingTransferPlan DescribeTransferPlan(AsciiStagingRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // A rejected root yields a plan with a null destination but still carries the rejection
        // reason.
        if (!root.IsUsable)
        {
            return new AsciiStagingTransferPlan(
                null,
                root.UsedAsciiFallback,
                root.Reason,
                "Raw extraction is refused until the staging root is resolved.",
                "Resolve the staging root before extraction can stage raw files.");
        }

        return new AsciiStagingTransferPlan(
            root.RootPath,
            root.UsedAsciiFallback,
            root.Reason,
            "Raw copy will write into " + root.RootPath + ".",
            "After extraction completes, app cleanup removes the staging folder and any subfolders.");
    }

    /// <summary>
    /// Splits on both separator kinds and drops empty segments; only a segment exactly equal to
    /// ".." matches, so "..data" passes.
    /// </summary>
    private static bool IsUnsupportedRoot(string path)
    {
        foreach (var segment in path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..")
            {
                return true;
            }
        }

        return false;
    }
}
