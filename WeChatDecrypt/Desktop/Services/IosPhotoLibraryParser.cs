namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The iPhone photo library of an iTunes-style backup.
/// </summary>
public static partial class IosPhotoLibraryParser
{
    public const string BackupRootUnavailable = "backup_root_unavailable";

    /// <summary>
    /// Where a backup keeps the file with this file id: a folder named by the id's first two
    /// characters, then the id itself. A blank or too short id gives null.
    /// </summary>
    public static string? ResolveBackupPath(string backupRootDirectory, string? fileId)
    {
        if (string.IsNullOrWhiteSpace(backupRootDirectory) || string.IsNullOrWhiteSpace(fileId) || fileId.Length < 2
            || fileId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        return Path.Combine(backupRootDirectory, fileId[..2].ToLowerInvariant(), fileId.ToLowerInvariant());
    }
}
