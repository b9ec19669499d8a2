namespace WeChatDecrypt.Recovery.Core.OppoBackup;

public enum OppoLocalBackupLayoutKind
{
    Unknown,
    BakOnly,
    AndroidBakOnly,
    BakOnlyClone,
    Partitioned,
    ColorOsBackup,
    ColorOsBackupRestore,
    LogicalSlotArchiveFile,
    WeChatArchiveDirectory,
}
