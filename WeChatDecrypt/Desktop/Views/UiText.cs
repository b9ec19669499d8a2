namespace WeChatDecrypt.Desktop.Views;

/// <summary>Readable texts of the LAN backup transfer window.</summary>
internal static class UiText
{
    internal static class Selection
    {
        public const string BackupUpdated = "选择备份保存位置";
    }

    internal static class Common
    {
        public const string Copied = "已复制";
        public const string CopyFailed = "复制失败";
    }
}
