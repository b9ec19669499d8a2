/*
 * Resolves a catalog tool to an executable path and reports the outcome as a
 * BundledToolResolution. Locate tries, in order, a per-tool environment override, a tools folder
 * beside the application, an optional user tools folder and, only when asked, the PATH entries.
 * The first location that gives any result, found or failed, ends the search. Each candidate file
 * goes through TryFile, which rejects devices and redirecting reparse points and checks SHA-256
 * when a hash is configured. ProbeTarget vets folders and throws InvalidDataException, which
 * Locate turns into UnsafePath.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace WeChatDecrypt.Recovery.Core.Packaging;

/// <summary>Resolves released tools without Shell interpretation or redirecting reparse points.</summary>
public sealed class BundledToolLocator
{
    /// <summary>
    /// When not null, this replaces the PATH variable for the fallback search.
    /// </summary>
    private readonly string? _pathEnvironment;
    /// <summary>
    /// Maps a tool id to its expected hex SHA-256. Tools missing from the map, or a null map, are
    /// accepted without hashing.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? _expectedSha256ByToolId;
    private readonly string _baseDirectory;
    private readonly Func<string, string?> _envGetter;
    private readonly string? _userToolsDirectory;

    public BundledToolLocator(
        string? baseDirectory = null,
        Func<string, string?>? envGetter = null,
        string? pathEnv = null,
        IReadOnlyDictionary<string, string>? expectedSha256ByToolId = null,
        string? userToolsDirectory = null)
    {
        _pathEnvironment = pathEnv;
        _expectedSha256ByToolId = expectedSha256ByToolId;
        _baseDirectory = Path.GetFullPath(baseDirectory ?? AppContext.BaseDirectory);
        _envGetter = envGetter ?? Environment.GetEnvironmentVariable;
        // A blank value becomes null, which skips the user tools step. A non-rooted value is kept
        // here and only rejected later in Locate.
        _userToolsDirectory = string.IsNullOrWhiteSpace(userToolsDirectory) ? null : userToolsDirectory;
    }

    /// <summary>Locates the executable with explicit precedence: override, beside application, user path, then PATH.</summary>
    public BundledToolResolution Locate(BundledToolDescriptor tool, bool allowPathFallback = false)
    {
        ArgumentNullException.ThrowIfNull(tool);
        // Id and ExecutableName are combined into paths, so both must pass IsValidToolName:
        // "zstd.exe" passes, while "..\zstd.exe" fails.
        if (!IsValidToolName(tool.Id) || !IsValidToolName(tool.ExecutableName)
            || !tool.ExecutableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(tool.EnvironmentVariable))
        {
            return new BundledToolResolution(
                BundledToolStatus.InvalidToolDefinition,
                Detail: "Tool declaration is incomplete or unsafe.");
        }

        var overridePath = _envGetter(tool.EnvironmentVariable);
        // Any non-null value, even an empty string, takes over, and an override never falls back
        // to other locations. C:\tools\zstd.exe goes on to be checked, while zstd.exe or
        // C:\tools\zstd.cmd is rejected.
        if (overridePath is not null)
        {
            if (!Path.IsPathFullyQualified(overridePath)
                || !string.Equals(Path.GetExtension(overridePath), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                return Invalid(
                    tool,
                    "A rooted .exe path is required.");
            }

            // A null from TryFile means the file is missing or is a directory. Both cases are
            // reported as an invalid override rather than NotFound.
            return TryFile(overridePath, tool, BundledToolSource.EnvironmentOverride)
                ?? Invalid(tool, "Missing or unsafe file.");
        }

        var bundledRoot = Path.Combine(_baseDirectory, "tools");
        try
        {
            // 1. tools\<exe> or tools\<id>\<exe> beside the running application
            if (ProbeTarget(bundledRoot))
            {
                // Any non-null result, including UnsafePath or HashMismatch, returns at once, so a
                // rejected flat copy is never replaced by a nested one.
                var found = TryFile(
                    Path.Combine(bundledRoot, tool.ExecutableName),
                    tool,
                    BundledToolSource.BundledTools);
                if (found is not null)
                {
                    return found;
                }
                var nested = Path.Combine(bundledRoot, tool.Id);
                if (ProbeTarget(nested))
                {
                    var nestedFound = TryFile(
                        Path.Combine(nested, tool.ExecutableName),
                        tool,
                        BundledToolSource.BundledTools);
                    if (nestedFound is not null)
                    {
                        return nestedFound;
                    }
                }
            }
        }
        catch (InvalidDataException ex)
        {
            return new BundledToolResolution(
                BundledToolStatus.UnsafePath,
                Source: BundledToolSource.BundledTools,
                Detail: ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new BundledToolResolution(
                BundledToolStatus.FileAccessFailed,
                Source: BundledToolSource.BundledTools,
                Detail: ex.Message);
        }

        // 2. <exe> or <id>\<exe> in the user tools directory
        if (_userToolsDirectory is not null)
        {
            // This is checked here, so a relative user folder only fails once the application
            // tools folder yielded nothing.
            if (!Path.IsPathFullyQualified(_userToolsDirectory))
            {
                return new BundledToolResolution(
                    BundledToolStatus.UnsafePath,
                    Source: BundledToolSource.UserInstalledTools,
                    Detail: "Supplied user tools path is not rooted.");
            }
            try
            {
                if (ProbeTarget(_userToolsDirectory))
                {
                    var found = TryFile(
                        Path.Combine(_userToolsDirectory, tool.ExecutableName),
                        tool,
                        BundledToolSource.UserInstalledTools);
                    if (found is not null)
                    {
                        return found;
                    }
                    var nested = Path.Combine(_userToolsDirectory, tool.Id);
                    if (ProbeTarget(nested))
                    {
                        var nestedFound = TryFile(
                            Path.Combine(nested, tool.ExecutableName),
                            tool,
                            BundledToolSource.UserInstalledTools);
                        if (nestedFound is not null)
                        {
                            return nestedFound;
                        }
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                return new BundledToolResolution(
                    BundledToolStatus.UnsafePath,
                    Source: BundledToolSource.UserInstalledTools,
                    Detail: ex.Message);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new BundledToolResolution(
                    BundledToolStatus.FileAccessFailed,
                    Source: BundledToolSource.UserInstalledTools,
                    Detail: ex.Message);
            }
        }

        if (allowPathFallback)
        {
            // An injected path string wins over the environment. With neither present, the loop
            // runs zero times.
            var searchPath = _pathEnvironment ?? _envGetter("PATH") ?? string.Empty;
            foreach (var component in searchPath.Split(
                Path.PathSeparator,
                StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries may be padded or quoted. Relative entries such as "." are skipped, so
                // the current directory is never searched.
                var directory = component.Trim().Trim('"');
                if (!Path.IsPathFullyQualified(directory))
                {
                    continue;
                }
                var candidate = Path.Combine(directory, tool.ExecutableName);
                // A matching file that fails the link or hash checks in an early PATH entry stops
                // the loop and hides valid copies in later entries.
                var resolved = TryFile(candidate, tool, BundledToolSource.Path);
                if (resolved is not null)
                {
                    return resolved;
                }
            }
        }

        return new BundledToolResolution(
            BundledToolStatus.NotFound,
            Detail: $"Tool was not found in a supported location: {tool.ExecutableName}.");
    }

    /// <summary>
    /// Returns null when nothing usable is at the path (absent or a directory), so the caller keeps
    /// searching. Otherwise it returns a resolution, either Found or a failure.
    /// </summary>
    private BundledToolResolution? TryFile(
        string path,
        BundledToolDescriptor tool,
        BundledToolSource source)
    {
        try
        {
            // Normalizing first means the checks and the returned FullPath refer to the same path.
            var fullPath = Path.GetFullPath(path);
            var attributes = ProbeReparseAttributes(fullPath);
            if (attributes is null)
            {
                return null;
            }
            // The link check runs before the directory check, so a linked directory is reported as
            // UnsafePath rather than skipped.
            if (LinksRedirectionTarget(fullPath, attributes.Value))
            {
                return new BundledToolResolution(
                    BundledToolStatus.UnsafePath,
                    Source: source,
                    Detail: "Reparse points and alternate data streams cannot be used as tools.");
            }
            if ((attributes.Value & FileAttributes.Directory) != 0)
            {
                return null;
            }
            if (_expectedSha256ByToolId is not null
                && _expectedSha256ByToolId.TryGetValue(tool.Id, out var expectedSha256))
            {
                // The whole file is read. ToHexString yields uppercase hex, hence the
                // case-insensitive comparison.
                using var stream = File.OpenRead(fullPath);
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return new BundledToolResolution(
                        BundledToolStatus.HashMismatch,
                        Source: source,
                        Detail: $"SHA-256 verification failed for {tool.Id}.");
                }
            }
            return new BundledToolResolution(BundledToolStatus.Found, fullPath, source);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Malformed override paths are reported as an invalid override. Every other failure
            // becomes FileAccessFailed.
            return source == BundledToolSource.EnvironmentOverride
                && ex is ArgumentException or NotSupportedException
                ? Invalid(tool, "The path is malformed.")
                : new BundledToolResolution(
                    BundledToolStatus.FileAccessFailed,
                    Source: source,
                    Detail: ex.Message);
        }
    }

    private static BundledToolResolution Invalid(
        BundledToolDescriptor tool,
        string reason) =>
        new(
            BundledToolStatus.InvalidEnvironmentPath,
            Source: BundledToolSource.EnvironmentOverride,
            Detail: $"{tool.EnvironmentVariable} is not a valid executable: {reason}.");

    private static readonly nint InvalidHandle = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    /// <summary>
    /// The field order and the 260- and 14-character buffers must stay as they are for the
    /// marshaled find record to line up. Reserved0 is the field read as the reparse tag.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
        public uint Attributes;
        public FileTime CreationTime;
        public FileTime LastAccessTime;
        public FileTime LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.ByValTStr,
            SizeConst = 260)]
        public string FileName;
        [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.ByValTStr,
            SizeConst = 14)]
        public string AlternateFileName;
    }

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindFirstFileW(
        string fileName,
        out FindData findData);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(nint findFile);

    /// <summary>Returns false when absent and whether the path is a directory otherwise; throws for unsafe reparse points.</summary>
    private static bool ProbeTarget(string path)
    {
        var attributes = ProbeReparseAttributes(path);
        if (attributes is null)
        {
            return false;
        }
        if (LinksRedirectionTarget(path, attributes.Value))
        {
            throw new InvalidDataException(
                "Link, device, and alternate data stream paths cannot be used as tools.");
        }
        // A regular file at the folder path yields false, so the caller treats it as no folder.
        return (attributes.Value & FileAttributes.Directory) != 0;
    }

    private static bool LinksRedirectionTarget(string path, FileAttributes attributes)
    {
        if ((attributes & FileAttributes.Device) != 0)
        {
            return true;
        }
        if ((attributes & FileAttributes.ReparsePoint) == 0)
        {
            return false;
        }
        // Off Windows there is no tag lookup, so any reparse point counts as redirecting.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        // A reparse point with a link target, or with an unrecognized tag, counts as redirecting.
        if (HasLinkedTargetAttribute(path, attributes))
        {
            return true;
        }

        // A reparse point without a link target passes only when its tag is read and
        // IsUnsafeReparseTag returns true for it. An unreadable tag counts as redirecting.
        var tag = TryGetReparseTag(path);
        return tag is null || !IsUnsafeReparseTag(tag.Value);
    }

    private static bool HasLinkedTargetAttribute(string path, FileAttributes attributes)
    {
        try
        {
            // Reading LinkTarget through the type that matches the entry. Any failure counts as
            // linked.
            FileSystemInfo info = (attributes & FileAttributes.Directory) == 0
                ? new FileInfo(path)
                : new DirectoryInfo(path);
            return info.LinkTarget is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return true;
        }
    }

    /// <summary>
    /// Matches one exact value, or a family of values once the 0x0000F000 bits are masked out.
    /// </summary>
    internal static bool IsUnsafeReparseTag(uint tag) =>
        tag == 0x8000001Au ||
        (tag & 0xFFFF0FFFu) == 0x9000001Au;

    private static uint? TryGetReparseTag(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        var normalized = Path.TrimEndingDirectorySeparator(path);
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }
        // Starts at zero so the finally block closes nothing if the call throws.
        var handle = nint.Zero;
        try
        {
            handle = FindFirstFileW(normalized, out var data);
            // A failed lookup yields null, which the caller treats as redirecting.
            return handle == InvalidHandle ? null : data.Reserved0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            if (handle != nint.Zero && handle != InvalidHandle)
            {
                FindClose(handle);
            }
        }
    }

    private static FileAttributes? ProbeReparseAttributes(string path)
    {
        try
        {
            // Only a missing file or folder maps to null. Other I/O or access errors reach the
            // catch blocks in TryFile and Locate.
            return File.GetAttributes(path);
        }
        catch (IOException ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Allows only ASCII letters, digits, '-', '.' and '_', and rejects a lone dot or any "..", so
    /// a name cannot climb out of or span folders.
    /// </summary>
    private static bool IsValidToolName(string value) =>
        !string.IsNullOrEmpty(value)
        && value != "."
        && !value.Contains("..", StringComparison.Ordinal)
        && value.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_');
}
