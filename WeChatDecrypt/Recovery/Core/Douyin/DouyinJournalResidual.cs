/*
 * One whole leaf-table record found in a rollback journal page: where it lies, its column count,
 * its best text and the SHA-256 of its payload.
 */
namespace WeChatDecrypt.Recovery.Core.Douyin;

public sealed record DouyinJournalResidual(
    string SourceDatabase,
    string JournalPath,
    string JournalSha256,
    int PageNumber,
    long PageFileOffset,
    long RowId,
    int ColumnCount,
    string Text,
    string PayloadSha256);
