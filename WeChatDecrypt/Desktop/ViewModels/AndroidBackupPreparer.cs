using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Prepares an Android WeChat backup file for the workspace: the backup's WeChat data is extracted
/// and decrypted with the device key (the IMEI; empty to try the keys the backup itself carries)
/// into the program's data root, as AndroidBackupAcquirer does for a staged Xiaomi payload.
/// </summary>
internal static class AndroidBackupPreparer
{
    public static async Task<AndroidWechatBackupPrepareResult> PrepareAsync(
        string backupPath,
        string accountId,
        string deviceKey,
        string dataRoot,
        string registryFilePath,
        IProgress<string>? status,
        IProgress<AndroidWechatBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        status?.Report(backupPath);
        return await AndroidWechatBackupRecoveryService.PrepareFromSourceAsync(
            backupPath,
            null,
            deviceKey,
            accountId,
            dataRoot,
            progress,
            cancellationToken);
    }
}
