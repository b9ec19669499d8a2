namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Bounded normalized view of the favorite source metadata without interpreting related message rows.
/// </summary>
public sealed record FavoriteSourceRecord
{
    public string RawSourceType { get; init; } = string.Empty;

    public string RawSourceIdAttribute { get; init; } = string.Empty;

    public string FromUser { get; init; } = string.Empty;

    public string ToUser { get; init; } = string.Empty;

    public string RealChatName { get; init; } = string.Empty;

    public string EditUser { get; init; } = string.Empty;

    public string AppId { get; init; } = string.Empty;

    /// <summary>
    /// Null means the value was absent, which stays distinct from zero.
    /// </summary>
    public long? MessageId { get; init; }

    public long? CreateTime { get; init; }

    /// <summary>
    /// Empty by default, unlike the other nullable members here; null appears only when set
    /// explicitly.
    /// </summary>
    public string? SourceIdElement { get; init; } = string.Empty;
}
