namespace WeChatDecrypt.Recovery.Core.IosBackup;

public enum IosBackupMode
{
    Full,
    Incremental,
}
