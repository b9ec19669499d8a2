namespace WeChatDecrypt.Desktop.Models;

/// <summary>Contains the SnsMediaLocation immutable contract.</summary>
public sealed record SnsMediaLocation(
    string Kind,
    int SequenceIndex,
    string SourcePath,
    string LocationStatus,
    string? MediaId,
    string? ThumbnailId,
    string? LivePhotoAuthMd5,
    string? LivePhotoId,
    string? SightFileId,
    string? SightThumbnailFileId,
    long? AttachmentId,
    string? EncryptionKey,
    string? ContainingSnsId,
    string? PublisherUsername,
    long? TimestampSeconds,
    string? TimestampUnit,
    long? CreateTimeSeconds,
    long? PublishDate,
    string? Sha256);
