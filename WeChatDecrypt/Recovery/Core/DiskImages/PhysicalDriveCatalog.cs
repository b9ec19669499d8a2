/*
 * Names of mounted volumes opened as devices (\\.\X:), and the rule that recovered files never go to
 * the volume being recovered. Listing the volumes of this machine is the screen's part.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages;

public static partial class PhysicalDriveCatalog
{
    private const string DevicePrefix = @"\\.\";

    public static bool IsCurrentProcessElevated() => Environment.IsPrivilegedProcess;

    /// <summary>True for a device path of one drive letter, such as \\.\D:.</summary>
    public static bool IsRawVolumePath(string? path) =>
        path is { Length: 6 } && path.StartsWith(DevicePrefix, StringComparison.Ordinal) && char.IsAsciiLetter(path[4]) && path[5] == ':';

    /// <summary>Turns D:, D:\ or \\.\D: into \\.\D:.</summary>
    public static string ToRawVolumePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (IsRawVolumePath(path)) return DevicePrefix + char.ToUpperInvariant(path[4]) + ":";
        string root = Path.GetPathRoot(path) ?? string.Empty;
        if (root.Length < 2 || root[1] != ':' || !char.IsAsciiLetter(root[0])) throw new ArgumentException(path, nameof(path));
        return DevicePrefix + char.ToUpperInvariant(root[0]) + ":";
    }

    /// <summary>
    /// True when the source is a raw volume and the output folder lies on that same volume, where
    /// every write could overwrite the deleted data being recovered. An image file is read only, so
    /// writing beside it is allowed.
    /// </summary>
    public static bool IsOutputOnSameVolume(string sourcePath, string outputDirectory)
    {
        if (!IsRawVolumePath(sourcePath)) return false;
        string root = Path.GetPathRoot(Path.GetFullPath(outputDirectory)) ?? string.Empty;
        return root.Length >= 2 && root[1] == ':' && char.ToUpperInvariant(root[0]) == char.ToUpperInvariant(sourcePath[4]);
    }
}
