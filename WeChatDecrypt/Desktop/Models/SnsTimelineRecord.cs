namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// One Moments post read from a timeline table, with its media, keywords and provenance. It is also
/// the payload that the extended-content cache stores as JSON.
/// </summary>
public sealed record SnsTimelineRecord
{
    public string AccountIsolationKey { get; init; } = string.Empty;
    public long Tid { get; init; }
    public string TidUnsigned { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Nickname { get; init; } = string.Empty;
    public long PublishedAtUnix { get; init; }
    public DateTimeOffset PublishedAtUtc { get; init; }
    public int? ContentType { get; init; }
    public int? ContentSubStyle { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public IReadOnlyList<SnsResourceRecord> Resources { get; init; } = Array.Empty<SnsResourceRecord>();
    public SnsBlobDescriptor? PackInfo { get; init; }
    public int? DeclaredLikeCount { get; init; }
    public int? DeclaredCommentCount { get; init; }
    public IReadOnlyList<SnsTimelineInteractionRecord> Likes { get; init; } = Array.Empty<SnsTimelineInteractionRecord>();
    public IReadOnlyList<SnsTimelineInteractionRecord> Comments { get; init; } = Array.Empty<SnsTimelineInteractionRecord>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string CanonicalIdentity { get; init; } = string.Empty;
    public string SourceDatabaseRole { get; init; } = DatabaseRoles.Resources;
    public string SourceDatabasePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public long SourceRowId { get; init; }
}

/// <summary>A like or comment carried inside a timeline row.</summary>
public sealed record SnsTimelineInteractionRecord
{
    public string Kind { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Nickname { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string ReplyUsername { get; init; } = string.Empty;
    public long CreatedAtUnix { get; init; }
    public string CommentIdUnsigned { get; init; } = string.Empty;
    public string ReplyCommentIdUnsigned { get; init; } = string.Empty;
}
