/*
 * Immutable records carry a shard scan: options go in, each recovered message becomes a candidate
 * tied to its shard, page and offset, and the report gathers the candidates with page, live-cell
 * and duplicate counts.
 */
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public sealed record HarmonyShardScanOptions
{
    public int MaxPages { get; init; }

    public bool IncludeLiveCells { get; init; }
}

/// <summary>
/// Members not marked required keep their defaults, null or zero, when an initializer leaves them
/// out.
/// </summary>
public sealed record HarmonyDeletedMessageCandidate
{
    public required string ShardPath { get; init; }

    public required string Talker { get; init; }

    public required MessageCarveSource Source { get; init; }

    public int PageNumber { get; init; }

    public int OffsetInPage { get; init; }

    public long? CreateTime { get; init; }

    public bool? IsSender { get; init; }

    public string? Content { get; init; }

    public string? SenderWxid { get; init; }

    public string? ContentSha256 { get; init; }

    public long? LocalId { get; init; }
}

/// <summary>
/// Summary for a shard scan; Succeeded is derived from FailureReason.
/// </summary>
public sealed record HarmonyShardScanReport
{
    public required string ShardPath { get; init; }

    public int PageSize { get; init; }

    public int TotalPages { get; init; }

    public int SessionTableCount { get; init; }

    public int PagesScanned { get; init; }

    public int PagesRejected { get; init; }

    public required IReadOnlyList<HarmonyDeletedMessageCandidate> Candidates { get; init; }

    public int LiveCellCount { get; init; }

    public int DuplicateCount { get; init; }

    /// <summary>
    /// Counts keyed by rejection reason; being required, a report cannot be built without supplying
    /// this dictionary.
    /// </summary>
    public required IReadOnlyDictionary<string, int> RejectedByReason { get; init; }

    public string? FailureReason { get; init; }

    /// <summary>
    /// Computed on each read rather than stored, so setting FailureReason alone marks the report
    /// failed.
    /// </summary>
    public bool Succeeded => FailureReason is null;
}
