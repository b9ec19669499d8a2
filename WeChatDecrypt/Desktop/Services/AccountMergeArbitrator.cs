/*
 * Groups recovered account sources by assessing every pair, then joining linked pairs into
 * components in a fixed order. A join is refused if it would put a separated pair into one group
 * or go over the size cap. ProposeGroups sorts sources by ordinal ID, scores each unordered pair
 * with EvaluateNormalized against a cloned registry snapshot, and then walks the Linked pairs.
 * Each refused join is recorded, with the separated pair that caused it when there is one.
 * Evaluate runs the same single-pair check after putting the two sources in order. A
 * corruption-recovery marker on the snapshot makes every pair Suspended and flags the proposal as
 * needing recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Deterministically chains recovered identities into conflict-free multi-source approval groups.
/// Every strong-link blocker is carried forward instead of being silently discarded.
/// </summary>
public static class AccountMergeArbitrator
{
    public static MergeGroupingProposal ProposeGroups(
        IEnumerable<MergeSourceEvidence> sources,
        RegistrySnapshot registry,
        MergeArbitrationOptions options)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        // The null check runs first and short-circuits, so reading SourceId never sees a null;
        // unique IDs are required because both dictionaries below are keyed by SourceId.
        var sortedSources = sources.ToArray();
        if (sortedSources.Any(static source => source is null) ||
            sortedSources.Select(static source => source.SourceId).Distinct(StringComparer.Ordinal).Count() != sortedSources.Length)
        {
            throw new ArgumentException("Merge sources must be non-null and have unique IDs.");
        }
        // Sorting makes leftIndex < rightIndex imply SourceIdA < SourceIdB, which is the key shape
        // rebuilt when looking up pairs, and makes the result independent of input order.
        Array.Sort(sortedSources, static (left, right) => StringComparer.Ordinal.Compare(left.SourceId, right.SourceId));

        var normalizedRegistry = LogicalAccountRegistry.CloneSnapshot(registry);
        var assessments = new List<MergePairAssessment>();
        var assessmentsByPair = new Dictionary<(string A, string B), MergePairAssessment>();
        // Each source starts in its own one-element list, and members of a component share one
        // list instance, so reference identity tells whether two sources are already grouped.
        var componentsBySource = sortedSources.ToDictionary(static source => source.SourceId, static source => new List<string> { source.SourceId }, StringComparer.Ordinal);

        for (var leftIndex = 0; leftIndex < sortedSources.Length; leftIndex++)
        {
            for (var rightIndex = leftIndex + 1; rightIndex < sortedSources.Length; rightIndex++)
            {
                var assessment = EvaluateNormalized(sortedSources[leftIndex], sortedSources[rightIndex], normalizedRegistry, options);
                assessments.Add(assessment);
                assessmentsByPair.Add((assessment.SourceIdA, assessment.SourceIdB), assessment);
            }
        }

        var blockedJoins = new List<MergeBlockedJoin>();
        // Earlier joins win, so order matters: reason cp() first, then cQ(), then all others, then
        // the smaller and larger identity digest, then the source IDs.
        foreach (var assessment in assessments
            .Where(static candidate => candidate.Kind == MergePairKind.Linked)
            .OrderBy(static candidate => candidate.ReasonCode == Localization.UiStrings.cp() ? 0 : candidate.ReasonCode == Localization.UiStrings.cQ() ? 1 : 2)
            .ThenBy(static candidate => StringComparer.Ordinal.Compare(candidate.IdentityDigestA, candidate.IdentityDigestB) > 0 ? candidate.IdentityDigestB : candidate.IdentityDigestA, StringComparer.Ordinal)
            .ThenBy(static candidate => StringComparer.Ordinal.Compare(candidate.IdentityDigestA, candidate.IdentityDigestB) > 0 ? candidate.IdentityDigestA : candidate.IdentityDigestB, StringComparer.Ordinal)
            .ThenBy(static candidate => candidate.SourceIdA, StringComparer.Ordinal)
            .ThenBy(static candidate => candidate.SourceIdB, StringComparer.Ordinal))
        {
            var leftComponent = componentsBySource[assessment.SourceIdA];
            var rightComponent = componentsBySource[assessment.SourceIdB];
            // Both sources may already share a component through an earlier join, and then nothing
            // remains to do.
            if (ReferenceEquals(leftComponent, rightComponent))
            {
                continue;
            }

            // Every cross pair between the two components is checked, not just the linked pair.
            // For example, with components {A,B} and {C} and A–C separated, the linked B–C join is
            // blocked and cites A and C.
            MergePairAssessment? separationBlocker = null;
            foreach (var left in leftComponent)
            {
                foreach (var right in rightComponent)
                {
                    var key = StringComparer.Ordinal.Compare(left, right) < 0 ? (left, right) : (right, left);
                    var pair = assessmentsByPair[key];
                    if (pair.Kind == MergePairKind.Separated && separationBlocker is null)
                    {
                        // Only the first separated pair met in member order is kept as the cited
                        // blocker.
                        separationBlocker = pair;
                    }
                }
            }

            if (separationBlocker is not null)
            {
                blockedJoins.Add(new MergeBlockedJoin(assessment.SourceIdA, assessment.SourceIdB, Localization.UiStrings.cK(), separationBlocker.SourceIdA, separationBlocker.SourceIdB));
            }
            else if (leftComponent.Count + rightComponent.Count > options.MaximumSources)
            {
                blockedJoins.Add(new MergeBlockedJoin(assessment.SourceIdA, assessment.SourceIdB, Localization.UiStrings.ck(), null, null));
            }
            else
            {
                // Sorting the merged list keeps group[0] as its smallest ID, which orders the
                // final groups.
                var merged = leftComponent.Concat(rightComponent).OrderBy(static id => id, StringComparer.Ordinal).ToList();
                foreach (var sourceId in merged)
                {
                    // Every member is pointed at the new shared list so later reference checks see
                    // the whole component.
                    componentsBySource[sourceId] = merged;
                }
            }
        }

        // Distinct compares the lists by reference, so each shared component appears once;
        // unjoined sources come out as single-element groups.
        var groups = componentsBySource.Values.Distinct().OrderBy(static group => group[0], StringComparer.Ordinal).Select(static group => (IReadOnlyList<string>)Array.AsReadOnly(group.ToArray())).ToArray();
        var recoveryRequired = normalizedRegistry.CorruptionRecoveredFrom is not null;
        return new MergeGroupingProposal(Array.AsReadOnly(groups), assessments.AsReadOnly(), blockedJoins.AsReadOnly(), recoveryRequired);
    }

    public static MergePairAssessment Evaluate(
        MergeSourceEvidence a,
        MergeSourceEvidence b,
        RegistrySnapshot registry,
        MergeArbitrationOptions options)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // Swapping puts the smaller ID in a, matching the pair shape ProposeGroups produces; the
        // equal-ID check runs after the swap.
        if (StringComparer.Ordinal.Compare(a.SourceId, b.SourceId) > 0)
        {
            (a, b) = (b, a);
        }
        if (a.SourceId == b.SourceId)
        {
            throw new ArgumentException("A pair assessment needs two different sources.");
        }

        var normalizedRegistry = LogicalAccountRegistry.CloneSnapshot(registry);
        return EvaluateNormalized(a, b, normalizedRegistry, options);
    }

    private static MergePairAssessment EvaluateNormalized(
        MergeSourceEvidence a,
        MergeSourceEvidence b,
        RegistrySnapshot registry,
        MergeArbitrationOptions options)
    {
        // A recovered-from-corruption snapshot suspends every pair before any decision or evidence
        // is looked at.
        if (registry.CorruptionRecoveredFrom is not null)
        {
            return Assessment(MergePairKind.Suspended, Localization.UiStrings.cm(), null, 0, Array.Empty<string>());
        }

        // Separation rules come before any link rule: a recorded Separated verdict, confirmed
        // owners in one namespace with different values, or one source's WeChatId owner listed
        // among the other's peers.
        var decisions = LogicalAccountRegistry.FindMatchingDecisions(registry, a.SourceId, b.SourceId, a.IdentityDigest, b.IdentityDigest);
        if (decisions.Any(static decision => decision.Verdict == MergeVerdict.Separated))
        {
            return Assessment(MergePairKind.Separated, Localization.UiStrings.cN(), null, 0, Array.Empty<string>());
        }
        if (a.Owner.Evidence == OwnerEvidence.Confirmed && b.Owner.Evidence == OwnerEvidence.Confirmed
            && a.Owner.Namespace == b.Owner.Namespace && a.Owner.Value != b.Owner.Value)
        {
            return Assessment(MergePairKind.Separated, Localization.UiStrings.cn(), null, 0, Array.Empty<string>());
        }
        if (b.Owner.Namespace == OwnerNamespace.WeChatId && a.Peers.Contains(b.Owner.Value)
            || a.Owner.Namespace == OwnerNamespace.WeChatId && b.Peers.Contains(a.Owner.Value))
        {
            return Assessment(MergePairKind.Separated, Localization.UiStrings.cO(), null, 0, Array.Empty<string>());
        }

        // Only a user-made Linked decision counts here; it overrides evidence scoring but not the
        // separation rules above.
        var userLinked = decisions.Any(static decision => decision.DecidedBy == MergeDecidedBy.User && decision.Verdict == MergeVerdict.Linked);

        // An unavailable source is never linked; the reason only shows whether a user link exists.
        if (!a.Available || !b.Available)
        {
            return Assessment(MergePairKind.Independent, userLinked ? Localization.UiStrings.cP() : Localization.UiStrings.co(), null, 0, Array.Empty<string>());
        }
        if (userLinked)
        {
            return Assessment(MergePairKind.Linked, Localization.UiStrings.cp(), null, 0, Array.Empty<string>());
        }
        if (a.Owner.IsStrongMatch(b.Owner))
        {
            return Assessment(MergePairKind.Linked, Localization.UiStrings.cQ(), null, 0, Array.Empty<string>());
        }

        // The smaller peer set is the base. For example, 10 and 4 peers with MinimumPeerEvidence 5
        // give 4 < 5, so the pair is Independent.
        var comparablePeerCount = Math.Min(a.Peers.Count, b.Peers.Count);
        if (comparablePeerCount < options.MinimumPeerEvidence)
        {
            return Assessment(MergePairKind.Independent, Localization.UiStrings.cq(), null, 0, Array.Empty<string>());
        }

        var sharedPeerCount = a.Peers.Count(b.Peers.Contains);
        // Confidence is shared peers over the smaller count: 3 shared of 4 gives 0.75.
        var confidence = (double)sharedPeerCount / comparablePeerCount;
        var sharedServerIds = a.SingleChatServerIds.LongCount(b.SingleChatServerIds.Contains);
        // Shared single-chat server IDs are a separate gate, and both it and the peer threshold
        // must pass before blockers are weighed.
        if (sharedServerIds < options.MinimumServerIdEvidence)
        {
            return Assessment(MergePairKind.Independent, Localization.UiStrings.cR(), confidence, sharedServerIds, Array.Empty<string>());
        }
        if (confidence < options.PendingThreshold)
        {
            return Assessment(MergePairKind.Independent, Localization.UiStrings.cr(), confidence, sharedServerIds, Array.Empty<string>());
        }

        // Blockers do not reject the pair; they only stop an automatic link and travel with the
        // Pending result.
        var blockers = new List<string>();
        if (a.Channel == MemberChannel.Awb || b.Channel == MemberChannel.Awb)
        {
            blockers.Add(Localization.UiStrings.cS());
        }
        if (options.AutoTier == MergeAutoTier.Inferred)
        {
            blockers.Add(Localization.UiStrings.cs());
        }
        // For example, AutoThreshold 0.9 and confidence 0.95 still yield Pending if either side
        // uses the Awb channel.
        if (confidence >= options.AutoThreshold && blockers.Count == 0)
        {
            return Assessment(MergePairKind.Linked, Localization.UiStrings.cT(), confidence, sharedServerIds, Array.Empty<string>());
        }
        return Assessment(MergePairKind.Pending, Localization.UiStrings.ct(), confidence, sharedServerIds, blockers.ToArray());

        // The local function captures a and b, so every result, early returns included, carries
        // the ordered IDs, both digests and both peer counts.
        MergePairAssessment Assessment(
            MergePairKind kind,
            string reason,
            double? confidence = null,
            long sharedServerIds = 0,
            string[]? blockers = null)
        {
            return new MergePairAssessment(
                a.SourceId,
                b.SourceId,
                a.IdentityDigest,
                b.IdentityDigest,
                kind,
                reason,
                confidence,
                sharedServerIds,
                a.Peers.Count,
                b.Peers.Count,
                Array.AsReadOnly(blockers ?? Array.Empty<string>()));
        }
    }
}
