namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>
/// one module (folder) inside a HarmonyOS NEXT / HarmonyOS 6 native backup.
/// </summary>
public sealed record HarmonyNextBackupModuleInfo(
    string ModuleName,
    string RelativeDirectory,
    bool   IsEncrypted,
    long?  DataSizeBytes);
