using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Values of GeneralMessageAssociation.Status.
/// </summary>
internal static class GeneralMessageAssociationState
{
    public const string Independent = "independent";
    public const string Resolved = "resolved";
    public const string PartiallyResolved = "partially_resolved";
    public const string UnresolvedNoMatch = "unresolved_no_match";
    public const string AssociationFailed = "association_failed";
    public const string UnsupportedSemantics = "unsupported_semantics";
}

/// <summary>
/// Name of the program's folder under the temp directory (update downloads and scripts).
/// </summary>
internal static class GuiLaunchHelper
{
    public const string TempDirectoryName = "WeChatDecrypt.Desktop";
}

/// <summary>
/// The licence that the sign-in server confirmed with a sign-in answer.
/// </summary>
public sealed class LicenseVerifyResponse
{
}

/// <summary>
/// MessageInfo.ParseStatus values of messages kept from an account snapshot before they could be
/// decoded.
/// </summary>
internal static class AccountSnapshotMessageParseStatuses
{
    public const string Pending = "pending";
    public const string Failed = "failed";
}

/// <summary>
/// The part of the adb client that formats transfer sizes.
/// </summary>
internal static class AdbClient
{
    /// <summary>
    /// Bytes in the largest unit that keeps the number at 1 or more: 1536 gives "1.5 KB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return unit == 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{bytes} B")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value:0.#} {units[unit]}");
    }
}

/// <summary>
/// Names of the per-process work folders under the runtime root.
/// </summary>
internal static class WorkDirectory
{
    public const string SessionPrefix = "session-";
}

/// <summary>
/// System sessions that are not people: helpers, news and notification accounts.
/// </summary>
internal static class WellKnownSessionUsernames
{
    private static readonly HashSet<string> Usernames = new(StringComparer.OrdinalIgnoreCase)
    {
        "weixin", "filehelper", "fmessage", "floatbottle", "medianote", "notifymessage", "newsapp", "qmessage", "qqmail", "tmessage",
        "brandsessionholder", "brandservicesessionholder", "notification_messages", "opencustomerservicemsg",
    };

    public static bool Contains(string username) => Usernames.Contains(username);
}

/// <summary>
/// Roles of the chat message databases: the live one and the older, split-off history files.
/// </summary>
internal static class MessageDatabaseRoles
{
    public const string Primary = "message";
    public const string History = "message_history";
}

/// <summary>
/// Texts and the database role of the hard-link media import.
/// </summary>
internal static class Wcf2McfText
{
    public const string HardlinkDecryptedDatabaseMissing = "硬链接数据库尚未解密，无法读取媒体索引";
    public const string HardlinkAccountRootMissing = "缺少账号目录，无法解析硬链接媒体路径";
}

internal static class WcfDatabase
{
    public const string RoleHardlink = "hardlink";
}

/// <summary>
/// The image keys to try, in order.
/// </summary>
public sealed class KeyMaterialSet
{
    private readonly ReadOnlyMemory<byte>[] keys;

    public KeyMaterialSet(IEnumerable<byte[]> keys)
        => this.keys = keys.Where(static key => key is { Length: > 0 }).Select(static key => new ReadOnlyMemory<byte>(key.ToArray())).ToArray();

    public int KeyCount() => keys.Length;

    public ReadOnlyMemory<byte> GetKey(int index) => keys[index];
}

/// <summary>
/// Reads the image md5 out of a packed resource blob.
/// </summary>
internal static class RestrictedByteReader
{
    /// <summary>
    /// The first run of exactly 32 ASCII hex digits in the blob, lowercased; null when there is
    /// none.
    /// </summary>
    public static string? FindFixedMd5Hex(byte[] packed)
    {
        var run = 0;
        for (var index = 0; index <= packed.Length; index++)
        {
            if (index < packed.Length && Uri.IsHexDigit((char)packed[index]))
            {
                run++;
                continue;
            }
            if (run == 32)
                return System.Text.Encoding.ASCII.GetString(packed, index - 32, 32).ToLowerInvariant();
            run = 0;
        }
        return null;
    }
}

