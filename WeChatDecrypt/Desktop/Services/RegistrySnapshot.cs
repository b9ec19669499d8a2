/*
 * Immutable bundle of logical accounts, merge decisions and pending pairs, plus an optional string
 * naming a corruption-recovery source.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record RegistrySnapshot(
    IReadOnlyList<LogicalAccountEntry> LogicalAccounts,
    IReadOnlyList<MergeDecision> Decisions,
    IReadOnlyList<PendingPairEntry> PendingPairs,
    string? CorruptionRecoveredFrom);
