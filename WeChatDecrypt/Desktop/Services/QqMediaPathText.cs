namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// nt_data 目录下 QQ 媒体文件的子目录名与文件名后缀。
/// </summary>
internal static class QqMediaPathText
{
    public const string OriginalImageDirectoryName = "Ori";
    public const string ThumbImageDirectoryName = "Thumb";
    public const string VoiceDirectoryName = "Ptt";
    public const string AnyFileWildcard = "*";
    // QqMediaIndex drops exactly two characters for this suffix.
    public const string ThumbnailSuffixWithHyphen = "_0";
    // QqMediaIndex drops exactly four characters for this suffix; names are lowercased first.
    public const string QuickLookSuffix = "_ql0";
}

/// <summary>QQ 媒体导入前定位 nt_data 目录用的目录名。</summary>
internal static class QqImageMediaImportEligibilityText
{
    public const string NtDataDirectoryName = "nt_data";
}

/// <summary>QqMediaIndex 挑选 QQ 消息时比对的来源角色。</summary>
internal static class QqMediaIndexText
{
    public const string QqMediaDatabaseRole = WeChatDecrypt.Recovery.Core.Qq.QqSourceSchema.Role;
}
