/*
 * Holds one part of a favorite as an immutable record, tied to its parent by FavoriteLocalId and
 * placed by Ordinal; text fields default to empty strings, while values that may be absent are
 * nullable.
 */
namespace WeChatDecrypt.Desktop.Models;

public sealed record FavoritePartRecord
{
    public long FavoriteLocalId { get; init; }
    public int Ordinal { get; init; }
    public string RawDataType { get; init; } = string.Empty;
    /// <summary>
    /// Nullable int kept beside the RawDataType text, so a missing value stays distinct from zero.
    /// </summary>
    public int? DataType { get; init; }
    public string DataId { get; init; } = string.Empty;
    public string DataSourceId { get; init; } = string.Empty;
    public string HtmlId { get; init; } = string.Empty;
    public string SubType { get; init; } = string.Empty;
    public string DataStatus { get; init; } = string.Empty;
    public string? Title { get; init; }
    public string? Description { get; init; }
    public string? Format { get; init; }
    public long? Duration { get; init; }
    public string FullMd5 { get; init; } = string.Empty;
    public string Head256Md5 { get; init; } = string.Empty;
    public long? FullSize { get; init; }
    public string CdnDataKey { get; init; } = string.Empty;
    public string CdnDataAddressHex { get; init; } = string.Empty;
    public string ThumbnailFullMd5 { get; init; } = string.Empty;
    public string ThumbnailHead256Md5 { get; init; } = string.Empty;
    public long? ThumbnailFullSize { get; init; }
    public string CdnThumbnailKey { get; init; } = string.Empty;
    public string CdnThumbnailAddressHex { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array rather than null; record equality compares this list by
    /// reference, not by its contents.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
