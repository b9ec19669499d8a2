/*
 * Holds the results of linking media evidence to messages of PC accounts. MediaMessageLink
 * describes a single link, and MediaMessageLinkResult carries the counts, keyed tallies and notes
 * for one run. All counters are plain settable properties, so nothing here keeps them consistent
 * with one another.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

public sealed class MediaMessageLink
{
    public string PcAccount { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string Confidence { get; set; } = string.Empty;
    public string Identity { get; set; } = string.Empty;
    public string Session { get; set; } = string.Empty;
    public long? Time { get; set; }
    public string Detail { get; set; } = string.Empty;
    public bool FillsPcGap { get; set; }
}

public sealed class MediaMessageLinkResult
{
    public bool Success { get; set; }
    public string? ErrorReason { get; set; }
    public int PcCacheCount { get; set; }
    public int TotalEvidence { get; set; }
    public int LinkedEvidence { get; set; }
    public int WeakLinkedEvidence { get; set; }
    public int LinkRecordCount { get; set; }
    public int PcGapFilledCount { get; set; }
    /// <summary>
    /// The tally dictionaries are created once with ordinal keys and are filled by callers.
    /// </summary>
    public Dictionary<string, int> LinkedByPcAccount { get; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, int> LinkedByCategory { get; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, int> LinkMethodCounts { get; }
        = new(StringComparer.Ordinal);
    public List<string> Notes { get; } = [];
}
