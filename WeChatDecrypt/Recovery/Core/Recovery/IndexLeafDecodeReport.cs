/*
 * Tallies one index-leaf decode run, with counters that only code inside the assembly can set and
 * a private evidence list whose size gives DeletedMetadata.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>Audit summary for one index-leaf decode run.</summary>
public sealed class IndexLeafDecodeReport
{
    private readonly List<DeletedIndexMetadataEvidence> evidence = new();

    public int PagesScanned { get; internal set; }
    public int PagesRejected { get; internal set; }

    public int CellsDecoded { get; internal set; }

    /// <summary>Number of cells currently stored as deleted-candidate metadata.</summary>
    public int DeletedMetadata => evidence.Count;

    public int LiveSkipped { get; internal set; }

    public int TruncatedOverflowCount { get; internal set; }

    /// <summary>
    /// Returns the live list itself rather than a copy, so callers that add or remove entries also
    /// change DeletedMetadata.
    /// </summary>
    public List<DeletedIndexMetadataEvidence> Evidence => evidence;
}
