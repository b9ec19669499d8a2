/*
 * The checks that a native codec candidate must pass before it is loaded, and the load itself,
 * which is kept once per path for the whole process.
 */
using System.Runtime.InteropServices;

namespace WeChatDecrypt.Recovery.Core.Media;

public static partial class NativeCodecLoader
{
    /// <summary>
    /// A candidate must be an absolute path to an existing file on a fixed local drive, and neither
    /// a folder nor a reparse point; the full path is returned, anything else gives null.
    /// </summary>
    private static string? ValidateCandidate(string candidate, Func<string, DriveType> driveType, Func<string, FileAttributes> attributes)
    {
        try
        {
            if (!Path.IsPathFullyQualified(candidate))
            {
                return null;
            }

            string fullPath = Path.GetFullPath(candidate);
            if (driveType(fullPath) != DriveType.Fixed)
            {
                return null;
            }

            FileAttributes fileAttributes = attributes(fullPath);
            return (fileAttributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0 ? fullPath : null;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loads a validated library once; a failed load gives IntPtr.Zero and is not remembered.
    /// </summary>
    public static IntPtr TryLoad(string path)
    {
        lock (Sync)
        {
            if (Loaded.TryGetValue(path, out IntPtr existing))
            {
                return existing;
            }

            if (!NativeLibrary.TryLoad(path, out IntPtr handle) || handle == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            Loaded[path] = handle;
            return handle;
        }
    }
}
