namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 朋友圈附属资料搜索文档。
/// </summary>
public sealed record SnsSearchDocument
{
    /// <summary>
    /// 生成账号隔离键。
    /// </summary>
    public string AccountIsolationKey { get; init; } = string.Empty;

    /// <summary>
    /// 生成核心稳定键。
    /// </summary>
    public string CanonicalIdentity { get; init; } = string.Empty;

    /// <summary>
    /// 稳定实体类型。
    /// </summary>
    public string EntityKind { get; init; } = string.Empty;

    /// <summary>
    /// 标题文本。
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// 正文文本。
    /// </summary>
    public string Body { get; init; } = string.Empty;

    /// <summary>
    /// 关键词列表。
    /// </summary>
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 绝对 Unix 时间戳。
    /// </summary>
    public long TimestampUnix { get; init; }

    /// <summary>
    /// 来源数据库路径。
    /// </summary>
    public string SourceDatabasePath { get; init; } = DatabaseRoles.Resources;

    /// <summary>
    /// 来源表名。
    /// </summary>
    public string SourceTable { get; init; } = string.Empty;

    /// <summary>
    /// 来源 SQLite 表行标识。
    /// </summary>
    public long SourceRowId { get; init; }
}
