namespace WeChatDecrypt.Recovery.Core.Acquisition.Harmony;

/// <summary>
/// Compact result of scanning a pulled HarmonyOS (鸿蒙) backup.
/// </summary>
public sealed record HarmonyRecoveryScanSummary(
    bool IsHarmonyBackup,
    bool HasManageJson,
    int ShardCount,
    int ScannedShardCount,
    int SuccessfulScanCount,
    int SkippedShardCount,
    int SessionTableCount,
    int CandidateCount,
    int CrossShardDuplicateCount,
    int IntraShardDuplicateCount);