/// <summary>
/// File names of the chat images and videos in an iOS account folder (Img/&lt;user hash&gt;/):
/// &lt;local id&gt;.pic_thum is the thumbnail, .pic_hd the full image and .pic the middle one.
/// </summary>
internal static class UserMediaPathResolver
{
    public const string ChatImageDirectory = "Img";
    public const string ThumbnailSuffix = ".pic_thum";
    public const string HdImageSuffix = ".pic_hd";
    public const string MiddenHdImageSuffix = ".pic";
    public const string JpgExtension = ".jpg";
    public const string PngExtension = ".png";
    public const string GifExtension = ".gif";
    public const string BmpExtension = ".bmp";
    public const string WebpExtension = ".webp";
    public const string Mp4Extension = ".mp4";
}

/// <summary>
/// MessageInfo.ParseStatus values of iOS messages whose content is zstd compressed.
/// </summary>
internal static class IosCompressionCodec
{
    public const string ParseStatus = "ok";
    public const string MissingDictionaryForDeferred = "zstd_dictionary_missing_deferred";
    public const string DataCorruptedDegraded = "zstd_data_corrupted_degraded";
}

/// <summary>
/// The answer of SQLite's quick_check for a sound database.
/// </summary>
internal static class IosDatabaseQuickCheckStatus
{
    public const string Passed = "ok";
}

/// <summary>
/// The iOS chat databases in an account's DB folder.
/// </summary>
internal static class IosSessionCatalog
{
    public const string SearchPattern = "message_*.sqlite";
}

/// <summary>
/// Folder of the copied chat media under the offline cache directory.
/// </summary>
internal static class MediaCacheLayout
{
    public const string Root = "media";
}

/// <summary>
/// Messages of the contact search import.
/// </summary>
internal static class ContactSearchLocalizedStrings
{
    public const string ContactSearchDatabaseUnavailable = "联系人搜索库不可用";
    public const string ContactDatabaseUnavailable = "联系人库不可用";
    public const string MissingShadowTable = "缺少影子表: ";
    public const string MissingRequiredShadowColumnPrefix = "影子表缺少必需列";
}

internal static class SourceDatabaseRoles
{
    public const string ContactSearch = "contact_search";
}

/// <summary>
/// Folder of the message resources (images, videos, files) in a PC account folder.
/// </summary>
internal static class WeChatDatabaseCatalog
{
    public static class MessageResourceDefinition
    {
        public const string DirectoryName = "msg";
    }
}

/// <summary>
/// Video and file folders under the message resources, and the read of the video rows of the
/// resource database: chat username, create time and the packed resource blob.
/// </summary>
internal static class WeChatMessageResources
{
    public const string VideoDirectoryName = "video";
    public const string FileDirectoryName = "file";
    public const string Mp4Extension = ".mp4";

    public const string VideoResourceRowsSql =
        "SELECT n.user_name, r.message_create_time, r.packed_info FROM MessageResourceInfo r" +
        " JOIN ChatName2Id n ON n.rowid = r.chat_id WHERE r.message_local_type = 43";
}

/// <summary>
/// Input kinds of the search-index rejections: a row that could not be read, or a document draft
/// that could not be built.
/// </summary>
internal static class ImportSkipCodes
{
    public const string ParseFailed = "parse_failed";
    public const string DraftFailed = "draft_failed";
}

/// <summary>
/// Roles that the unified search documents carry when their source row names none.
/// </summary>
internal static class UnifiedSearchDatabaseRoles
{
    public const string ChatMessage = MessageDatabaseRoles.Primary;
    public const string Favorite = FavoriteImportResult.DatabaseRole;
}

internal static class FavoriteSearchImportCodes
{
    public const string RawRowCountConflict = "raw_row_count_conflict";
}

internal static class DecryptedDatabaseRole
{
    public const string FavoriteSearch = "favorite_search";
}

/// <summary>
/// Columns of the favourite search table, an FTS5 content table: its row id, then the declared
/// columns as c0, c1, … in order (favourite id, type, update time, searchable text).
/// </summary>
internal static class FavoriteSearchSchemaAnalyzer
{
    public const string IdColumn = "id";
    public const string FavoriteIdColumn = "c0";
    public const string FavoriteTypeColumn = "c1";
    public const string UpdateTimeColumn = "c2";
    public const string FacetContentColumn = "c3";
}
