namespace WeChatDecrypt.Desktop.Models;

// Columns of the WeChatArchive_* tables that OfflineDataStore.IosArchive.cs reads and writes, on the
// records that carry them.

public sealed partial class IosBookmarkRecord
{
    public string ContentMd5 { get; set; } = string.Empty;
    public int ContentType { get; set; }
    public long CreateTime { get; set; }
    public string Desc { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public string FromUser { get; set; } = string.Empty;
    public string HtmlContent { get; set; } = string.Empty;
    public int IsPinned { get; set; }
    public string OwnerUser { get; set; } = string.Empty;
    public string ResourceFilePath { get; set; } = string.Empty;
    public string ResourceMd5 { get; set; } = string.Empty;
    public int SortIndex { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public int SubTypeMask { get; set; }
    public string TextContent { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public long UpdateTime { get; set; }
    public string UserData { get; set; } = string.Empty;
}

public sealed partial class IosCalendarEventRecord
{
    public string AlertTypeText { get; set; } = string.Empty;
    public long CreateTime { get; set; }
    public string EventId { get; set; } = string.Empty;
    public int FormatVersion { get; set; }
    public string OwnerUser { get; set; } = string.Empty;
    public string Place { get; set; } = string.Empty;
    public string ReminderTimeText { get; set; } = string.Empty;
    public int RepeatCount { get; set; }
    public long RepeatEndTime { get; set; }
    public string RepeatTypeText { get; set; } = string.Empty;
    public int SourceType { get; set; }
    public int Status { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed partial class IosCallRecord
{
    public long AcceptTime { get; set; }
    public int CallType { get; set; }
    public string? CalleeCustomerUsername { get; set; }
    public string? ChatroomConversationId { get; set; }
    public string? ClientCity { get; set; }
    public long ClientVersion { get; set; }
    public int Deleted { get; set; }
    public int Direction { get; set; }
    public int DisconnectReason { get; set; }
    public long EffectiveEndTime { get; set; }
    public long EffectiveStartTime { get; set; }
    public long EndTime { get; set; }
    public int Endcause { get; set; }
    public string? ExternalCalleeId { get; set; }
    public string? ExternalCallerId { get; set; }
    public string? FromPassword { get; set; }
    public string Guid { get; set; } = string.Empty;
    public long Id { get; set; }
    public long InviteTime { get; set; }
    public int IsAceCall { get; set; }
    public int IsVoipVideoCall { get; set; }
    public int LastError { get; set; }
    public long LastModified { get; set; }
    public int MatchingId { get; set; }
    public string? MediaJson { get; set; }
    public bool Missed { get; set; }
    public int NumInHandlingAudioCalls { get; set; }
    public int NumInHandlingVideoCalls { get; set; }
    public int OutboundIceMode { get; set; }
    public uint OutboundServerAddr { get; set; }
    public string? OwnerUsername { get; set; }
    public string? PeerUsername { get; set; }
    public int PortFromUserHigh { get; set; }
    public int PortFromUserLow { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int RoomId { get; set; }
    public int Seq { get; set; }
    public long SequenceEndTime { get; set; }
    public long SequenceStartTime { get; set; }
    public int SipDnsTtl { get; set; }
    public int SipServerId { get; set; }
    public string? Source { get; set; }
    public long StartTime { get; set; }
    public int Status { get; set; }
    public long SwitchCallId { get; set; }
    public long SwitchTime { get; set; }
    public int TcpDuration { get; set; }
    public int TcpFromPort { get; set; }
    public long Timestamp { get; set; }
    public string? ToPassword { get; set; }
    public int VideoCallRtt { get; set; }
    public string? VideoCodec { get; set; }
}

public sealed partial class IosContactRecord
{
    public string? Alias { get; set; }
    public string ContactKey { get; set; } = string.Empty;
    public int Deleted { get; set; }
    public string? Description { get; set; }
    public int IsStarred { get; set; }
    public string? NickName { get; set; }
    public string? Pyinitial { get; set; }
    public string? QuanPin { get; set; }
    public string? RealName { get; set; }
    public string? Remark { get; set; }
    public int Type { get; set; }
}

public sealed partial class IosFriendRequestRecord
{
    public string? ApproveGreeting { get; set; }
    public string? ApproveLabels { get; set; }
    public long FriendFlag { get; set; }
    public string? FromUsername { get; set; }
    public long GcmEncryptFlag { get; set; }
    public long ReceivedAt { get; set; }
    public byte[]? SnappyRawBlob { get; set; }
    public string SourceDirection { get; set; } = string.Empty;
    public string? ToUsername { get; set; }
    public string? V1Greeting { get; set; }
    public string? V2 { get; set; }
}

public sealed partial class IosNoteRecord
{
    public string AttachmentCdnKey { get; set; } = string.Empty;
    public string AttachmentCdnType { get; set; } = string.Empty;
    public string AttachmentFileId { get; set; } = string.Empty;
    public string AttachmentMd5 { get; set; } = string.Empty;
    public string AttachmentMime { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public long CreateTime { get; set; }
    public long FavUpdateTime { get; set; }
    public string FromUser { get; set; } = string.Empty;
    public string Href { get; set; } = string.Empty;
    public long LocalId { get; set; }
    public long ModTime { get; set; }
    public string NoteEditingFavInfoJson { get; set; } = string.Empty;
    public string NoteStatus { get; set; } = string.Empty;
    public string RefsJson { get; set; } = string.Empty;
    public string SnapshotJson { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public int SourceType { get; set; }
    public string Text { get; set; } = string.Empty;
    public string ToUser { get; set; } = string.Empty;
    public string TraceId { get; set; } = string.Empty;
    public long UpdatedTime { get; set; }
    public int Version { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
}

public sealed partial class IosPhotoRecord
{
    public string AlbumId { get; set; } = string.Empty;
    public string ArchiveRelativePath { get; set; } = string.Empty;
    public string ComputeSearchText() => string.Join(" ", new[] { FileName, OriginalFileName, AlbumId, OwnerUser, Source }.Where(static part => !string.IsNullOrEmpty(part)));
    public long CreateTime { get; set; }
    public int DataIsComplete { get; set; }
    public long DeletedTime { get; set; }
    public int DigestSize { get; set; }
    public float Duration { get; set; }
    public long FileSizeBytes { get; set; }
    public int Hidden { get; set; }
    public int NoBackup { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public string OwnerUser { get; set; } = string.Empty;
    public string PhotoId { get; set; } = string.Empty;
    public int SchemaVersion { get; set; }
    public string? Source { get; set; }
    public string State { get; set; } = string.Empty;
    public string ThumbnailFileName { get; set; } = string.Empty;
}

public sealed partial class IosReminderRecord
{
    public long CompleteTime { get; set; }
    public string Content { get; set; } = string.Empty;
    public long CreateTime { get; set; }
    public int IsMarked { get; set; }
    public int ListType { get; set; }
    public string ObjectId { get; set; } = string.Empty;
    public string OwnerUser { get; set; } = string.Empty;
    public long RemindTime { get; set; }
    public string Subject { get; set; } = string.Empty;
}

public sealed partial class IosVoiceMemoRecord
{
    public int CompressType { get; set; }
    public long DurationMs { get; set; }
    public string EncryptFileId { get; set; } = string.Empty;
    public string EncryptKey { get; set; } = string.Empty;
    public string FileMd5 { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileSha256 { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public int IsPromoted { get; set; }
    public string MemoId { get; set; } = string.Empty;
    public string OwnerUser { get; set; } = string.Empty;
    public string? PeerUsername { get; set; }
    public long RawLocalId { get; set; }
    public string? Remark { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public int SourceType { get; set; }
    public long Time { get; set; }
    public string Tsid { get; set; } = string.Empty;
}

public partial class MessageInfo
{
    public string? FromChatRoom { get; set; }
    public string? FromClientData { get; set; }
    public bool HasVoice { get; set; }
    public string RawSourceType { get; set; } = string.Empty;
    public long ServerMessageId { get; set; }
    public long VoiceDurationMs { get; set; }
}

public sealed partial record MessageSaveResult
{
    public long TotalInDb { get; init; }
    public long NewCount { get; init; }
    public long SkippedMissingUsernameCount { get; init; }
}
