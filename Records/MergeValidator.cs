/*
 * Validates a merge pair, then passes it to AccountMergeArbitrator.Evaluate with a shared empty
 * registry and default options. Both sources must be available, and their identity digests must
 * match the caller's digest map. Members of multi-member registry accounts need non-blank digests
 * in that map. Any failure throws ArgumentException.
 */
namespace Records;

internal static class MergeValidator
{
    /// <summary>
    /// Empty snapshot, built once and reused by every call, with no accounts, decisions or pending
    /// pairs and null as its last value.
    /// </summary>
    private static readonly WeChatDecrypt.Desktop.Services.RegistrySnapshot EmptyRegistry = new(
        Array.Empty<WeChatDecrypt.Desktop.Services.LogicalAccountEntry>(),
        Array.Empty<WeChatDecrypt.Desktop.Services.MergeDecision>(),
        Array.Empty<WeChatDecrypt.Desktop.Services.PendingPairEntry>(),
        null);

    internal static WeChatDecrypt.Desktop.Services.MergePairAssessment EvaluateMergePair(
        WeChatDecrypt.Desktop.Services.RegistrySnapshot registry,
        WeChatDecrypt.Desktop.Services.MergeSourceEvidence left,
        WeChatDecrypt.Desktop.Services.MergeSourceEvidence right,
        IReadOnlyDictionary<string, string> digests)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        if (!left.Available || !right.Available)
        {
            throw new ArgumentException("unavailable pair evidence");
        }

        foreach (var source in new[] { left, right })
        {
            // A null map fails here as a mismatch. The comparison ignores case, so "AB12" matches
            // "ab12".
            if (digests is null
                || !digests.TryGetValue(source.SourceId, out var computed)
                || !string.Equals(computed, source.IdentityDigest, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("caller-owned source digest mismatch");
            }
        }

        // Only accounts with two or more members are checked, and only for a non-blank digest, not
        // for a match.
        foreach (var member in registry.LogicalAccounts
            .Where(static account => account.Members.Count > 1)
            .SelectMany(static account => account.Members))
        {
            if (digests is null
                || !digests.TryGetValue(member.SourceId, out var computed)
                || string.IsNullOrWhiteSpace(computed))
            {
                throw new ArgumentException("caller-owned source digest missing");
            }
        }

        return WeChatDecrypt.Desktop.Services.AccountMergeArbitrator.Evaluate(
            left,
            right,
            EmptyRegistry,
            new WeChatDecrypt.Desktop.Services.MergeArbitrationOptions());
    }
}
