/*
 * Immutable result records: column values nest inside a recovered record candidate, and candidates
 * nest inside a per-file report alongside scan counts. Every member is init-only, so each result
 * is fully built in its object initializer and stays fixed afterwards, and the compiler rejects
 * any initializer that omits a required member.
 */
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Recovery.Core.GenericSqlite;

/// <summary>
/// A column value recovered from a deleted record.
/// </summary>
public sealed record SqliteDeletedColumnValue
{
    /// <summary>
    /// Holds the SQLite record serial type as read, kept as a long like the record format's
    /// varints.
    /// </summary>
    public required long SerialType { get; init; }

    public required string Kind { get; init; }

    public long? Integer { get; init; }

    public double? Real { get; init; }

    public string? Text { get; init; }

    public int ByteLength { get; init; }
}

/// <summary>
/// One record recovered from a deleted region of a database page.
/// </summary>
public sealed record SqliteDeletedRecordCandidate
{
    public required string SourcePath { get; init; }

    public required string TableName { get; init; }

    public required MessageCarveSource Source { get; init; }

    public int PageNumber { get; init; }

    public int OffsetInPage { get; init; }

    public long? RowId { get; init; }

    public int ColumnCount { get; init; }

    /// <summary>
    /// Required, so a candidate always carries a list, which may still be empty.
    /// </summary>
    public required IReadOnlyList<SqliteDeletedColumnValue> Values { get; init; }

    public required string RecordSha256 { get; init; }

    public int RecordByteLength { get; init; }

    public string? Preview { get; init; }
}

public sealed record SqliteDeletedRecordReport
{
    public required string SourcePath { get; init; }

    public int PageSize { get; init; }

    public int TotalPages { get; init; }

    public int TableCount { get; init; }

    public int PagesScanned { get; init; }

    public int PagesRejected { get; init; }

    public required IReadOnlyList<SqliteDeletedRecordCandidate> Candidates { get; init; }

    public int DuplicateCount { get; init; }

    public bool TruncatedByBudget { get; init; }

    public string? FailureReason { get; init; }

    /// <summary>
    /// Computed on each read rather than stored, so any non-null FailureReason marks the report as
    /// failed.
    /// </summary>
    public bool Succeeded => FailureReason is null;
}
