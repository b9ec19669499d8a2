namespace WeChatDecrypt.Recovery.Core.Acquisition.Samsung;

public enum SamsungBackupResultState
{
    Unknown,
    Succeeded,
    Failed,
    Encrypted,
    Cancelled,
}
