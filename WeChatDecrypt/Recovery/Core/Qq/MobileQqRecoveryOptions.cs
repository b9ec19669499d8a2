/*
 * Limits and column bounds for recovering records from one database; each setting is init-only and
 * has a default, such as 5000 live messages per table.
 */
namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// 移动 QQ 数据库侧恢复参数。
/// </summary>
public sealed record MobileQqRecoveryOptions
{
    public int MaxLiveMessagesPerTable { get; init; } = 5000;

    public int MaxPagesPerDatabase { get; init; } = 4096;

    public int MaxCarvedRecordsPerDatabase { get; init; } = 2000;

    public int MinColumns { get; init; } = 2;

    public int MaxColumns { get; init; } = 32;
}
