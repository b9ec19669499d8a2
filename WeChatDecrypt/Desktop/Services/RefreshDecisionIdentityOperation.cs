/*
 * Re-evaluates a pair and overwrites PairIdentityA and PairIdentityB on every decision for that
 * pair with the current identity digests, whatever the verdict or decider. Other decisions are
 * copied through unchanged.
 */
using Records;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Refresh the record-level identity digests of every decision on a pair
/// from current read-only evidence.
/// </summary>
public sealed record RefreshDecisionIdentityOperation(
    MergeSourceEvidence SourceA,
    MergeSourceEvidence SourceB,
    IReadOnlyDictionary<string, string> DigestBySourceId) : RegistryOperation
{
    internal override IReadOnlyDictionary<string, string> SourceDigests => DigestBySourceId;

    internal override RegistrySnapshot Apply(
        RegistrySnapshot registry,
        RegistryOperationIndex index)
    {
        // Unlike the live veto operation, neither the assessment kind nor its reason code is
        // checked.
        var assessment = MergeValidator.EvaluateMergePair(
            registry,
            SourceA,
            SourceB,
            index.GetDigests(this));
        // A decision is refreshed only when both PairA and PairB match in the assessment's order.
        var refreshedDecisions = registry.Decisions
            .Select(decision =>
                decision.PairA != assessment.SourceIdA
                || decision.PairB != assessment.SourceIdB
                    ? decision
                    : decision with
                    {
                        PairIdentityA = assessment.IdentityDigestA,
                        PairIdentityB = assessment.IdentityDigestB,
                    })
            .ToArray();

        // A new snapshot is returned even when no decision matched.
        return registry with { Decisions = Array.AsReadOnly(refreshedDecisions) };
    }
}
