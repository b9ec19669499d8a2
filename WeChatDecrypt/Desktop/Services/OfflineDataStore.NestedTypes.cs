/*
 * Holds the small types that the offline data store passes around: a media path update that can be
 * deconstructed into its five values, a per-hash group that keeps a display path and a resolved
 * path each with a score, value keys for messages and hardlinks, an avatar cache entry that
 * compares itself with an avatar record, and row shapes for archived, recall and quoted messages.
 * The record types get value equality, so two instances built from the same fields compare equal
 * and can serve as dictionary keys.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core;
using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 聊天记录加载与持久化服务。
/// </summary>
public partial class OfflineDataStore : IAssociatedMessageDataStore, IOfflineDataStore, IAvatarDataStore, IHardlinkMediaDataStore, ISearchCanonicalDataStore, IExtendedContentDataStore, IChatroomMemberDataStore
{
    public sealed partial record QqMediaPathUpdate
    {
        /// <summary>
        /// The value sits in a separate backing field and can be set only during object
        /// initialization.
        /// </summary>
        public string? ResourceId {
            get {
                return resourceId;
            }
            init {
                resourceId = value;
            }
        }

        /// <summary>
        /// The out parameters come in the order table, local id, file path, thumbnail path,
        /// resource id, so a positional pattern such as var (t, id, f, th, r) = update binds them
        /// in that order.
        /// </summary>
        public void Deconstruct(out string SourceTable, out long SourceLocalId, out string? FilePath, out string? ThumbnailPath, out string? ResourceId)
        {
            SourceTable = this.SourceTable;
            SourceLocalId = this.SourceLocalId;
            FilePath = this.FilePath;
            ThumbnailPath = this.ThumbnailPath;
            ResourceId = this.ResourceId;
        }
    }

    /// <summary>
    /// Display and resolved paths are tracked separately, and each path has its own score.
    /// </summary>
    private sealed class MediaHashGroup
    {
        public string? DisplayPath { get; set; }

        /// <summary>
        /// DisplayScore and ResolvedScore start at int.MaxValue until they are set.
        /// </summary>
        public int DisplayScore { get; set; } = int.MaxValue;

        public string? ResolvedPath { get; set; }

        public int ResolvedScore { get; set; } = int.MaxValue;
    }

    /// <summary>
    /// Equality covers both fields, so two messages with the same create time but different ids
    /// stay distinct keys.
    /// </summary>
    internal readonly record struct MessageFilterKind(long CreateTime2, long Id)
    {
        internal static MessageFilterKind FromMessage(MessageInfo message)
        {
            return new MessageFilterKind(message.CreateTime, message.Id);
        }
    }

    /// <summary>
    /// Directory names use default ordinal string equality, so names that differ only in case form
    /// different keys.
    /// </summary>
    private readonly record struct HardlinkKey(string? DirectoryName, long LinkTime);

    private sealed record AvatarCacheEntry(
        string? FilePath2,
        string? SourceMd5,
        string? ContentSha256,
        long UpdateTime,
        string? SourceDatabaseRole,
        string? SourceDatabasePath,
        string? SourceTable2,
        long SourceRowId)
    {
        /// <summary>
        /// Strings are compared ignoring case, numbers exactly, and two nulls count as equal; a
        /// cached path "A.JPG" matches a record path "a.jpg" only if the other seven fields also
        /// agree.
        /// </summary>
        public bool MatchesRecord(AvatarMediaRecord record)
        {
            return string.Equals(FilePath2, record.FilePath, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(SourceMd5, record.SourceMd5, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ContentSha256, record.ContentSha256, StringComparison.OrdinalIgnoreCase) &&
                   UpdateTime == record.UpdateTime &&
                   string.Equals(SourceDatabaseRole, record.SourceDatabaseRole, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(SourceDatabasePath, record.SourceDatabasePath, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(SourceTable2, record.SourceTable, StringComparison.OrdinalIgnoreCase) &&
                   SourceRowId == record.SourceRowId;
        }
    }

    /// <summary>
    /// Every column is nullable, so an unset column stays null instead of defaulting to 0 or false.
    /// </summary>
    public sealed class LiveArchiveRow
    {
        public long? LocalId {
            get;
            init;
        }
        public long? ServerId {
            get;
            init;
        }
        public long? LocalType {
            get;
            init;
        }
        public long? CreateTime {
            get;
            init;
        }
        public bool? IsSender {
            get;
            init;
        }
        public string? SenderName {
            get;
            init;
        }
        public string? Content {
            get;
            init;
        }
    }

    public sealed class RecallNoticeRow
    {
        /// <summary>
        /// The required keyword makes the compiler reject any initializer that leaves out Username,
        /// CreateTime or Content.
        /// </summary>
        public required string Username { get; init; }
        public required long CreateTime { get; init; }
        public required string Content { get; init; }
    }

    public sealed class QuoteMessageRow
    {
        /// <summary>
        /// This has the same required fields and contract as RecallNoticeRow.
        /// </summary>
        public required string Username { get; init; }
        public required long CreateTime { get; init; }
        public required string Content { get; init; }
    }
}
