/*
 * Pairs a cleanup status with the issue that goes with it.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed record class AndroidBackupCleanupResult(
    AndroidBackupCleanupStatus Status,
    AndroidBackupIssue Issue);
