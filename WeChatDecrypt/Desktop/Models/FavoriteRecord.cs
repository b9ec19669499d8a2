/*
 * Holds one favorite row as an immutable record set through object initializers, with non-nullable
 * strings and lists defaulting to empty so readers never meet null there.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Normalized read-only view of a <c>fav</c> row. Raw XML and extension bytes remain inert data.
/// </summary>
public sealed record FavoriteRecord
{
    public long LocalId { get; init; }

    public long ServerId { get; init; }

    public int Type { get; init; }

    public long UpdateSequence { get; init; }

    public int Flag { get; init; }

    public long UpdateTime { get; init; }

    public int Version { get; init; }

    public string RawContentXml { get; init; } = string.Empty;

    public string RawExtensionBuffer { get; init; } = string.Empty;

    public string SourceId { get; init; } = string.Empty;

    public int SyncStatus { get; init; }

    public int UploadStatus { get; init; }

    public int UploadErrorCode { get; init; }

    public int TransferResourceStatus { get; init; }

    public int TransferResourceErrorCode { get; init; }

    public string FromUser { get; init; } = string.Empty;

    public long FromUserId { get; init; }

    public string RealChatName { get; init; } = string.Empty;

    public long RealChatNameId { get; init; }

    /// <summary>
    /// Unlike the other strings, Title and Description stay null when unset, so a missing value
    /// differs from an empty one.
    /// </summary>
    public string? Title { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Each record gets its own empty source record by default, so Source is non-null even when no
    /// source data was read.
    /// </summary>
    public FavoriteSourceRecord Source { get; init; } = new();

    /// <summary>
    /// Tag ids and names are separate lists, and nothing here requires them to match in length.
    /// </summary>
    public IReadOnlyList<long> XmlTagServerIds { get; init; } = Array.Empty<long>();

    public IReadOnlyList<string> XmlTagNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Record equality compares this list by reference, not by contents.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public string SourceDatabaseRole { get; init; } = string.Empty;

    public string SourceDatabasePath { get; init; } = string.Empty;

    public string SourceTable { get; init; } = string.Empty;

    public long SourceRowId { get; init; }
}
