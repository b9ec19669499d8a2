/*
 * Carries the outcome of writing a carved encrypted database: status, rejection code, output path,
 * hash, pages and bytes.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed record SqlCipherCarveMaterializeResult(
    SqlCipherCarveMaterializeStatus Status,
    SqlCipherCarveMaterializeRejectionCode RejectionCode,
    string? OutputPath,
    string? Sha256,
    int PagesWritten,
    long BytesWritten)
{
    /// <summary>
    /// A rejection carries no path or hash, and its counts are zero.
    /// </summary>
    public static SqlCipherCarveMaterializeResult Reject(SqlCipherCarveMaterializeRejectionCode code)
        => new(SqlCipherCarveMaterializeStatus.Rejected, code, null, null, 0, 0);
}
