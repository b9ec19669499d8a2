/*
 * Immutable record of a scored pair awaiting a verdict, holding its queue time in ticks, per-side
 * peer counts, blocker list and snooze state.
 */
namespace WeChatDecrypt.Desktop.Services;

public sealed record PendingPairEntry(
    string PairA,
    string PairB,
    string PairIdentityA,
    string PairIdentityB,
    double Score,
    long QueuedAtTicks,
    int PeerCountA,
    int PeerCountB,
    IReadOnlyList<string> BlockedBy,
    string? SnoozedUntil,
    int SnoozeCount);
