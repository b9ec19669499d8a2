/*
 * Collects everything a Douyin backup recovery run produced: the detected layout, each prepared
 * database, per-database scan reports, journal scans, merged candidates with duplicate counts,
 * semantic account results, a budget-truncation flag and notes.
 */
using WeChatDecrypt.Recovery.Core.GenericSqlite;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>Result of a Douyin backup recovery run.</summary>
public sealed record DouyinBackupRecoveryReport
{
    public required string BackupRoot { get; init; }
    public required DouyinBackupLayout Layout { get; init; }
    public required IReadOnlyList<SqliteShardPreparation> Databases { get; init; }
    public required IReadOnlyList<SqliteDeletedRecordReport> Scans { get; init; }
    public IReadOnlyList<DouyinJournalScan> JournalScans { get; init; } = [];

    public required IReadOnlyList<SqliteDeletedRecordCandidate> Candidates { get; init; }

    public int CrossDatabaseDuplicateCount { get; init; }
    public int IntraDatabaseDuplicateCount { get; init; }
    public IReadOnlyList<DouyinAccountResult> SemanticAccounts { get; init; } = [];
    public bool TruncatedByBudget { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }
    /// <summary>
    /// Computed on each access from the scan list.
    /// </summary>
    public int ScannedDatabaseCount => Scans.Count;
    /// <summary>
    /// Counts prepared databases whose HasPlaintext is false, evaluated on each access.
    /// </summary>
    public int SkippedDatabaseCount => Databases.Count(database => !database.HasPlaintext);
}
