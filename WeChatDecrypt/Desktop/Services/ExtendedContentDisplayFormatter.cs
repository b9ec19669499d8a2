using System.Net;
using System.Text.RegularExpressions;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 扩展内容(收藏、朋友圈、支付等)详情共用的显示格式:显示名解析、时间、HTML 文本与收藏类型名。
/// </summary>
public static partial class ExtendedContentDisplayFormatter
{
    private static readonly Regex LineBreakTag = new(@"<\s*(br|/p|/div)\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex TrailingMarker = new(@"\s*\[[^\[\]]*\]\s*$", RegexOptions.Compiled);

    /// <summary>把原始 id 换成 displayNames 中的显示名;没有映射时返回去掉空白的原值,空值返回空串。</summary>
    public static string ResolveDisplayName(string? raw, IReadOnlyDictionary<string, string> displayNames)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var key = raw.Trim();
        return displayNames.TryGetValue(key, out var name) && !string.IsNullOrWhiteSpace(name) ? name.Trim() : key;
    }

    /// <summary>Unix 时间(秒,或 13 位毫秒)转本地时间文本;缺失或非正数返回空串。</summary>
    public static string FormatUnixTime(long? timestamp)
    {
        if (timestamp is not > 0) return string.Empty;
        var value = timestamp.Value;
        try
        {
            var time = value >= 100_000_000_000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(value)
                : DateTimeOffset.FromUnixTimeSeconds(value);
            return time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (ArgumentOutOfRangeException)
        {
            return string.Empty;
        }
    }

    /// <summary>去掉 HTML 标签、换行标签转为换行、解码实体;null 原样返回。</summary>
    public static string? NormalizeHtmlText(string? text)
    {
        if (text is null) return null;
        var withBreaks = LineBreakTag.Replace(text, "\n");
        return WebUtility.HtmlDecode(AnyTag.Replace(withBreaks, string.Empty)).Trim();
    }

    /// <summary>去掉文本末尾的 [..] 标记。</summary>
    public static string StripTrailingMarker(string text) => TrailingMarker.Replace(text, string.Empty);

    /// <summary>收藏条目类型号对应的类型名;未知类型返回空串。</summary>
    public static string GetTypeLabel(int favoriteType) => favoriteType switch
    {
        1 => "文本",
        2 => "图片",
        3 => "语音",
        4 => "视频",
        5 => "链接",
        6 => "位置",
        7 => "音乐",
        8 => "文件",
        14 => "聊天记录",
        16 => "小视频",
        18 => "笔记",
        _ => string.Empty,
    };
}
