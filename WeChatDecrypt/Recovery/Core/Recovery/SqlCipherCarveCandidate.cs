/*
 * A carve candidate: a page run starting at StartLcn, with its key label, salt and stop reason.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed record SqlCipherCarveCandidate(
    long StartLcn,
    int PageCount,
    long ByteLength,
    string KeyLabel,
    SqlCipherCarveStopReason StopReason,
    bool IsTruncated,
    string SaltHex);
