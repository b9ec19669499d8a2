using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 安卓微信 SnsMicroMsg.db(朋友圈库)第一版表结构的固定名称:两张表、库编码和 SQLite typeof() 的存储类名。
/// </summary>
internal static class SnsMicroMsgSchemaV1
{
    public const string TimelineTable = SnsTables.AndroidTimeline;
    public const string InteractionTable = SnsTables.AndroidInteraction;
    // As returned by PRAGMA encoding.
    public const string Utf8Encoding = "UTF-8";
    // As returned by typeof().
    public const string StorageIntegerClass = "integer";
    public const string StorageTextClass = "text";
    public const string StorageBlobClass = "blob";
    public const string StorageNullClass = "null";
}
