/*
 * Immutable records describe recovered versions of one message row, timelines that group those
 * versions, and snapshots of live rows, together with a summary report whose lists default to
 * empty arrays and can only be assigned from within this assembly through internal setters.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Both slot numbers are nullable, so a version may carry no known slot range.
/// </summary>
public sealed record WalRowVersion(
    long LocalId,
    int VersionIndex,
    int? EarliestWalSlotNumber,
    int? LatestWalSlotNumber,
    long? CreateTime,
    long? ServerId,
    long? LocalType,
    string? Text,
    string? ContentFingerprint,
    WalRowViewState ViewState,
    bool IsPreModificationOrRecall,
    WeChatDecrypt.Recovery.Core.Models.RecoveredRecord Provenance);

public sealed record WalRowTimeline(
    long LocalId,
    IReadOnlyList<WalRowVersion> Versions,
    bool HasModifiedOrRecalledPriorVersion,
    bool IsDeletedInFinalView,
    bool HasRowIdReuse);

public sealed record LiveMessageSnapshot(
    long LocalId,
    string ContentFingerprint,
    long? LocalType = null,
    long? CreateTime = null,
    string? Text = null);

public sealed class WalRowVersionHistoryReport
{
    public IReadOnlyList<WalRowTimeline> Timelines { get; internal set; } = Array.Empty<WalRowTimeline>();
    public IReadOnlyList<WalRowVersion> PreModificationOrRecallVersions { get; internal set; } = Array.Empty<WalRowVersion>();
    public IReadOnlyList<WalRowVersion> DeletedFinalVersions { get; internal set; } = Array.Empty<WalRowVersion>();
    /// <summary>
    /// These counts are set independently of the lists, so nothing here ties them to any list's
    /// length.
    /// </summary>
    public int TotalCandidatesConsumed { get; internal set; }
    public int DistinctLocalIds { get; internal set; }
}
