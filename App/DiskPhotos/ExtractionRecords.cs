using Acceptance;
using App.Records;

namespace App.DiskPhotos;

/// <summary>
/// A view of the selection at one moment: the verified key, the state and selection revisions, the
/// session generation and the page-cache sequence. A commit goes ahead only while all still match.
/// </summary>
internal readonly record struct SessionTicket
{
    private readonly CloudRelayWeChatKeyResult fingerprint;
    private readonly long stateRevision;
    private readonly long selectionRevision;
    private readonly long generation;
    private readonly long sequence;

    internal SessionTicket(CloudRelayWeChatKeyResult fingerprint, long stateRevision, long selectionRevision, long generation, long sequence)
    {
        this.fingerprint = fingerprint;
        this.stateRevision = stateRevision;
        this.selectionRevision = selectionRevision;
        this.generation = generation;
        this.sequence = sequence;
    }

    internal CloudRelayWeChatKeyResult Fingerprint() => fingerprint;

    internal long StateRevision() => stateRevision;

    internal long SelectionRevision() => selectionRevision;

    internal long Generation() => generation;

    internal long Sequence() => sequence;
}

/// <summary>
/// One complete scan of the recycle bin, kept for the generation and key it was made with.
/// </summary>
internal sealed record Snapshot(
    PageLoadResult<AlbumItem> Entries,
    PageLoadResult<AlbumTrack> Photos,
    PageLoadResult<Album> Albums,
    CloudRelayWeChatKeyResult Owner,
    long Sequence);

/// <summary>
/// A preview loaded for one item, with the evidence of where it came from and the key it was loaded
/// under.
/// </summary>
internal sealed record PreviewRecord(LabelPair Item, OriginAcceptance Evidence, CloudRelayWeChatKeyResult Fingerprint);

/// <summary>
/// A finished export: the section that was exported, the step's result and the key it ran under.
/// </summary>
internal sealed record ExportRecord(Section Section, BatchRequest Result, CloudRelayWeChatKeyResult Fingerprint);
