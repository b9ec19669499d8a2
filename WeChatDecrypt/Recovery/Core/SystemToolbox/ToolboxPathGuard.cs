/*
 * Checks paths by reducing them to one canonical form and comparing them with fixed lists of
 * system directories. NormalizePath is the first step of each public check: it expands a leading
 * tilde, resolves a full path where it can, switches to forward slashes, collapses repeated
 * separators and drops a trailing one. After that, the checks are plain string equality and prefix
 * tests. IsProtectedSystemPath flags a drive or filesystem root, a listed directory or any
 * ancestor of one, or the user profile folder itself. The other checks report whether two paths
 * are equal or nested.
 */
namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>
/// 深度清理进程路径保护：拦截系统目录、根目录以及以其为祖先的路径。
/// </summary>
public static class ToolboxPathGuard
{
    /// <summary>
    /// These entries keep their backslashes. They are read only when the normalized input has no
    /// drive letter, and each is compared case-insensitively as written.
    /// </summary>
    private static readonly string[] SystemRootPaths =
    [
        @"C:\Windows", @"C:\WINDOWS",
        @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Windows\SystemApps",
        @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData",
        @"C:\Windows\Fonts", @"C:\Windows\INF", @"C:\Windows\WinSxS"
    ];

    /// <summary>
    /// These are folders one level below a drive root. The rest of the class slices off the drive,
    /// so the same names are protected on every drive letter.
    /// </summary>
    private static readonly string[] SystemOnlyDrivePaths =
    [
        @"C:\Windows", @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData"
    ];

