namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>Fixed names of a Huawei backup folder.</summary>
internal static class HuaweiBackupConstants
{
    /// <summary>Suffix of the encrypted copy of a file listed in Backup/files.sp.</summary>
    public const string EncryptedFileExtension = ".enc";
}
