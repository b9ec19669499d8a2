/*
 * Records an automatic Separated decision for a pair of sources as a registry operation. The
 * decision is recorded only when a fresh evaluation against the current registry and digests
 * reports separation with reason "diff_wxid" or "missing_wxid_identity". Apply checks that
 * assessment, checks the timestamp format and validates member digests. If an equivalent automatic
 * Separated decision is already present, it returns the registry unchanged. Otherwise it swaps
 * that pair's automatic Separated decisions for the new one in a new snapshot.
 */
using System.Globalization;
using System.Linq;
using Records;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Record an observed wxid identity separation as the live hard veto decision.
/// </summary>
public sealed record RecordLiveHardVetoOperation(
    MergeSourceEvidence SourceA,
    MergeSourceEvidence SourceB,
    string DecidedAt,
    IReadOnlyDictionary<string, string> DigestBySourceId) : RegistryOperation
{
    /// <summary>
    /// Exposes the caller-supplied digest map as this operation's source digests.
    /// </summary>
    internal override IReadOnlyDictionary<string, string> SourceDigests => DigestBySourceId;

    internal override RegistrySnapshot Apply(
        RegistrySnapshot registry,
        RegistryOperationIndex index)
    {
        var assessment = MergeValidator.EvaluateMergePair(
            registry,
            SourceA,
            SourceB,
            index.GetDigests(this));

        // Any other kind, or a separation for any other reason, throws.
        if (assessment.Kind != MergePairKind.Separated
            || assessment.ReasonCode is not ("diff_wxid" or "missing_wxid_identity"))
        {
            throw new InvalidOperationException(
                "Only a wxid identity mismatch or observed missing wxid side may become a live hard veto.");
        }

        // The parsed value is discarded; only the invariant round-trip format is enforced.
        if (!DateTimeOffset.TryParse(
                DecidedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out _))
        {
            throw new ArgumentException(
                "DecidedAt must be an invariant roundtrip timestamp.",
                nameof(DecidedAt));
        }

        // Pair ids and identity digests come from the assessment rather than directly from SourceA
        // and SourceB.
        var liveDecision = new MergeDecision(
            assessment.SourceIdA,
            assessment.SourceIdB,
            assessment.IdentityDigestA,
            assessment.IdentityDigestB,
            MergeVerdict.Separated,
            MergeDecidedBy.Auto,
            DecidedAt,
            assessment.ReasonCode);
        // Run before any existing decision is looked up or replaced.
        LogicalAccountRegistry.ValidateMemberDigests(registry, liveDecision, index.GetDigests(this));

        // Matches the pair only in the order the assessment gives it; manual decisions and other
        // verdicts for the pair are not matched.
        var existingDecision = registry.Decisions.FirstOrDefault(decision =>
            decision.PairA == assessment.SourceIdA
            && decision.PairB == assessment.SourceIdB
            && decision.DecidedBy == MergeDecidedBy.Auto
            && decision.Verdict == MergeVerdict.Separated);
        // Returning the same instance makes reapplying an identical veto a no-op.
        if (existingDecision is not null
            && existingDecision.Basis == liveDecision.Basis
            && existingDecision.PairIdentityA == liveDecision.PairIdentityA
            && existingDecision.PairIdentityB == liveDecision.PairIdentityB)
        {
            return registry;
        }

        // Removes every matching automatic Separated decision and appends the new one last; all
        // other decisions keep their order.
        var replacementDecisions = registry.Decisions
            .Where(decision => !(
                decision.PairA == assessment.SourceIdA
                && decision.PairB == assessment.SourceIdB
                && decision.DecidedBy == MergeDecidedBy.Auto
                && decision.Verdict == MergeVerdict.Separated))
            .Append(liveDecision)
            .ToArray();

        return registry with { Decisions = Array.AsReadOnly(replacementDecisions) };
    }
}
