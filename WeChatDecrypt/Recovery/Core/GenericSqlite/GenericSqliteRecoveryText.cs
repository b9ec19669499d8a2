/*
 * Texts of the generic deleted-record scanner: failure reasons, the value kinds a recovered column
 * carries, the schema names it matches, and the preview format.
 */
namespace WeChatDecrypt.Recovery.Core.GenericSqlite;

internal static class GenericSqliteRecoveryText
{
    internal static string FormatSourceFileNotFound() => "源数据库文件不存在。";
    internal static string SourceTooSmall() => "源文件小于 SQLite 文件头。";
    internal static string SourceReadFailed() => "无法读取源文件头。";
    internal static string SourceUnavailab() => "源文件不可用：";
    internal static string SourceAccessDenied() => "无权读取源文件。";
    internal static string NotSqliteDatabase() => "源文件不是 SQLite 数据库。";
    internal static string FormatPageSizeInvalid(int pageSize) => $"页大小无效：{pageSize}";
    internal static string SourceEmpty() => "源数据库没有页。";
    internal static string FreelistPagePlaceholder() => "(freelist)";
    internal static string ScanTerminatedPrefix() => "扫描中止：";
    internal static string KindNull() => "null";
    internal static string KindInteger() => "integer";
    internal static string KindReal() => "real";
    internal static string KindBlob() => "blob";
    internal static string KindText() => "text";
    internal static string KindInvalid() => "invalid";
    internal static string MasterTypeTable() => "table";
    internal static string SqliteInternalTablePrefix() => "sqlite_";
    internal static string PreviewCellSeparator() => " | ";
    internal static string PreviewTruncationSuffix() => "…";
}
