using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Services;

/// <summary>
/// The account databases that the program's parsers read, keyed by their path relative to db_storage.
/// </summary>
public static class DatabaseCapabilityRegistry
{
    public static IReadOnlyList<DatabaseCapabilityDefinition> All { get; } =
    [
        new("message/message_0.db", "聊天消息", "MessageSearchParser", DatabaseCapabilityIntegration.Integrated, 1),
        new("message/message_fts.db", "消息检索", "MessageSearchParser", DatabaseCapabilityIntegration.Integrated, 2),
        new("contact/contact.db", "联系人", "ContactSearchParser", DatabaseCapabilityIntegration.Integrated, 3),
        new("contact/contact_fts.db", "联系人检索", "ContactSearchParser", DatabaseCapabilityIntegration.Integrated, 4),
        new("hardlink/hardlink.db", "媒体索引", "HardlinkMediaParser", DatabaseCapabilityIntegration.Integrated, 5),
        new("favorite/favorite.db", "收藏", "FavoriteParser", DatabaseCapabilityIntegration.Integrated, 6),
        new("favorite/favorite_fts.db", "收藏检索", "FavoriteSearchParser", DatabaseCapabilityIntegration.Integrated, 7),
        new("sns/sns.db", "朋友圈", "SnsParser", DatabaseCapabilityIntegration.Integrated, 8),
        new("emoticon/emoticon.db", "表情", "EmoticonParser", DatabaseCapabilityIntegration.Integrated, 9),
        new("general/general.db", "通用记录", "GeneralRecordParser", DatabaseCapabilityIntegration.Integrated, 10),
    ];

    /// <summary>Forward slashes, no leading slash, no "db_storage/" prefix.</summary>
    public static string NormalizeRelativePath(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        const string storagePrefix = "db_storage/";
        return normalized.StartsWith(storagePrefix, StringComparison.OrdinalIgnoreCase)
            ? normalized[storagePrefix.Length..]
            : normalized;
    }
}
