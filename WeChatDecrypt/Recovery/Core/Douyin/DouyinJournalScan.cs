/*
 * Summary of one rollback journal scan, keeping the source, journal hash and size, header facts,
 * the page count and the residual entries, but no page bytes.
 */
namespace WeChatDecrypt.Recovery.Core.Douyin;

/// <summary>rollback journal 全量扫描结果摘要；不持久化页面字节，只保留可审计定位与校验值。</summary>
public sealed record DouyinJournalScan(
    string SourceDatabase,
    string JournalPath,
    string JournalSha256,
    long JournalBytes,
    string? RejectionReason,
    bool HeaderZeroed,
    int PageSize,
    int SectorSize,
    int RecoveredPageCount,
    IReadOnlyList<DouyinJournalResidual> Residuals)
{
    /// <summary>
    /// Copies the passed list, so later changes to the caller's list never reach this record.
    /// </summary>
    public IReadOnlyList<DouyinJournalResidual> Residuals { get; } = Array.AsReadOnly(Residuals.ToArray());
}
