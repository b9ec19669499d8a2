/*
 * Shared search-import types: the three-state row resolution, and a record naming a decrypted
 * database together with its source path and role.
 */
namespace WeChatDecrypt.Desktop.Models;

/// <summary>统一搜索子库的解析状态，只允许三种生产状态出现在导入 ledger 中。</summary>
public enum MessageSearchResolutionStatus
{
    Resolved,
    Rejected,
    Unresolved
}

/// <summary>搜索导入中间层使用的目标解密消息库。</summary>
public sealed record MessageSearchTargetDatabase
{
    public string DecryptedDatabasePath { get; init; } = string.Empty;

    public string SourceDatabasePath { get; init; } = string.Empty;

    public string SourceDatabaseRole { get; init; } = string.Empty;
}
