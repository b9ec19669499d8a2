/*
 * Records summarising a scan of a mobile messaging app's databases: enums for each database's
 * detected format and for whether a record came from a live table or from carved pages, a
 * per-database status, and one live message row. The status keeps two source hashes and derives
 * SourceUnchanged by comparing them. Live messages fix their origin tags instead of taking them as
 * input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.Qq;

public enum MobileQqDatabaseKind
{
    PlaintextSqlite,
    LegacyQqMsgTableEncrypted,
    NtDbSqlcipher4,
    Unknown,
    IosQqDb,
    NtMsg,
    AndroidLegacyUinDb,
    AndroidSlowTable,
    Other
}

public enum MobileQqRecordSource
{
    Live,
    Carved,
    LiveSqliteRow = Live
}

public sealed record MobileQqDatabaseStatus
{
    public required string Path { get; init; }
    public required MobileQqPlatform Platform { get; init; }
    public required MobileQqDatabaseKind Kind { get; init; }
    public string? AccountId { get; init; }
    public bool IsCloneDomain { get; init; }
    public required DatabaseReadStatus Status { get; init; }
    public string? Diagnostic { get; init; }
    public required IReadOnlyList<string> MessageTables { get; init; }
    /// <summary>
    /// Unset counts stay zero, so zero can also mean never filled in.
    /// </summary>
    public int LiveRecordCount { get; init; }
    public int CarvedRecordCount { get; init; }
    public string? SourceSha256Before { get; init; }
    public string? SourceSha256After { get; init; }
    /// <summary>
    /// Ordinal comparison is case-sensitive, and two null hashes compare equal, so a status with no
    /// hashes reports true.
    /// </summary>
    public bool SourceUnchanged => string.Equals(SourceSha256Before, SourceSha256After, StringComparison.Ordinal);
}

public sealed record MobileQqLiveMessage
{
    public required string SourceDatabasePath { get; init; }
    public required MobileQqPlatform Platform { get; init; }
    public required string TableName { get; init; }
    public long? RowId { get; init; }
    public string? ConversationId { get; init; }
    public string? SenderId { get; init; }
    public long? Timestamp { get; init; }
    public bool TimestampNormalizedFromMilliseconds { get; init; }
    public string? TextSummary { get; init; }
    /// <summary>
    /// Computed properties have no backing field, so Source and SourceKind can't be set and are
    /// left out of record equality.
    /// </summary>
    public MobileQqRecordSource Source => MobileQqRecordSource.Live;
    public string SourceKind => MobileQqContainerKind.LiveSqliteRow;
    public required string RecordSha256 { get; init; }
}
