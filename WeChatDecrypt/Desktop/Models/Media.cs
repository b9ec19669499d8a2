namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// One captured media file owned by a (userHash, localId) message row.
/// <see cref="OriginalPath"/> points at the best-quality copy, with
/// thumbnails and HD also tracked as siblings.
/// </summary>
public sealed class IosMediaEntry
{
    /// <summary>
    /// Only this assembly can set these values; outside code reads them only.
    /// </summary>
    public IosMediaKind Kind
    {
        get;
        internal set;
    }

    public string UserHash
    {
        get;
        internal set;
    } = string.Empty;

    public long LocalId
    {
        get;
        internal set;
    }

    /// <summary>Path to the best-quality copy we know of.</summary>
    public string OriginalPath
    {
        get;
        internal set;
    } = string.Empty;

    /// <summary>
    /// Null when no thumbnail copy is tracked. HdPath follows the same rule.
    /// </summary>
    public string? ThumbnailPath
    {
        get;
        internal set;
    }

    public string? HdPath
    {
        get;
        internal set;
    }
}

/// <summary>Counters for a single enrichment pass.</summary>
public sealed class IosMediaEnrichStats
{
    /// <summary>
    /// Counters for one pass; only code in this assembly increments them.
    /// </summary>
    public int ImagesLinked
    {
        get;
        internal set;
    }

    public int VideosLinked
    {
        get;
        internal set;
    }

    public int VoicesLinked
    {
        get;
        internal set;
    }

    public int FilesCopied
    {
        get;
        internal set;
    }
}
