namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>
/// summary of a HarmonyOS NEXT / HarmonyOS 6 native backup.
/// </summary>
public sealed record HarmonyNextBackupManifest(
    string                                       BackupRoot,
    bool                                         IsHarmonyNextBackup,
    bool                                         IsEncrypted,
    string                                       DeviceModel,
    string                                       BackupVersion,
    IReadOnlyList<HarmonyNextBackupModuleInfo> Modules)
{
    /// <summary>
    /// product model of the device.
    /// </summary>
    public string ProductModel { get; init; } = string.Empty;

    /// <summary>
    /// human-readable OS version.
    /// </summary>
    public string VersionName { get; init; } = string.Empty;
}
