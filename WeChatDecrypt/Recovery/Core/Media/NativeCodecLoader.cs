/*
 * Finds a native codec library by validating an explicit path first and otherwise trying a fixed
 * list of folder candidates under the application and data directories, returning the first that
 * passes. TryResolveLibraryPath hands real drive-type and file-attribute lookups to
 * ResolveFromCandidates, which takes them as delegates so the selection logic can run with other
 * lookups. TryGetExport then binds exported native symbols to managed delegates, reporting failure
 * instead of throwing. Sync and Loaded are static state shared by every caller in the process.
 */
using System.Runtime.InteropServices;

namespace WeChatDecrypt.Recovery.Core.Media;

/// <summary>
/// Resolves and loads locally provisioned native codec libraries. The loader
/// never invokes a platform package manager, network service, or shell command.
/// </summary>
public static partial class NativeCodecLoader
{
    public const string LibDe265EnvironmentVariable = "WCD_LIBDE265_PATH";
    /// <summary>
    /// Read by LibHeifNativeDecoder only when its constructor was given no explicit path.
    /// </summary>
    public const string LibHeifEnvironmentVariable = "WCD_LIBHEIF_PATH";

    private static readonly object Sync = new();
    /// <summary>
    /// Ordinal comparison means paths that differ only in letter case are separate keys.
    /// </summary>
    private static readonly Dictionary<string, IntPtr> Loaded = new(StringComparer.Ordinal);

    /// <summary>
    /// Resolves a locally trusted dependency or returns null.
    /// </summary>
    public static string? TryResolveLibraryPath(
        string libraryFileName,
        string? explicitEnvPath,
        string appBaseDirectory,
        string dataDirectory)
    {
        return ResolveFromCandidates(
            libraryFileName,
            explicitEnvPath,
            appBaseDirectory,
            dataDirectory,
            path =>
            {
                // A path that DriveInfo cannot parse or access becomes Unknown, so these three
                // exception types never escape the lookup.
                try { return new DriveInfo(path).DriveType; }
                catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
                {
                    return DriveType.Unknown;
                }
            },
            File.GetAttributes);
    }

    internal static string? ResolveFromCandidates(
        string libraryFileName,
        string? explicitEnvPath,
        string appBaseDirectory,
        string dataDirectory,
        Func<string, DriveType> driveType,
        Func<string, FileAttributes> attributes)
    {
        // A rejected name aborts the whole search, explicit path included, so the name can only
        // ever add one final segment to each candidate.
        if (!IsSimpleFileName(libraryFileName))
        {
            return null;
        }

        // A non-blank explicit path wins outright: its validation result is returned even when
        // null, and no folder candidate is tried.
        if (!string.IsNullOrWhiteSpace(explicitEnvPath))
        {
            return ValidateCandidate(explicitEnvPath, driveType, attributes);
        }

        // Candidates are tried in order and the first valid one is returned; if none passes, the
        // result is null.
        foreach (var candidate in EnumerateCandidates(libraryFileName, appBaseDirectory, dataDirectory))
        {
            var valid = ValidateCandidate(candidate, driveType, attributes);
            if (valid is not null)
            {
                return valid;
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily yields up to three paths, two under the application base and one under the data
    /// directory; a blank directory drops its candidates, e.g. only an app base gives two paths.
    /// </summary>
    internal static IEnumerable<string> EnumerateCandidates(string libraryFileName, string appBaseDirectory, string dataDirectory)
    {
        if (!string.IsNullOrWhiteSpace(appBaseDirectory))
        {
            yield return Path.Combine(appBaseDirectory, Resources.Messages.aPP(), libraryFileName);
            yield return Path.Combine(appBaseDirectory, Resources.Messages.aPP(), Resources.Messages.bHv(), libraryFileName);
        }

        if (!string.IsNullOrWhiteSpace(dataDirectory))
        {
            yield return Path.Combine(dataDirectory, Resources.Messages.aQk(), libraryFileName);
        }
    }

    /// <summary>
    /// Returns false instead of throwing when an exported symbol cannot be
    /// found or bound to the requested delegate type.
    /// </summary>
    public static bool TryGetExport<TDelegate>(IntPtr library, string exportName, out TDelegate? function)
        where TDelegate : Delegate
    {
        // Set first so every false return leaves the out value null.
        function = null;
        // A name with an embedded NUL is rejected, since native code would read it only up to that
        // character.
        if (library == IntPtr.Zero || string.IsNullOrEmpty(exportName) || exportName.IndexOf('\0') >= 0)
        {
            return false;
        }

        // A symbol that is found but has a zero address is treated as missing.
        if (!NativeLibrary.TryGetExport(library, exportName, out var address) || address == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // Binding throws one of the caught exceptions when TDelegate cannot be marshalled, for
            // example a generic delegate type.
            function = Marshal.GetDelegateForFunctionPointer<TDelegate>(address);
            return true;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or MarshalDirectiveException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only one non-blank path segment: no forward or back slash, none of the platform's
    /// invalid file-name characters, and neither of the two Resources.Messages values.
    /// </summary>
    private static bool IsSimpleFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) ||
            fileName == Resources.Messages.al() ||
            fileName == Resources.Messages.aM())
        {
            return false;
        }

        if (fileName.IndexOf('/') >= 0 || fileName.IndexOf('\\') >= 0)
        {
            return false;
        }

        return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
