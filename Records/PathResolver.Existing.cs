using System;
using System.IO;

namespace Records;

internal static partial class PathResolver
{
    /// <summary>
    /// The full path of an existing directory (not a link) on a drive that has a root, or null.
    /// </summary>
    internal static string? ResolveExistingPath(string path, Func<string, DriveType> driveType, Func<string, FileAttributes> attributes)
    {
        try
        {
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
            string? root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root) || driveType(root) is DriveType.NoRootDirectory or DriveType.Unknown)
            {
                return null;
            }
            FileAttributes found = attributes(full);
            return (found & FileAttributes.Directory) != 0 && (found & FileAttributes.ReparsePoint) == 0 ? full : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
