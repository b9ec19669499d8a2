namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>微信 / WeChat 体积盘点结果。</summary>
/// <param name="Kind">应用种类。</param>
/// <param name="DisplayName">展示名。</param>
/// <param name="SourcePath">数据根目录。</param>
/// <param name="TotalBytes">整体大小。</param>
/// <param name="CoreChatBytes">核心会话与消息主库大小。</param>
/// <param name="CacheBytes">缓存区大小。</param>
/// <param name="ReceivedFilesBytes">聊天收到的文件与附件大小。</param>
/// <param name="FileCount">总文件数。</param>
/// <param name="IsProcessRunning">目标进程是否仍然在运行。</param>
public sealed record AppDataFootprint(
    MigrationAppKind Kind,
    string DisplayName,
    string SourcePath,
    long TotalBytes,
    long CoreChatBytes,
    long CacheBytes,
    long ReceivedFilesBytes,
    int FileCount,
    bool IsProcessRunning);
