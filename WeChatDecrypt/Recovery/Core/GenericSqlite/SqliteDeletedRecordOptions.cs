/*
 * Budgets and filters of one SqliteDeletedRecordScanner run. A MaxPages or MaxRecords of zero or
 * less means no limit; the column range applies when a table's live rows disagree on a count.
 */
namespace WeChatDecrypt.Recovery.Core.GenericSqlite;

public sealed record SqliteDeletedRecordOptions
{
    public int MaxPages { get; init; } = 4096;

    public int MaxRecords { get; init; } = 2000;

    public int MinColumns { get; init; } = 2;

    public int MaxColumns { get; init; } = 32;

    public bool IncludeFreeblocks { get; init; } = true;

    public bool IncludeUnallocated { get; init; } = true;
}
