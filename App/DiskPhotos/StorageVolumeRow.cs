/*
 * Wraps one storage volume as a selectable list row, turning its fields into display strings and
 * adding a two-way IsSelected flag.
 */
using System;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.DiskImages;

namespace App.DiskPhotos;

internal sealed class StorageVolumeRow : ViewModelBase
{
    private bool _isSelected;
    private readonly StorageVolumeInfo _volume;

    public StorageVolumeRow(StorageVolumeInfo info)
    {
        _volume = info;
    }

    public StorageVolumeInfo Volume => _volume;
    /// <summary>
    /// The system-drive check comes first, so a system drive never shows a kind label.
    /// </summary>
    public string DriveKindLabel => Volume.IsSystemDrive ? "C盘" : Volume.Kind switch
    {
        StorageDriveKind.Removable => "移动设备",
        StorageDriveKind.FixedInternal => "本地硬盘",
        StorageDriveKind.FixedExternal => "外接存储",
        _ => "驱动器",
    };

    public bool IsFixedDrive => Volume.Kind == StorageDriveKind.Removable;
    public bool IsSystemVolume => Volume.IsSystemDrive;
    public string VolumeId => Volume.VolumeId;
    public string RootPath => Volume.RootPath;
    public string DisplayName => Volume.DisplayName;
    public string TypeDescription => IsFixedDrive ? "可移动" : "固定磁盘";
    public string FileSystemName => Volume.FileSystem;
    public string FileSystemLabel => string.IsNullOrWhiteSpace(Volume.FileSystem) ? "文件系统" : Volume.FileSystem.ToUpperInvariant();
    public string TotalSizeText => FormatByteSize(Volume.TotalBytes);
    public string FreeSizeText => FormatByteSize(Volume.FreeBytes) + " 可用";
    public string CapacityText => TotalSizeText + " · " + FreeSizeText;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value, nameof(IsSelected));
    }

    internal static string FormatByteSize(long bytes)
    {
        // Zero or negative sizes show the unknown label rather than "0 B".
        if (bytes <= 0)
        {
            return "未知";
        }

        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        var size = (double)bytes;
        var unitIndex = 0;
        // Divides by 1024 until the size is below 1024 or the unit is PB; for example, 1,572,864
        // bytes becomes 1536 KB, then 1.5 MB, shown as "1.5 MB".
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // Byte-sized values print the exact integer with no decimal, and larger units print one
        // decimal place.
        return unitIndex == 0 ? $"{bytes} B" : $"{size:F1} {units[unitIndex]}";
    }
}
