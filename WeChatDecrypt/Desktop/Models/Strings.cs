namespace WeChatDecrypt.Desktop.Models;

/// <summary>Readable texts of the session list and the favourites import.</summary>
public static class Strings
{
    public const string SessionAvatarDefault = "?";
    public const string SessionCountSuffix = " 条";
    public const string FavoriteDatabaseMissing = "收藏数据库不存在";
    public const string FavoriteAccountRootInvalid = "账号目录无效";
    public const string FavoriteDatabaseFailure = "收藏数据库完整性检查失败：";
    public const string Ok = "ok";
    public const string ProxyLineSeparator = "; ";
}
