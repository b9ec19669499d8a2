using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// One row drawn from an iOS chat-table message.
/// <para>The same <c>Chat_&lt;md5&gt;</c> name can appear in more than one
/// context; <see cref="SourceKind"/> and <see cref="SourcePath"/> keep
/// identical-named tables apart.</para>
/// </summary>
public sealed record IosTdbMessageRecord
{
    /// <summary>Context in which the source TDB file was opened.</summary>
    public required string SourceKind { get; init; }

    /// <summary>Path of the TDB file.</summary>
    public required string SourcePath { get; init; }

    /// <summary>Chat-table name, e.g. <c>Chat_&lt;md5 32 hex&gt;</c>.</summary>
    public required string TableName { get; init; }

    /// <summary>Numeric local ID column, when present.</summary>
    public long? LocalId { get; init; }

    /// <summary>Numeric server ID column, when present.</summary>
    public long? ServerId { get; init; }

    /// <summary>Numeric CreateTime column, when present.</summary>
    public long? CreateTime { get; init; }

    /// <summary>Text content, when available.</summary>
    public string? Content { get; init; }

    /// <summary>Numeric MessageType column, when present.</summary>
    public int? MessageType { get; init; }

    /// <summary>Des column (raw text).</summary>
    public string? Des { get; init; }

    /// <summary>
    /// Source of this row: live or one of the carve sources.
    /// </summary>
    public MessageCarveSource? CarveSource { get; init; }

    /// <summary>TDB page number of the record.</summary>
    public int? PageNumber { get; init; }

    /// <summary>
    /// Byte offset of the record within its page.
    /// </summary>
    public int? OffsetInPage { get; init; }

    /// <summary>
    /// SHA-256 of the recovered record bytes.
    /// </summary>
    public string RecordSha256 { get; init; }
}