    /// <summary>
    /// 判断输入路径是否指向受保护的系统目录（含自身或其祖先）。
    /// </summary>
    /// <param name="path">待检查的文件系统路径。</param>
    /// <returns>路径自身、祖先命中系统目录或为系统盘层级根时返回 true。</returns>
    public static bool IsProtectedSystemPath(string path)
    {
        // Blank input is reported as protected rather than allowed.
        var normalized = NormalizePath(path);
        if (normalized.Length == 0)
        {
            return true;
        }

        // Normalization turns "C:\" into "C:", so this catches a drive root written with or
        // without a trailing separator, as well as the Unix root.
        if (normalized == @"/" || IsDriveRoot(normalized))
        {
            return true;
        }

        if (IsWindowsDrivePath(normalized))
        {
            // For "D:/Program Files" the slice is "Program Files", which matches "C:\Program
            // Files"[3..] when case is ignored.
            var pathAfterDrive = normalized.Length > 3 ? normalized[3..] : string.Empty;
            foreach (var protectedDriveRoot in SystemOnlyDrivePaths)
            {
                if (string.Equals(pathAfterDrive, protectedDriveRoot[3..], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // The arguments are (protected, input), so this fires when the input is a strict
            // ancestor of a protected directory, not when the input lies inside one. For example,
            // "C:/Windows/Temp" is not caught here.
            foreach (var protectedPath in EnumerateProtectedSystemPaths())
            {
                if (IsStrictDescendantOf(protectedPath, normalized))
                {
                    return true;
                }
            }
        }
        else
        {
            // This branch is reached for Unix-style paths and for UNC paths, which normalization
            // turns from "//server" into "/server".
            foreach (var protectedPath in SystemRootPaths)
            {
                if (string.Equals(protectedPath, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (IsStrictDescendantOf(protectedPath, normalized))
                {
                    return true;
                }
            }
        }

        // Only the profile folder itself is protected, and its subfolders fall through to false.
        // The length check skips a profile path that is empty or only a root.
        var userProfile = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (userProfile.Length > 1 && PathsEqual(userProfile, normalized))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 判断两个路径是否指向同一路径或存在包含关系。
    /// </summary>
    /// <param name="pathA">第一个文件系统路径。</param>
    /// <param name="pathB">第二个文件系统路径。</param>
    /// <returns>两路径相同或任一为另一祖先时返回 true。</returns>
    public static bool IsSameOrNestedPath(string pathA, string pathB)
    {
        var normalizedA = NormalizePath(pathA);
        var normalizedB = NormalizePath(pathB);
        // Unlike IsProtectedSystemPath, an empty side gives false here.
        if (normalizedA.Length == 0 || normalizedB.Length == 0)
        {
            return false;
        }

        if (PathsEqual(normalizedA, normalizedB))
        {
            return true;
        }

        // Both directions are tested. For example, "C:/data" and "c:/data/logs" count as nested in
        // either order, ignoring case because both are Windows-rooted.
        return IsStrictDescendantOf(normalizedA, normalizedB) || IsStrictDescendantOf(normalizedB, normalizedA);
    }

    /// <summary>
    /// 判断两个路径在规范化后（含大小写与路径分隔符差异）是否相等。
    /// </summary>
    /// <param name="pathA">第一个文件系统路径。</param>
    /// <param name="pathB">第二个文件系统路径。</param>
    /// <returns>规范化后路径相同时返回 true。</returns>
    public static bool AreSamePath(string pathA, string pathB)
    {
        var normalizedA = NormalizePath(pathA);
        var normalizedB = NormalizePath(pathB);

        // Two blank inputs are not treated as the same path.
        return normalizedA.Length > 0
            && normalizedB.Length > 0
            && PathsEqual(normalizedA, normalizedB);
    }

    /// <summary>
    /// 将路径规范化：统一分隔符、解析相对路径并去除末尾分隔符。
    /// </summary>
    /// <param name="path">原始路径字符串，可为空或空白。</param>
    /// <returns>规范化后的路径；输入为空白时返回空字符串。</returns>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Removing surrounding quotes makes a quoted command-line path normalize like an unquoted
        // one.
        var normalized = path.Trim().Trim('"');
        normalized = ExpandLeadingTilde(normalized);
        var isWindowsRooted = LooksLikeWindowsRootedPath(normalized);

        // On other systems Path.GetFullPath would treat "C:\x" as relative and prefix the working
        // directory. Windows-rooted input is therefore resolved only when running on Windows.
        if (!isWindowsRooted || OperatingSystem.IsWindows())
        {
            // If resolution throws, the trimmed input is kept and the remaining steps run on it.
            try
            {
                normalized = Path.GetFullPath(normalized);
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            catch (PathTooLongException)
            {
            }
        }

        normalized = normalized.Replace('\\', '/');
        normalized = CollapseRepeatedSeparators(normalized);

        if (isWindowsRooted && normalized.Length >= 2 && normalized[1] == ':')
        {
            // For example, "c:/x" becomes "C:/x".
            var driveLetter = char.ToUpperInvariant(normalized[0]);
            normalized = driveLetter + normalized[1..];
        }

        if (normalized.Length > 1)
        {
            // A bare "C:" keeps its form. Anything longer loses trailing slashes, so "C:/" becomes
            // "C:" and "/tmp/" becomes "/tmp".
            var isDriveRootOnly = normalized.Length == 2 && normalized[1] == ':';
            if (!isDriveRootOnly)
            {
                normalized = normalized.TrimEnd('/');
            }

            if (normalized.Length == 0)
            {
                normalized = @"/";
            }
        }

        return normalized;
    }

    private static string ExpandLeadingTilde(string value)
    {
        // Only a bare ~ or ~ followed by a separator is expanded, and forms such as ~name stay
        // unchanged.
        if (value == "~" || value == @"~\" || value == "~/")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (value.StartsWith(@"~\", StringComparison.Ordinal) || value.StartsWith("~/", StringComparison.Ordinal))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), value[2..]);
        }

        return value;
    }

    private static bool LooksLikeWindowsRootedPath(string value)
    {
        if (value.Length >= 2 && value[1] == ':' && char.IsLetter(value[0]))
        {
            return true;
        }

        // NormalizePath calls this before collapsing separators, so "//server" still counts as
        // Windows-rooted there.
        return value.StartsWith(@"\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal);
    }

    private static bool IsWindowsDrivePath(string value)
    {
        return value.Length >= 2 && value[1] == ':' && char.IsLetter(value[0]);
    }

    private static bool IsDriveRoot(string value)
    {
        return value.Length == 2 && value[1] == ':' && char.IsLetter(value[0]);
    }

    private static IEnumerable<string> EnumerateProtectedSystemPaths()
    {
        // This yields 26 × 4 = 104 paths such as "A:/Windows" and "Z:/ProgramData". They are
        // already in normalized form, so they compare directly with NormalizePath output.
        for (var drive = 'A'; drive <= 'Z'; drive++)
        {
            foreach (var suffix in SystemOnlyDrivePaths)
            {
                yield return $"{drive}:{suffix[2..].Replace('\\', '/')}";
            }
        }
    }

    private static bool PathsEqual(string candidate, string child)
    {
        return string.Equals(candidate, child, ComparisonForAbsolutePath(candidate, child));
    }

    private static bool IsStrictDescendantOf(string path, string ancestor)
    {
        if (ancestor.Length == 0 || path.Length == 0)
        {
            return false;
        }

        // The Unix root is an ancestor of every longer path.
        if (ancestor == @"/")
        {
            return path.Length > 1;
        }

        // The added slash keeps sibling names apart: "C:/Win" is not an ancestor of "C:/Windows",
        // but "C:/Windows/x" does descend from "C:/Windows".
        var ancestorPrefix = ancestor + @"/";
        var comparison = ComparisonForAbsolutePath(path, ancestor);

        return path.Length > ancestorPrefix.Length
            && path.StartsWith(ancestorPrefix, comparison);
    }

    private static StringComparison ComparisonForAbsolutePath(string left, string right)
    {
        // Case is ignored when running on Windows or when either side looks Windows-rooted, so
        // drive paths match regardless of case on any system.
        var isWindowsLike = OperatingSystem.IsWindows() || LooksLikeWindowsRootedPath(left) || LooksLikeWindowsRootedPath(right);
        return isWindowsLike ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    }

    private static string CollapseRepeatedSeparators(string value)
    {
        // A string with no doubled slash is returned unchanged.
        if (value.IndexOf("//", StringComparison.Ordinal) < 0)
        {
            return value;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        char last = '\0';
        foreach (var current in value)
        {
            // A slash is dropped only when the last kept character was also a slash, so "a//b///c"
            // becomes "a/b/c".
            if (current is not '/' || last is not '/')
            {
                builder.Append(current);
                last = current;
            }
        }

        return builder.ToString();
    }
}
