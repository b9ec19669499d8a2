using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// 离线数据持久化（SQLite）。负责联系人、会话、消息三类数据的读写。
/// </summary>
public interface IOfflineDataStore
{
    /// <summary>批量写入/更新联系人。</summary>
    Task SaveContactsAsync(IEnumerable<ContactInfo> contacts, CancellationToken cancellationToken = default);

    /// <summary>为给定联系人列表确保每一位都有对应的会话行。</summary>
    Task<int> EnsureSessionsAsync(IEnumerable<ContactInfo> contacts, CancellationToken cancellationToken = default);

    /// <summary>批量写入指定会话的消息。</summary>
    Task SaveMessagesAsync(string username, IEnumerable<MessageInfo> messages, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量写入消息，按每条消息自身所属的会话归档。
    /// </summary>
    Task SaveMessagesAsync(IEnumerable<MessageInfo> messages, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量写入消息；updateMessageCounts 决定是否刷新各会话统计。
    /// </summary>
    Task SaveMessagesAsync(IEnumerable<MessageInfo> messages, bool updateMessageCounts, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量写入消息并返回写入结果。
    /// </summary>
    Task<MessageSaveResult> SaveMessagesWithResultAsync(
        IEnumerable<MessageInfo> messages,
        bool updateMessageCounts = true,
        CancellationToken cancellationToken = default);

    /// <summary>返回离线库中的消息总数。</summary>
    Task<long> GetMessageCountAsync(CancellationToken cancellationToken = default);

    /// <summary>返回离线库中的消息类型分布。键为消息类型数值。</summary>
    Task<IReadOnlyDictionary<int, long>> GetMessageTypeCountsAsync(CancellationToken cancellationToken = default);

    /// <summary>刷新给定会话的消息摘要。</summary>
    Task RefreshMessageSummariesAsync(IEnumerable<string> usernames, CancellationToken cancellationToken = default);

    /// <summary>批量更新本地媒体路径。</summary>
    Task UpdateMediaPathsAsync(IReadOnlyDictionary<string, string> paths, CancellationToken cancellationToken = default);

    /// <summary>
    /// 替换一个恢复出来的会话及其全部消息。
    /// </summary>
    Task ReplaceRecoveredSessionAsync(SessionInfo session, IEnumerable<MessageInfo> messages, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除一个恢复出来的会话及其全部消息。
    /// </summary>
    Task RemoveRecoveredSessionAsync(string username, CancellationToken cancellationToken = default);

    /// <summary>读取全部离线会话。</summary>
    Task<IReadOnlyList<SessionInfo>> GetOfflineSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>按会话读取消息（limit/beforeTime 控制分页）。</summary>
    Task<IReadOnlyList<MessageInfo>> GetOfflineMessagesAsync(
        string username,
        int limit = 100,
        long beforeTime = 0,
        CancellationToken cancellationToken = default);

    /// <summary>清空离线数据。</summary>
    Task ClearCacheAsync(CancellationToken cancellationToken = default);

    /// <summary>判断本地是否已有离线数据。</summary>
    Task<bool> HasOfflineDataAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up an emoticon CDN address by md5; the result may be null.
    /// </summary>
    Task<string?> FindEmoticonCdnUrlAsync(string md5, CancellationToken cancellationToken = default);
}
