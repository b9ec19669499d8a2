/*
 * Turns pending message rows and iOS friend-request records into the MessageInfo and SessionInfo
 * models used for display. CreatePendingPlaceholder either keeps a pending image, voice or video
 * message as it is, or replaces it with a plain-text line built with DescribeMessageType. Friend
 * requests are gathered under one synthetic session whose username is
 * FriendRequestsSessionUsername, and IsFriendRequestsSession recognises that username by ordinal
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class IosBackupPresentation
{
    /// <summary>
    /// Both CreateFriendRequestsSession and CreateFriendRequestMessages stamp this username, so the
    /// session and its messages share the same key.
    /// </summary>
    public const string FriendRequestsSessionUsername = "ios-friend-requests";
    public const string FriendRequestsSessionDisplayName = "新朋友申请";

    public static bool IsFriendRequestsSession(string username)
    {
        return string.Equals(username, FriendRequestsSessionUsername, StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: a type-34 voice message with FilePath set keeps type 34, its paths and an empty
    /// Content. A type-49 message with a file, or a type-3 message with no path, becomes type 1
    /// text such as "待解析原始消息: 图片，CreateTime=…". Either way the id, sender, time, status and source
    /// fields are copied unchanged.
    /// </summary>
    public static MessageInfo CreatePendingPlaceholder(MessageInfo pending)
    {
        var hasPayload = !string.IsNullOrWhiteSpace(pending.FilePath) || !string.IsNullOrWhiteSpace(pending.ThumbnailPath);
        var useOriginalMessage = hasPayload && pending.MessageType is 3 or 34 or 43;
        // Only an exact ordinal match on the Failed status gives "解析失败"; any other status, null
        // included, gives "待解析".
        var operation = string.Equals(
            pending.ParseStatus,
            AccountSnapshotMessageParseStatuses.Failed,
            StringComparison.Ordinal) ? "解析失败" : "待解析";

        return new MessageInfo
        {
            Id = pending.Id,
            Username = pending.Username,
            Content = useOriginalMessage
                ? string.Empty
                : $"{operation}原始消息: {DescribeMessageType(pending.MessageType)}，CreateTime={pending.CreateDateTime:yyyy-MM-dd HH:mm:ss}",
            MessageType = useOriginalMessage ? pending.MessageType : 1,
            FilePath = useOriginalMessage ? pending.FilePath : null,
            ThumbnailPath = useOriginalMessage ? pending.ThumbnailPath : null,
            IsSender = pending.IsSender,
            SenderName = pending.SenderName,
            CreateTime = pending.CreateTime,
            ServerId = pending.ServerId,
            Status = pending.Status,
            CompressionType = pending.CompressionType,
            ParseStatus = pending.ParseStatus,
            SourceDatabaseRole = pending.SourceDatabaseRole,
            SourceDatabasePath = pending.SourceDatabasePath,
            SourceTable = pending.SourceTable,
            SourceLocalId = pending.SourceLocalId
        };
    }

    public static SessionInfo CreateFriendRequestsSession(IReadOnlyList<IosFriendRequestRecord> requests)
    {
        // The latest record is chosen by CreateTime, and SourceLocalId breaks ties; an empty list
        // leaves LastMessageTime null.
        var latest = requests.Count == 0
            ? null
            : requests
                .OrderByDescending(request => request.CreateTime)
                .ThenByDescending(request => request.SourceLocalId)
                .First();

        return new SessionInfo
        {
            Username = FriendRequestsSessionUsername,
            DisplayName = FriendRequestsSessionDisplayName,
            LastMessage = $"共 {requests.Count} 条申请记录",
            LastMessageTime = latest is not null
                ? DateTimeOffset.FromUnixTimeSeconds(latest.CreateTime).LocalDateTime
                : null,
            MessageCount = requests.Count,
            IsOffline = true
        };
    }

    /// <summary>
    /// Builds one type-10000 message per record, in input order. Content shows the direction, the
    /// target (UsrName, or "(未知目标)" when it is empty), opCode and status. No Id is set on these
    /// messages.
    /// </summary>
    public static IReadOnlyList<MessageInfo> CreateFriendRequestMessages(IReadOnlyList<IosFriendRequestRecord> requests)
    {
        return requests.Select(request => new MessageInfo
        {
            Username = FriendRequestsSessionUsername,
            Content = "[新朋友申请] " +
                      (request.IsSender ? "发送" : "接收") +
                      " " + (request.UsrName.Length == 0 ? "(未知目标)" : request.UsrName) + "，" +
                      $"opCode={request.OpCode}，status={request.Status}",
            MessageType = 10000,
            IsSender = request.IsSender,
            SenderName = request.UsrName,
            CreateTime = request.CreateTime,
            ServerId = request.ServerId,
            Status = request.Status,
            SourceDatabaseRole = "contact",
            SourceDatabasePath = request.SourceDatabasePath,
            SourceTable = request.SourceTable,
            SourceLocalId = request.SourceLocalId
        }).ToList();
    }

    /// <summary>
    /// Unlisted codes fall back to the number as text; for example, 42 gives "42".
    /// </summary>
    public static string DescribeMessageType(int messageType)
    {
        return messageType switch
        {
            1 => "文本",
            3 => "图片",
            34 => "语音",
            43 => "视频",
            47 => "动画表情",
            49 => "应用/链接/文件/卡片",
            10000 => "系统/撤回/通知",
            10002 => "撤回",
            _ => messageType.ToString()
        };
    }
}
