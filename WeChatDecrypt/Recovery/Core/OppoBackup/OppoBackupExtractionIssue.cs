namespace WeChatDecrypt.Recovery.Core.OppoBackup;

public enum OppoBackupExtractionIssue
{
    UnsupportedArchive,
    EncryptedArchive,
}
