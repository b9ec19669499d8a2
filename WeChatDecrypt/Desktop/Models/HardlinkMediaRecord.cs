using System;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// Immutable fields decoded from one hardlink media file-detail BLOB, together with the
/// database, table and row they were read from.
/// </summary>
public sealed record HardlinkMediaRecord
{
    public const string ImageKind = "image";
    public const string FileKind = "file";
    public const string VoiceKind = "voice";
    public const string AvailableStatus = "available";
    public const string UnavailableStatus = "unavailable";
    public const string FailedStatus = "failed";

    public string MediaKind { get; init; } = string.Empty;
    public long Md5Hash { get; init; }
    public string Md5 { get; init; } = string.Empty;
    public int Type { get; init; }
    public string FileName { get; init; } = string.Empty;
    public long LogicalFileSize { get; init; }
    public long ModifyTime { get; init; }
    public long Dir1Id { get; init; }
    public long Dir2Id { get; init; }
    public string? Dir1Name { get; init; }
    public string? Dir2Name { get; init; }
    public string? ProtobufField1 { get; init; }
    public long? WrappedPhysicalSize { get; init; }
    public string? ProtobufField3 { get; init; }
    public string? PhysicalPath { get; init; }
    public long? PhysicalFileSize { get; init; }
    /// <summary>
    /// A record built without setting ParseStatus reports HardlinkMediaParseStatus.Empty.
    /// </summary>
    public string ParseStatus { get; init; } = HardlinkMediaParseStatus.Empty;
    public string? FailureReason { get; init; }
    /// <summary>
    /// This and SourceDatabasePath are nullable but default to an empty string, so they are null
    /// only when set to null.
    /// </summary>
    public string? SourceDatabaseRole { get; init; } = string.Empty;
    public string? SourceDatabasePath { get; init; } = string.Empty;
    public string SourceTable { get; init; } = string.Empty;
    public long SourceRowId { get; init; }
}

/// <summary>
/// Record counts for one hardlink media save.  The save is balanced when every input record
/// was either added, updated or left unchanged.
/// </summary>
public sealed class HardlinkMediaSaveResult
{
    public int InputCount { get; init; }
    public int AddedCount { get; init; }
    public int UpdatedCount { get; init; }
    public int UnchangedCount { get; init; }
    public int RemovedCount { get; init; }
    public int CacheUniqueCount { get; init; }
    /// <summary>
    /// RemovedCount and CacheUniqueCount are not part of the check. For example, 10 inputs as 6
    /// added, 3 updated and 1 unchanged is balanced whatever RemovedCount is.
    /// </summary>
    public bool IsBalanced =>
        InputCount == AddedCount + UpdatedCount + UnchangedCount;
}
