/*
 * Collects carved message candidates and rejected fragments, each added through an internal method
 * that appends to its list and bumps the matching tally: per source area for candidates, per
 * reason string for rejections. The totals are read straight from the list sizes, so they always
 * match the lists.
 */
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed record CarvedMessageCandidate
{
    public required RecoveredRecord Provenance { get; init; }
    public MessageCarveSource Source { get; init; }
    public int OffsetInPage { get; init; }
    public int? WalSlotNumber { get; init; }
    public bool HasOverflow { get; init; }
    public long? LocalId { get; init; }
    public long? ServerId { get; init; }
    public long? LocalTypeRaw { get; init; }
    public long? CreateTime { get; init; }
    public bool? IsSender { get; init; }
    public long? RealSenderId { get; init; }
    public string? ContentText { get; init; }
    public string? ContentSha256 { get; init; }
}

public sealed record MessageCarveRejection
{
    public required string SourceFile { get; init; }
    public long? PageNumber { get; init; }
    public MessageCarveSource? Source { get; init; }
    public int? OffsetInPage { get; init; }
    public required string Reason { get; init; }
    public string? Detail { get; init; }
}

public sealed class MessageCarveReport
{
    /// <summary>
    /// Keys compare ordinally, so reasons that differ only in letter case are counted separately.
    /// </summary>
    private readonly Dictionary<string, int> rejectedByReason = new(StringComparer.Ordinal);

    public int PagesScanned { get; internal set; }
    public int PagesRejected { get; internal set; }
    public List<CarvedMessageCandidate> Candidates { get; } = [];
    public List<MessageCarveRejection> Rejections { get; } = [];
    public int LiveCellCandidateCount { get; internal set; }
    public int FreeblockCandidateCount { get; internal set; }
    public int UnallocatedCandidateCount { get; internal set; }
    /// <summary>
    /// Returns a read-only view of the same dictionary rather than a copy, so it reflects
    /// rejections added later.
    /// </summary>
    public IReadOnlyDictionary<string, int> RejectedByReason => rejectedByReason;
    public int TotalCandidates => Candidates.Count;
    public int TotalRejections => Rejections.Count;

    internal void AddCandidate(CarvedMessageCandidate candidate)
    {
        Candidates.Add(candidate);
        // A Source other than these three is still kept in Candidates but counted in no area, so
        // TotalCandidates can exceed the sum of the three counts.
        switch (candidate.Source)
        {
            case MessageCarveSource.LiveCell:
                LiveCellCandidateCount++;
                break;
            case MessageCarveSource.Freeblock:
                FreeblockCandidateCount++;
                break;
            case MessageCarveSource.Unallocated:
                UnallocatedCandidateCount++;
                break;
        }
    }

    internal void AddRejection(MessageCarveRejection rejection)
    {
        Rejections.Add(rejection);
        // For a reason not yet seen, the count stays at zero, so its first rejection stores 1.
        rejectedByReason.TryGetValue(rejection.Reason, out var rejectionCount);
        rejectedByReason[rejection.Reason] = rejectionCount + 1;
    }
}
