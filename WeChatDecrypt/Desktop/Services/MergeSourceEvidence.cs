using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>The advisory layer above <see cref="OwnerIdentity"/>.
/// <para><see cref="SourceId"/> is positional, assigned by the scan, validated against
/// blanks and control characters, and cannot change after construction.</para></summary>
public sealed class MergeSourceEvidence
{
    public MergeSourceEvidence(
        string sourceId, MemberChannel channel, OwnerIdentity owner,
        SourceContentSummary summary, bool available = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        // Control characters are rejected in addition to blank ids.
        if (sourceId.Any(char.IsControl))
            throw new ArgumentException("SourceId must not contain control characters.");
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(summary);
        // Rejects integer values cast to an enum that match no declared member.
        if (!Enum.IsDefined(channel) || !Enum.IsDefined(owner.Namespace) || !Enum.IsDefined(owner.Evidence))
            throw new ArgumentException(
                "Channel and owner enums must be current documented values.");

        SourceId = sourceId;
        Channel = channel;
        Owner = owner;
        Available = available;
        // The ordinal set collapses exact duplicates, and the blank check runs on the deduplicated
        // set.
        Peers = summary.Peers.ToFrozenSet(StringComparer.Ordinal);
        if (Peers.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Peers must be loaded text peers only.");
        // Ids of zero or less are dropped silently rather than rejected.
        SingleChatServerIds = summary.SingleChatServerIds.Where(static i => i > 0).ToFrozenSet();
        // Computed from the deduplicated, validated peer set, not from the raw summary.
        IdentityDigest = WeChatDecrypt.Recovery.Core.Models.IdentityDigest.Compute(owner, Peers);
    }

    public string SourceId { get; }
    public MemberChannel Channel { get; }
    public OwnerIdentity Owner { get; }
    public bool Available { get; }
    public IReadOnlySet<string> Peers { get; }
    public IReadOnlySet<long> SingleChatServerIds { get; }
    public string IdentityDigest { get; }
}
