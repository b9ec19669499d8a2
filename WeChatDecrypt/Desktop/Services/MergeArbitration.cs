using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Tuning values for merge arbitration; bad values are only caught when Validate runs.
/// </summary>
public sealed record MergeArbitrationOptions
{
    public MergeAutoTier AutoTier { get; init; }
    public double AutoThreshold { get; init; } = 0.9;
    public double PendingThreshold { get; init; } = 0.4;
    public int MinimumPeerEvidence { get; init; } = 20;
    public int MinimumServerIdEvidence { get; init; } = 50;
    public int MaximumSources { get; init; } = 8;

    internal void Validate()
    {
        // Together the checks force 0 <= PendingThreshold <= AutoThreshold <= 1. For example,
        // PendingThreshold 0.5 with AutoThreshold 0.4 throws, while the defaults 0.4 and 0.9 pass.
        // MaximumSources must be at least 2, and AutoTier must be a named enum member, so an
        // integer cast outside it is rejected.
        if (!Enum.IsDefined(AutoTier) ||
            !double.IsFinite(AutoThreshold) ||
            !double.IsFinite(PendingThreshold) ||
            PendingThreshold < 0 ||
            AutoThreshold > 1 ||
            PendingThreshold > AutoThreshold ||
            MinimumPeerEvidence < 1 ||
            MinimumServerIdEvidence < 1 ||
            MaximumSources < 2)
        {
            // One ArgumentException covers every failed check, so the message doesn't say which
            // value was wrong.
            throw new ArgumentException("The merge arbitration thresholds or limits are invalid.");
        }
    }
}

public sealed record MergePairAssessment(
    string SourceIdA,
    string SourceIdB,
    string IdentityDigestA,
    string IdentityDigestB,
    MergePairKind Kind,
    string ReasonCode,
    double? Score,
    long Magnitude,
    int PeerCountA,
    int PeerCountB,
    IReadOnlyList<string> BlockedBy);

public sealed record MergeGroupingProposal(
    IReadOnlyList<IReadOnlyList<string>> Groups,
    IReadOnlyList<MergePairAssessment> Pairs,
    IReadOnlyList<MergeBlockedJoin> BlockedJoins,
    bool RequiresRegistryReview);

public sealed record MergeBlockedJoin(
    string SourceIdA,
    string SourceIdB,
    string ReasonCode,
    string VetoSourceIdA,
    string VetoSourceIdB);
