using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// 会话 / 消息增量的监听服务。
/// </summary>
public interface ISessionMonitorService
{
    /// <summary>新消息事件。</summary>
    event EventHandler<MessageInfo>? MessageReceived;

    /// <summary>会话更新事件。</summary>
    event EventHandler<SessionInfo>? SessionUpdated;

    /// <summary>是否正在监听。</summary>
    bool IsMonitoring { get; }

    /// <summary>启动监听。</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>停止监听。</summary>
    void Stop();

    /// <summary>读取当前所有会话。</summary>
    Task<IReadOnlyList<SessionInfo>> GetSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 按会话读取消息历史。
    /// </summary>
    /// <param name="username">会话（联系人）username。</param>
    /// <param name="limit">一次最多读取多少条，默认 100。</param>
    /// <param name="beforeTime">仅读取早于该时间戳的消息；0 表示不限。</param>
    Task<IReadOnlyList<MessageInfo>> GetMessagesAsync(
        string username,
        int limit = 100,
        long beforeTime = 0,
        CancellationToken cancellationToken = default);
}
