namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

public enum TransferStallVerdict
{
    Healthy,
    StalledNoByteGrowth,
    SuspectedAntivirusQuarantine,
    DiskSpaceExhausted,
    BackupEncryptedPasswordRequired,
}
