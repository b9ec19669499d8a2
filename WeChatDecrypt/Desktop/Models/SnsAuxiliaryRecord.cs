namespace WeChatDecrypt.Desktop.Models;

/// <summary>
/// 朋友圈格式化后的附属资料，不承载图片、视频或 ZIP 等非文本二进制内容。
/// </summary>
public sealed record SnsAuxiliaryRecord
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
    /// 文本字段。
    /// </summary>
    public IReadOnlyDictionary<string, string> TextFields { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// 整数字段。
    /// </summary>
    public IReadOnlyDictionary<string, long?> IntegerFields { get; init; } =
        new Dictionary<string, long?>(StringComparer.Ordinal);

    /// <summary>
    /// BLOB 字段描述。
    /// </summary>
    public IReadOnlyDictionary<string, SnsBlobDescriptor> BlobFields { get; init; } =
        new Dictionary<string, SnsBlobDescriptor>(StringComparer.Ordinal);

    /// <summary>
    /// 来源数据库角色。
    /// </summary>
    public string SourceDatabaseRole { get; init; } = DatabaseRoles.Resources;

    /// <summary>
    /// 来源数据库路径。
    /// </summary>
    public string SourceDatabasePath { get; init; } = string.Empty;

    /// <summary>
    /// 来源表名。
    /// </summary>
    public string SourceTable { get; init; } = string.Empty;

    /// <summary>
    /// 来源 SQLite 表行标识。
    /// </summary>
    public long SourceRowId { get; init; }

    /// <summary>
    /// 获取文本字段。
    /// </summary>
    public string GetText(string columnName)
    {
        // A missing column yields an empty string, so callers cannot tell an absent column from an
        // empty one. With the default dictionary, the name match is ordinal and case-sensitive.
        return TextFields.TryGetValue(columnName, out var value) ? value : string.Empty;
    }

    /// <summary>
    /// 获取整数字段。
    /// </summary>
    public long? GetInteger(string columnName)
    {
        // Null covers both a missing column and a column stored as null. Callers that need to tell
        // these apart must check IntegerFields directly.
        return IntegerFields.TryGetValue(columnName, out var value) ? value : null;
    }
}
