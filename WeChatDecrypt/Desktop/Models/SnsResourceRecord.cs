/*
 * Immutable media item of a timeline post; its init-only properties are set once at creation, and
 * changes produce a copy through record with-expressions.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Structured media row of an SNS timeline post.
/// </summary>
public sealed record SnsResourceRecord
{
    /// <summary>
    /// These constants are candidate values for Kind and LocalBodyStatus, but both properties stay
    /// plain strings, so any other text is accepted too.
    /// </summary>
    public const string ImageKind = "image";
    public const string LocalBodyPendingDownloadStatus = "pendingDownload";

    public int Ordinal { get; init; }

    public string Kind { get; init; } = string.Empty;

    /// <summary>
    /// The nullable string properties default to empty, so null appears only when a creator assigns
    /// it explicitly.
    /// </summary>
    public string? MediaId { get; init; } = string.Empty;

    public int? MediaType { get; init; }

    public string? Url { get; init; } = string.Empty;

    public string? ThumbnailUrl { get; init; } = string.Empty;

    public string? LocalPath { get; init; } = string.Empty;

    public string? LocalThumbnailPath { get; init; } = string.Empty;

    /// <summary>
    /// Both status strings are non-nullable and stay empty until set.
    /// </summary>
    public string LocalBodyStatus { get; init; } = string.Empty;

    public string LocalThumbnailStatus { get; init; } = string.Empty;

    public int? AndroidStorageFlags { get; init; }

    /// <summary>
    /// Unlike the other strings, this default comes from a call made each time a record is
    /// constructed.
    /// </summary>
    public string? LocationStatus { get; init; } = Localization.UiStrings.HO();

    public string? Md5 { get; init; } = string.Empty;

    public string? VideoMd5 { get; init; } = string.Empty;

    public double? Width { get; init; }

    public double? Height { get; init; }

    public long? DeclaredSize { get; init; }

    public double? DurationSeconds { get; init; }

    public string? Title { get; init; } = string.Empty;

    public string? Description { get; init; } = string.Empty;
}
