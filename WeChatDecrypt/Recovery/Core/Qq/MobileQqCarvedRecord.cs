/*
 * Describes one deleted row carved from a database page, located by page number and offset within
 * the page, with its column values, a preview and a record hash.
 */
using System.Collections.Generic;
using WeChatDecrypt.Recovery.Core.GenericSqlite;

namespace WeChatDecrypt.Recovery.Core.Qq;

public sealed record MobileQqCarvedRecord
{
    public required string SourceDatabasePath { get; init; }
    public required MobileQqPlatform Platform { get; init; }
    public required string TableName { get; init; }
    public int PageNumber { get; init; }
    public int OffsetInPage { get; init; }
    public long? RowId { get; init; }
    public int ColumnCount { get; init; }
    public string? Preview { get; init; }
    public required string RecordSha256 { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two records with identical values in
    /// separate lists are unequal.
    /// </summary>
    public required IReadOnlyList<SqliteDeletedColumnValue> Values { get; init; }
    public MobileQqRecordSource Source => MobileQqRecordSource.Carved;
    public string SourceKind => MobileQqContainerKind.CarvedSqlitePayload;
}
