/*
 * Holds one message hit read from a single row of a search-index table, together with where that
 * hit was traced back to in the message databases. The required init-only properties come from the
 * index row. The internal-settable properties (resolution target, status, failure reason,
 * warnings) are filled in afterwards by code in the same assembly. ToUnifiedSearchDocument turns
 * the record into a UnifiedSearchDocument, keyed by the target message row when resolved and by
 * the index row otherwise; rejected records throw instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 只从物理搜索库具体的物理分区和物理行中读取得到的消息记录。
/// </summary>
public sealed class MessageSearchRecord
{
    /// <summary>搜索索引库的实际路径。</summary>
    public required string SearchSourceDatabasePath { get; init; } = string.Empty;

    /// <summary>搜索库里的物理表名称。</summary>
    public required string SourceTable { get; init; } = string.Empty;

    /// <summary>搜索库中该物理表特有的 RowId。</summary>
    public required long SourceRowId { get; init; }

    /// <summary>从物理表名称中解析出的分区编号（0=base）。</summary>
    public required int SearchShard { get; init; }

    /// <summary>消息内容的正文。</summary>
    public required string Content { get; init; } = string.Empty;

    /// <summary>搜索索引中记录的消息本地编号。</summary>
    public required long MessageLocalId { get; init; }

    /// <summary>消息的排序顺序（不等于 CreateTime）。</summary>
    public required long SortSequence { get; init; }

    /// <summary>消息类型。</summary>
    public required long LocalType { get; init; }

    /// <summary>会话 ID。</summary>
    public required long SessionId { get; init; }

    /// <summary>发送者 ID。</summary>
    public required long SenderId { get; init; }

    /// <summary>消息发送或接收的本地时间戳。</summary>
    public required long CreateTime { get; init; }

    /// <summary>由解析出的源数据库分区推导出的会话账号。</summary>
    public string? ConversationUsername { get; internal set; }

    /// <summary>源数据库分区的时间戳。</summary>
    public long? DatabaseTimestamp { get; internal set; }

    /// <summary>解析出的源消息数据库路径。</summary>
    public string? SourceDatabasePath { get; internal set; }

    /// <summary>源数据库角色。</summary>
    public string? SourceDatabaseRole { get; internal set; }

    /// <summary>解析出的目标物理表。</summary>
    public string? TargetTable { get; internal set; }

    /// <summary>目标表中的本地行标识。</summary>
    public long? TargetLocalId { get; internal set; }

    /// <summary>解析器对搜索索引条目作出的解析状态。</summary>
    public MessageSearchResolutionStatus Status { get; internal set; }

    /// <summary>解析器或转换层报告的无法解析原因。</summary>
    public string? FailureReason { get; internal set; }

    /// <summary>解析过程中产生的非阻塞警告。</summary>
    public IReadOnlyList<string> Warnings { get; internal set; } = [];

    /// <summary>表示该搜索记录已被成功确切解析。</summary>
    public bool IsResolved => Status == MessageSearchResolutionStatus.Resolved;

    /// <summary>表示该搜索记录已被解析器拒绝。</summary>
    public bool IsRejected => Status == MessageSearchResolutionStatus.Rejected;

    /// <summary>
    /// 将搜索记录转换为统一搜索文档；被拒绝的记录无法转换。
    /// </summary>
    public UnifiedSearchDocument ToUnifiedSearchDocument()
    {
        // The rejection check runs before any key is built. Any status other than Resolved or
        // Rejected falls through to the index-row key below.
        if (IsRejected)
        {
            throw new InvalidOperationException("A rejected message-search occurrence cannot be converted into a unified search document.");
        }
        // A resolved record is keyed by its target message row, so two index rows pointing at the
        // same message get the same key. Other records are keyed by their own index location.
        // Parts are joined with the 0x1F unit separator, and string.Join writes a null part as
        // empty. For example, a resolved record with path P, table T and local id 42 gives
        // "message-row", P, T, "42" separated by 0x1F.
        var canonicalKey = IsResolved
            ? string.Join('\x1f', [
                "message-row",
                SourceDatabasePath, // 源数据库分区（如 message_3.db）
                TargetTable,        // 目标物理表（如 Msg_xxx）
                TargetLocalId?.ToString(CultureInfo.InvariantCulture)
            ])
            : string.Join('\x1f', [
                "message-index-row",
                SearchSourceDatabasePath, // 索引库（如 fts5_search_main.db）
                SourceTable,              // 搜索表（如 MsgSearchText_xxx）
                SourceRowId.ToString(CultureInfo.InvariantCulture)
            ]);
        // ConversationUsername is dropped when null or whitespace, but the two numeric ids are
        // always kept, even when zero. For example, a null username, sender 7 and type 1 give "7"
        // 0x1F "1".
        var keywordsText = string.Join('\x1f', new[]
        {
            ConversationUsername,
            SenderId.ToString(CultureInfo.InvariantCulture),
            LocalType.ToString(CultureInfo.InvariantCulture)
        }.Where(static value => !string.IsNullOrWhiteSpace(value)));
        // CreateTime is used when positive. Otherwise a positive SortSequence divided by 1000
        // (integer division) is used, and otherwise 0. For example, CreateTime 0 with SortSequence
        // 5000 gives 5.
        var sortTime = CreateTime > 0
            ? CreateTime
            : SortSequence > 0
                ? SortSequence / 1000
                : 0L;
        // The Source fields always describe the index row under the role "message-index-row", even
        // for resolved records. The Target fields carry the resolved location and stay null when
        // unresolved. Title falls back to empty when no username is known.
        return new UnifiedSearchDocument
        {
            Domain = UnifiedSearchDomain.Message,
            CanonicalKey = canonicalKey,
            SourceDatabaseRole = "message-index-row",
            SourceDatabasePath = SearchSourceDatabasePath,
            SourceTable = SourceTable,
            SourceRowId = SourceRowId,
            Title = ConversationUsername ?? string.Empty,
            Body = Content,
            Keywords = keywordsText,
            SortTime = sortTime,
            ConversationUsername = ConversationUsername,
            TargetDatabasePath = SourceDatabasePath,
            TargetTable = TargetTable,
            TargetLocalId = TargetLocalId,
            IsResolved = IsResolved,
            FailureReason = FailureReason
        };
    }
}
