/*
 * Immutable record describing one interaction row read from a timeline comment table. It holds
 * signed numeric ids next to string "Unsigned" variants, the sender and recipient, a parsed title,
 * body and keywords, two serialized blob descriptors, the outcome of matching the row to a
 * timeline entry, and where the row came from.
 */
using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

public sealed record SnsInteractionRecord {
    /// <summary>
    /// Nullable, so null can stand for a third state besides true and false.
    /// </summary>
    public required bool? IsSentByAccount { get; init; }

    public required string CommentIdUnsigned { get; init; } = string.Empty;

    public required string ReplyCommentIdUnsigned { get; init; } = string.Empty;

    public required string ParentIdUnsigned { get; init; } = string.Empty;

    /// <summary>
    /// Every required member must be assigned in each object initializer, so defaults like this
    /// empty list are replaced by whatever the caller supplies.
    /// </summary>
    public required IReadOnlyList<string> Warnings { get; init; } = [];

    public required string AccountIsolationKey { get; init; } = string.Empty;

    public required long LocalId { get; init; }

    public required long CreatedAtUnix { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    public required int RawType { get; init; }

    public required string Kind { get; init; } = string.Empty;

    public required long FeedId { get; init; }

    public required string FeedIdUnsigned { get; init; } = string.Empty;

    public required string FromUsername { get; init; } = string.Empty;

    public required string FromNickname { get; init; } = string.Empty;

    public required string ToUsername { get; init; } = string.Empty;

    public required string ToNickname { get; init; } = string.Empty;

    public required string Content { get; init; } = string.Empty;

    public required long CommentId { get; init; }

    public required long Comment64Id { get; init; }

    public required string ClientId { get; init; } = string.Empty;

    public required int CommentFlag { get; init; }

    public required int DeleteStatus { get; init; }

    public required bool IsUnread { get; init; }

    public required bool IsRelativeToAccount { get; init; }

    public required SnsBlobDescriptor SerializedComment { get; init; }

    public required SnsBlobDescriptor SerializedReference { get; init; }

    /// <summary>
    /// Like the other required defaults, this localized value is overwritten by the initializer and
    /// only documents the intended starting status.
    /// </summary>
    public required string TimelineAssociationStatus { get; init; } = Localization.SmsLiterals.NotAssessedStatus();

    /// <summary>
    /// Not required, so it stays null unless the initializer sets it.
    /// </summary>
    public string? TimelineAssociationFailureReason { get; init; }

    public string? TimelineCanonicalIdentity { get; init; }

    public required string Title { get; init; } = string.Empty;

    public required string Body { get; init; } = string.Empty;

    public required IReadOnlyList<string> Keywords { get; init; } = [];

    public required string CanonicalIdentity { get; init; } = string.Empty;

    public required string SourceDatabaseRole { get; init; } = Localization.SmsLiterals.TimelineDatabaseRole();

    /// <summary>
    /// Both required and nullable, so callers must assign it explicitly but may assign null.
    /// </summary>
    public required string? SourceDatabasePath { get; init; } = Localization.SmsLiterals.DefaultSourceDatabasePath();

    public required string SourceTable { get; init; } = "SnsCommentInfo7";

    public required long SourceRowId { get; init; }
}
