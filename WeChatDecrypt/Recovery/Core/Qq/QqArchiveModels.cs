/*
 * Declares immutable records: a message row, a per-sender count, a statistics record that nests
 * those counts in TopSenders beside a count map keyed by message kind, and export options whose
 * init-only defaults mean a caller sets only what it changes.
 */
namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// One archive message row (MsgId, Timestamp, SenderId, SenderName, IsSelf, Kind, Content, media path and recovery details).
/// </summary>
public sealed record QqArchiveMessage(
    long MsgId,
    long Timestamp,
    string SenderId,
    string SenderName,
    bool IsSelf,
    QqMessageKind Kind,
    string? Content,
    string? MediaRelativePath,
    bool IsRecoveredDeleted,
    string? RecoveryProvenanceNote);

/// <summary>
/// Per-sender message count.
/// </summary>
public sealed record QqSenderStat(string SenderId, string SenderName, int MessageCount);

/// <summary>
/// Combined statistics object, kept as a single immutable record.
/// </summary>
public sealed record QqChatStatistics(
    int TotalMessages,
    long? EarliestTimestamp,
    long? LatestTimestamp,
    TimeSpan? Span,
    IReadOnlyList<QqSenderStat> TopSenders,
    IReadOnlyDictionary<QqMessageKind, int> KindCounts,
    IReadOnlyList<int> HourlyActivity,
    int RecoveredDeletedCount);

/// <summary>
/// Caller-tunable knobs for the chat export.
/// </summary>
public sealed record QqArchiveExportOptions
{
    /// <summary>
    /// Defaults to the fixed label "我" when a caller leaves it unset.
    /// </summary>
    public string SelfName { get; init; } = "我";

    /// <summary>
    /// On by default, so the card is included unless turned off.
    /// </summary>
    public bool IncludeStatisticsCard { get; init; } = true;

    /// <summary>
    /// On by default; a caller has to set it to false to turn it off.
    /// </summary>
    public bool ProtectCsvFormulas { get; init; } = true;

    /// <summary>
    /// Has no default, so it stays null unless a caller supplies a label.
    /// </summary>
    public string? GeneratedAtLabel { get; init; }
}
