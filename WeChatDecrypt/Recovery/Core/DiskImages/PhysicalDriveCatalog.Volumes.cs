/*
 * The volumes of this machine that the disk-photo screen offers as recovery sources.
 */
namespace WeChatDecrypt.Recovery.Core.DiskImages;

public enum StorageDriveKind
{
    Unknown = 0,
    Removable = 1,
    FixedInternal = 2,
    FixedExternal = 3
}

/// <summary>
/// One mounted volume. VolumeId is its raw device path (\\.\D:) where it has a drive letter, else
/// its root path.
/// </summary>
public sealed record StorageVolumeInfo(
    string VolumeId,
    string RootPath,
    string DisplayName,
    string FileSystem,
    StorageDriveKind Kind,
    bool IsSystemDrive,
    long TotalBytes,
    long FreeBytes);

public static partial class PhysicalDriveCatalog
{
    /// <summary>
    /// The ready fixed and removable volumes, in the order the system lists them.
    /// </summary>
    public static IReadOnlyList<StorageVolumeInfo> ListVolumes()
    {
        string? systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        var volumes = new List<StorageVolumeInfo>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
            {
                continue;
            }
            string root = drive.RootDirectory.FullName;
            bool hasLetter = root.Length >= 2 && root[1] == ':' && char.IsAsciiLetter(root[0]);
            string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? root : $"{drive.VolumeLabel} ({root.TrimEnd('\\')})";
            volumes.Add(new StorageVolumeInfo(
                hasLetter ? ToRawVolumePath(root) : root,
                root,
                label,
                drive.DriveFormat,
                drive.DriveType == DriveType.Removable ? StorageDriveKind.Removable : StorageDriveKind.FixedInternal,
                !string.IsNullOrEmpty(systemRoot) && string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase),
                drive.TotalSize,
                drive.AvailableFreeSpace));
        }
        return volumes;
    }
}
