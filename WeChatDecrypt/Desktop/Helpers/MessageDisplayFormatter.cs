/*
 * Turns stored chat message records into display text for a message list: titles, subtitles,
 * detail and status lines, quote and file summaries, and paths of media that can be opened. Most
 * members read the message's XML content through TryParseXml, then find elements with
 * GetFirstElementByLocalName. The type constants pick the branch, and the source database role
 * (Android, iOS or other) changes which hints appear. File paths are checked on disk through
 * File.Exists and FileTypeChecker on every call, so the same message can give different results
 * over time. The class holds no mutable state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ComInterop;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.Helpers;

public static class MessageDisplayFormatter
{
    /// <summary>
    /// Message type codes as stored in MessageType; the switches below use both these names and the
    /// same values as raw literals.
    /// </summary>
    public const int TypeText = 1;
    public const int TypeImage = 3;
    public const int TypeVoice = 34;
    public const int TypeVideo = 43;
    public const int TypeEmoji = 47;
    public const int TypeLocation = 48;
    public const int TypeApp = 49;
    public const int TypeSystem = 10000;
    internal const string UnsupportedFileHint = "此类型文件为安全起见不支持直接运行，请使用「另存为」导出后自行确认";
    public const string AndroidMissingVoiceHint = "此备份未关联到可播放的本地语音：文件可能未包含或格式尚未支持";

    /// <summary>
    /// Extensions accepted by IsSupportedFileType, compared case-insensitively so ".MP4" matches
    /// too.
    /// </summary>
    private static readonly HashSet<string> MediaFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".3gp",
        ".aac",
        ".avi",
        ".flac",
        ".flv",
        ".gif",
        ".jpeg",
        ".jpg",
        ".m4a",
        ".m4v",
        ".mkv",
        ".mov",
        ".mp3",
        ".mp4",
        ".mpeg",
        ".mpg",
        ".ogg",
        ".opus",
        ".png",
        ".silk",
        ".wav",
    };

    /// <summary>
    /// For type 49, ParseAppMessage gives a bracketed kind label plus the trimmed title. Quotes
    /// show the title alone, other cards show "label：title", and both fall back to the label when
    /// the title is blank. Voice and video get a duration suffix only when a positive length
    /// parses. Unknown types go to BuildFallbackUnknownTitle.
    /// </summary>
    public static string GetTitle(MessageInfo msg) => msg.MessageType switch
    {
        1 => msg.Content ?? string.Empty,
        3 => "[图片]",
        34 => TryGetVoiceDurationSeconds(msg.Content) is { } voiceSeconds
            ? $"[语音 {voiceSeconds} ''']"
            : "[语音]",
        43 => TryGetVideoDurationSeconds(msg.Content) is { } videoSeconds
            ? $"[视频 {videoSeconds} ''']"
            : "[视频]",
        47 => "[动画表情]",
        48 => GetLocationTitle(msg.Content),
        49 => ParseAppMessage(msg.Content) is { } app
            ? app.IsReferQuote()
                ? string.IsNullOrWhiteSpace(app.GetDetail2()) ? app.Title2 : app.GetDetail2()!
                : string.IsNullOrWhiteSpace(app.GetDetail2()) ? app.Title2 : $"{app.Title2}：{app.GetDetail2()}"
            : "[卡片消息]",
        _ => BuildFallbackUnknownTitle(msg),
    };

    /// <summary>
    /// Only app messages get a subtitle: the trimmed url element cut to 120 chars, or, when the
    /// content has no appmsg element, its plain text cut to 80. An appmsg with a blank url gives
    /// null.
    /// </summary>
    public static string? GetSubtitle(MessageInfo msg)
    {
        if (msg.MessageType is TypeApp)
        {
            var app = ParseAppMessage(msg.Content);
            if (app is not null && !string.IsNullOrWhiteSpace(app.GetSubtitle2()))
                return ShortenText(app.GetSubtitle2()!, 120);
            if (app is null &&
                ExtractPlainText(msg.Content) is { Length: > 0 } fallback)
                return ShortenText(fallback, 80);
        }
        return null;
    }

    /// <summary>
    /// The location element is matched case-insensitively, the root included. Example: poiname "A"
    /// and label "B" show both, with B in full-width parentheses. If they are equal, or one is
    /// blank, only the non-empty one shows.
    /// </summary>
    private static string GetLocationTitle(string? content)
    {
        var root = TryParseXml(content);
        var location = root?.DescendantsAndSelf()
            .FirstOrDefault(x => string.Equals(x.Name.LocalName, "location", StringComparison.OrdinalIgnoreCase));
        var poiName = ((string?)location?.Attribute("poiname") ?? string.Empty).Trim();
        var label = ((string?)location?.Attribute("label") ?? string.Empty).Trim();

        if (poiName.Length > 0 && label.Length > 0 && !string.Equals(poiName, label, StringComparison.Ordinal))
            return $"[位置] {poiName}（{label}）";

        var displayLabel = poiName.Length > 0 ? poiName : label;
        return displayLabel.Length > 0 ? $"[位置] {displayLabel}" : "[位置]";
    }

    /// <summary>
    /// Android messages skip all type logic and show the raw content when it is not blank. Because
    /// Android returns here, the IsMobileWechatBackupMessage checks below are true only for iOS
    /// sources. Switch arms with when guards are tried top to bottom, so the missing-voice arm must
    /// stay above the plain voice arm, and the emoji arms run from most to least specific.
    /// </summary>
    public static string? GetDetail(MessageInfo msg)
    {
        if (string.Equals(msg.SourceDatabaseRole, MessageStoreSourceKinds.Android, StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(msg.Content))
                return msg.Content;
            return null;
        }

        return msg.MessageType switch
        {
            TypeImage => GetImagePath(msg) is not null
                ? IsMobileWechatBackupMessage(msg) && GetOriginalImagePath(msg) is null
                    ? "原图不存在"
                    : null
                : FileTypeChecker.IsLegacyDatFile(msg.ThumbnailPath) || FileTypeChecker.IsLegacyDatFile(msg.FilePath)
                    ? "本地图片不存在"
                    : IsMobileWechatBackupMessage(msg)
                        ? "原图不存在"
                        : string.Equals(msg.SourceDatabaseRole, MessageStoreSourceKinds.Ios, StringComparison.Ordinal)
                            ? "相册图片不包含在当前备份中"
                            : TryGetImageSizeText(msg.Content) is { } size
                                ? $"时长 {size}s"
                                : "图片未下载到本机",
            TypeVoice when string.IsNullOrWhiteSpace(msg.FilePath) || !File.Exists(msg.FilePath) =>
                IsMobileWechatBackupMessage(msg)
                    ? "本地语音文件不存在"
                    : "本地语音文件不存在，可能需要先解密",
            TypeVoice => "点击播放或另存为",
            TypeEmoji when IsMobileWechatBackupMessage(msg)
                && string.Equals(Path.GetExtension(msg.FilePath), ".silk", StringComparison.OrdinalIgnoreCase)
                && GetImagePath(msg) is not null => "播放或另存为",
            TypeEmoji when GetImagePath(msg) is not null => null,
            TypeEmoji when IsMobileWechatBackupMessage(msg) => "表情图未入库",
            TypeEmoji => !string.IsNullOrWhiteSpace(msg.EmoticonStatusNote)
                ? msg.EmoticonStatusNote
                : GetEmojiMd5(msg.Content) is { } md5
                    ? "MD5 " + ShortenText(md5, 16)
                    : null,
            _ => null,
        };
    }

    /// <summary>
    /// Prefers the trimmed plain child of the first sysmsg element. Otherwise it uses the extracted
    /// text, or the trimmed raw content, each cut to 120 chars plus "...". Null content yields an
    /// empty string.
    /// </summary>
    public static string? GetSystemText(MessageInfo msg)
    {
        var root = TryParseXml(msg.Content);
        var sysMsg = GetFirstElementByLocalName(root, "sysmsg");
        var plainText = ((string?)sysMsg?.Element("plain"))?.Trim();
        if (!string.IsNullOrEmpty(plainText))
            return ShortenText(plainText, 120);

        var fallback = ExtractPlainText(msg.Content);
        if (string.IsNullOrEmpty(fallback))
            fallback = (msg.Content ?? string.Empty).Trim();
        return ShortenText(fallback, 120);
    }

    /// <summary>
    /// Only appmsg type 6 counts as a file attachment.
    /// </summary>
    public static FileAttachmentInfo? GetFileAttachment(MessageInfo msg)
    {
        if (msg.MessageType != TypeApp)
            return null;

        var root = TryParseXml(msg.Content);
        var appMsg = GetFirstElementByLocalName(root, "appmsg");
        if (appMsg is null || (string?)appMsg.Element("type") != "6")
            return null;

        var attachInfo = GetFirstElementByLocalName(appMsg, "appattach");
        // The success flag is discarded; a missing or unparsable totallen leaves 0, which
        // GetMediaDetailText treats as an unknown size.
        _ = long.TryParse((string?)attachInfo?.Element("totallen"), out var totalLength);
        return new FileAttachmentInfo
        {
            Title = ((string?)appMsg.Element("title"))?.Trim() ?? string.Empty,
            TotalLength = totalLength,
            AttachmentId = ((string?)attachInfo?.Element("attachid"))?.Trim(),
        };
    }

    public static bool IsFileMessage(MessageInfo msg) => GetFileAttachment(msg) is not null;

    /// <summary>
    /// Requires appmsg type 57 that contains a refermsg element. An unparsable type or createtime
    /// becomes 0, and a quote with neither a display name nor a summary is returned as null.
    /// </summary>
    public static ReferQuoteInfo? GetReferQuote(MessageInfo msg)
    {
        if (msg.MessageType != TypeApp)
            return null;

        var root = TryParseXml(msg.Content);
        var appMsg = GetFirstElementByLocalName(root, "appmsg");
        if (appMsg is null || (string?)appMsg.Element("type") != "57")
            return null;

        var refermsg = GetFirstElementByLocalName(appMsg, "refermsg");
        if (refermsg is null)
            return null;

        _ = long.TryParse((string?)refermsg.Element("type"), out var quotedType);
        _ = long.TryParse((string?)refermsg.Element("createtime"), out var quoteCreateTime);
        var displayName = ((string?)refermsg.Element("displayname"))?.Trim() ?? string.Empty;
        var summary = NormalizeQuoteSummary(
            ((string?)refermsg.Element("content"))?.Trim() ?? string.Empty,
            quotedType);

        if (displayName.Length == 0 && summary.Length == 0)
            return null;

        return new ReferQuoteInfo
        {
            DisplayName = displayName,
            Summary = summary,
            QuotedType = quotedType,
            QuoteCreateTime = quoteCreateTime,
            QuoteServerId = ((string?)refermsg.Element("svrid"))?.Trim(),
        };
    }

    /// <summary>
    /// Joins name and summary with ": ", or returns whichever one is non-empty.
    /// </summary>
    public static string? GetReferQuoteText(MessageInfo msg)
    {
        var quote = GetReferQuote(msg);
        if (quote is null)
            return null;

        if (quote.DisplayName.Length == 0)
            return quote.Summary;
        if (quote.Summary.Length == 0)
            return quote.DisplayName;
        return $"{quote.DisplayName}: {quote.Summary}";
    }

    /// <summary>
    /// Plain text has its whitespace collapsed and is cut at 60. Text starting with "&lt;" goes
    /// first to RecallRecoveryService.ExtractQuoteText, and a changed result counts as extracted.
    /// Otherwise the XML's concatenated text is used. If that text is empty or the XML won't parse,
    /// the summary is a bracketed label for the quoted type.
    /// </summary>
    private static string NormalizeQuoteSummary(string summary, long quotedType)
    {
        if (summary.Length == 0)
        {
            return DescribeQuotedMessageType(quotedType);
        }

        if (!summary.StartsWith("<", StringComparison.Ordinal))
        {
            return ShortenText(CollapseWhitespace(summary), 60);
        }

        var recalledSummary = RecallRecoveryService.ExtractQuoteText(summary);
        if (!string.Equals(recalledSummary, summary, StringComparison.Ordinal))
        {
            return ShortenText(recalledSummary, 60);
        }

        var root = TryParseXml(summary);
        if (root is not null)
        {
            var text = CollapseWhitespace(root.Value);
            if (text.Length > 0)
            {
                return ShortenText(text, 60);
            }
        }

        return DescribeQuotedMessageType(quotedType);
    }

    /// <summary>
    /// Codes 1 and 42 are literals; 42 has no named constant in this class.
    /// </summary>
    private static string DescribeQuotedMessageType(long quotedType) => quotedType switch
    {
        1 => "[文本]",
        TypeImage => "[图片]",
        TypeVoice => "[语音]",
        TypeVideo => "[视频]",
        TypeEmoji => "[动画表情]",
        TypeLocation => "[位置]",
        TypeApp => "[卡片]",
        42 => "[名片]",
        _ => "[引用消息]",
    };

    /// <summary>
    /// A null separator array splits on any whitespace, and RemoveEmptyEntries drops the empty
    /// pieces between runs, so "a \n\t b" becomes "a b".
    /// </summary>
    private static string CollapseWhitespace(string value) =>
        string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public static bool IsMediaActionMessage(MessageInfo msg) =>
        msg.MessageType is TypeVideo || IsFileMessage(msg);

    /// <summary>
    /// The path root is skipped so a drive colon passes. Any later colon rejects the path, and so
    /// does an extension outside the set; a path with no extension gives "", which is never in the
    /// set.
    /// </summary>
    internal static bool IsSupportedFileType(string filePath)
    {
        var root = Path.GetPathRoot(filePath);
        var pathBody = filePath.AsSpan(root?.Length ?? 0);
        return pathBody.Contains(':') is false && MediaFileExtensions.Contains(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Images need FilePath to be an existing supported original; a thumbnail alone does not count.
    /// Videos and file messages need FilePath to exist. Every other type returns false.
    /// </summary>
    public static bool HasOpenableMedia(MessageInfo msg)
    {
        if (msg.MessageType == TypeImage)
            return GetOriginalImagePath(msg) is not null;
        return IsMediaActionMessage(msg) &&
               !string.IsNullOrWhiteSpace(msg.FilePath) &&
               File.Exists(msg.FilePath);
    }

    /// <summary>
    /// Null means either nothing to report or not a media message. The checks run in order: empty
    /// path, then missing file, then unsupported extension.
    /// </summary>
    public static string? GetMediaStatusText(MessageInfo msg)
    {
        if (!IsMediaActionMessage(msg))
            return null;
        // No braces are used here: the else binds to the inner if, so non-mobile sources with an
        // empty path get the not-decrypted hint.
        if (string.IsNullOrWhiteSpace(msg.FilePath))
            if (IsMobileWechatBackupMessage(msg))
                return msg.MessageType == TypeVideo && GetVideoThumbnailPath(msg) is not null
                    ? "原视频未下载"
                    : "文件未下载";
            else
                return "文件未解密";
        if (!File.Exists(msg.FilePath))
            return "文件不存在";
        if (!IsSupportedFileType(msg.FilePath))
            return "此类型文件为安全起见不支持直接运行，请使用「另存为」导出后自行确认";
        return null;
    }

    public static bool IsAndroidWechatMessage(MessageInfo message)
    {
        return string.Equals(message.SourceDatabaseRole, MessageStoreSourceKinds.Android, StringComparison.Ordinal);
    }

    /// <summary>
    /// True for Android or iOS source roles, compared ordinally.
    /// </summary>
    public static bool IsMobileWechatBackupMessage(MessageInfo message)
    {
        return IsAndroidWechatMessage(message) ||
               string.Equals(message.SourceDatabaseRole, MessageStoreSourceKinds.Ios, StringComparison.Ordinal);
    }

    public static string GetImageActionLabel(MessageInfo message)
    {
        return IsAndroidWechatMessage(message) ? "预览原图" : "打开所在文件夹";
    }

    /// <summary>
    /// Videos use FilePath's file name. File messages prefer the attachment title and fall back to
    /// FilePath's name. Everything else gives null.
    /// </summary>
    public static string? GetMediaFileName(MessageInfo msg)
    {
        if (msg.MessageType is TypeVideo)
            return string.IsNullOrWhiteSpace(msg.FilePath) ? null : Path.GetFileName(msg.FilePath);

        var attachment = GetFileAttachment(msg);
        return attachment is null
            ? null
            : string.IsNullOrWhiteSpace(attachment.Title)
                ? string.IsNullOrWhiteSpace(msg.FilePath) ? null : Path.GetFileName(msg.FilePath)
                : attachment.Title;
    }

    /// <summary>
    /// Videos show the playlength attribute as seconds when it is positive. Files show
    /// FormatFileSize of totallen when it is positive.
    /// </summary>
    public static string? GetMediaDetailText(MessageInfo msg)
    {
        if (msg.MessageType is TypeVideo)
        {
            var root = TryParseXml(msg.Content);
            var videoMsg = GetFirstElementByLocalName(root, "videomsg");
            return long.TryParse((string?)videoMsg?.Attribute("playlength"), out var seconds) && seconds > 0
                ? $"{seconds}s"
                : null;
        }

        var attachment = GetFileAttachment(msg);
        return attachment is null || attachment.TotalLength <= 0
            ? null
            : FormatFileSize(attachment.TotalLength);
    }

    public static string? GetVideoThumbnailPath(MessageInfo msg) =>
        msg.MessageType is TypeVideo && FileTypeChecker.IsExistingSupportedFile(msg.ThumbnailPath)
            ? msg.ThumbnailPath
            : null;

    /// <summary>
    /// Only FilePath is treated as the original; GetImagePath prefers the thumbnail instead.
    /// </summary>
    public static string? GetOriginalImagePath(MessageInfo msg)
    {
        return msg.MessageType is TypeImage && FileTypeChecker.IsExistingSupportedFile(msg.FilePath)
            ? msg.FilePath
            : null;
    }

    /// <summary>
    /// Returns ThumbnailPath, or else FilePath, whichever FileTypeChecker first reports as an
    /// existing supported file.
    /// </summary>
    public static string? GetImagePath(MessageInfo msg)
    {
        if (msg.MessageType is not (TypeImage or TypeEmoji))
            return null;

        return FirstExistingPath(msg.ThumbnailPath) ?? FirstExistingPath(msg.FilePath);
    }

    private static string? FirstExistingPath(string? path) =>
        FileTypeChecker.IsExistingSupportedFile(path) ? path : null;

    /// <summary>
    /// Maps the appmsg type to a bracketed label; "33" and "36" share one label, and a missing or
    /// unknown type gets the generic card label. Type "57" marks a quote. The trimmed title becomes
    /// the detail and the url the subtitle, and either may be null.
    /// </summary>
    private static ParsedAppMessage? ParseAppMessage(string? content)
    {
        var appMsg = GetFirstElementByLocalName(TryParseXml(content), "appmsg");
        if (appMsg is null)
            return null;

        var appType = (string?)appMsg.Element("type");
        var app = new ParsedAppMessage
        {
            Title2 = appType switch
            {
                "5" => "[链接]",
                "6" => "[文件]",
                "19" => "[聊天记录]",
                "33" or "36" => "[小程序]",
                "57" => "[引用]",
                "2000" => "[转账]",
                _ => "[卡片消息]",
            },
        };
        app.SetReferQuote(appType == "57");
        app.SetDetail(((string?)appMsg.Element("title"))?.Trim());
        app.SetSubtitle(((string?)appMsg.Element("url"))?.Trim());
        return app;
    }

    /// <summary>
    /// voicelength is in milliseconds and is rounded to the nearest second with a floor of 1.
    /// Math.Round rounds halves to even, so 400 gives 1, 2500 gives 2 and 3500 gives 4.
    /// </summary>
    private static int? TryGetVoiceDurationSeconds(string? content)
    {
        var root = TryParseXml(content);
        var voiceMsg = GetFirstElementByLocalName(root, "voicemsg");
        if (!long.TryParse((string?)voiceMsg?.Attribute("voicelength"), out var milliseconds) || milliseconds <= 0)
            return null;
        return Math.Max(1, (int)Math.Round(milliseconds / 1000d));
    }

    /// <summary>
    /// playlength is already in seconds, so it is only checked to be positive.
    /// </summary>
    private static int? TryGetVideoDurationSeconds(string? content)
    {
        var root = TryParseXml(content);
        var videoMsg = GetFirstElementByLocalName(root, "videomsg");
        if (!long.TryParse((string?)videoMsg?.Attribute("playlength"), out var seconds) || seconds <= 0)
            return null;
        return (int)seconds;
    }

    /// <summary>
    /// Reads the first positive playlength or voicelength attribute on the img element, in that
    /// order, and formats it through FormatFileSize.
    /// </summary>
    private static string? TryGetImageSizeText(string? content)
    {
        var imgMsg = GetFirstElementByLocalName(TryParseXml(content), "img");
        if (imgMsg is null)
            return null;

        foreach (var attrName in new[] { "playlength", "voicelength" })
        {
            if (!long.TryParse((string?)imgMsg.Attribute(attrName), out var value) || value <= 0)
                continue;
            return FormatFileSize(value);
        }

        return null;
    }

    /// <summary>
    /// androidmd5 is read only when the md5 attribute is absent. An empty md5 attribute is not
    /// replaced, and it ends as null.
    /// </summary>
    public static string? GetEmojiMd5(string? content)
    {
        var emojiMsg = GetFirstElementByLocalName(TryParseXml(content), "emoji");
        var md5 = (string?)emojiMsg?.Attribute("md5")
                  ?? (string?)emojiMsg?.Attribute("androidmd5");
        return string.IsNullOrWhiteSpace(md5) ? null : md5;
    }

    /// <summary>
    /// Below 1 MiB the value is shown in KB, floored at 1: 512 bytes gives "1 KB" and 1536 gives
    /// "1.5 KB". 1,572,864 bytes gives "1.5 MB". "0.#" uses the current culture's decimal
    /// separator.
    /// </summary>
    private static string FormatFileSize(long byteCount)
    {
        if (byteCount < 1024 * 1024)
            return $"{Math.Max(1, byteCount / 1024d):0.#} KB";
        return $"{byteCount / 1024d / 1024d:0.#} MB";
    }

    /// <summary>
    /// Uses the XML text value when the content parses, otherwise the raw content. CDATA markers
    /// are stripped because raw text keeps them.
    /// </summary>
    private static string ExtractPlainText(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return string.Empty;

        var root = TryParseXml(content);
        var candidate = root?.Value ?? content;
        return candidate.Replace("<![CDATA[", string.Empty)
            .Replace("]]>", string.Empty)
            .Trim();
    }

    /// <summary>
    /// The output is the type number in brackets, followed by up to 80 chars of extracted text when
    /// there is any.
    /// </summary>
    private static string BuildFallbackUnknownTitle(MessageInfo msg)
    {
        var snippet = ExtractPlainText(msg.Content);
        return string.IsNullOrEmpty(snippet)
            ? $"[类型 {msg.MessageType}]"
            : $"[类型 {msg.MessageType}] {ShortenText(snippet, 80)}";
    }

    /// <summary>
    /// A cut string ends with "...", so the result can be up to maxLength + 3 characters long.
    /// </summary>
    private static string ShortenText(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// If the content does not start with "&lt;", a first line made of one token ending in a colon
    /// (for example "abc:") is dropped before parsing. newlineIndex &gt; 1 means at least two
    /// characters come before the newline. A strict parse is tried first. If it fails, the text is
    /// wrapped in a root element so sibling elements or leading text still parse. If both fail, the
    /// result is null.
    /// </summary>
    private static XElement? TryParseXml(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        var working = content.Trim();
        if (!working.StartsWith("<", StringComparison.Ordinal))
        {
            var newlineIndex = working.IndexOf('\n');
            if (newlineIndex > 1)
            {
                var prefix = working[..newlineIndex].TrimEnd('\r');
                // The token before the colon may contain no whitespace, colon or angle bracket, so
                // ordinary text such as "note: hi" is left alone.
                if (prefix.EndsWith(':') &&
                    prefix.Length > 1 &&
                    !prefix[..^1].Any(ch => char.IsWhiteSpace(ch) ||
                                            ch is ':' or '<' or '>'))
                {
                    working = working[(newlineIndex + 1)..].TrimStart();
                }
            }
        }

        if (!working.StartsWith("<", StringComparison.Ordinal))
            return null;

        try
        {
            return XElement.Parse(working);
        }
        catch
        {
            try
            {
                return XElement.Parse($"<root>{working}</root>");
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Checks the root itself first, then descendants in document order. Matching by local name
    /// ignores namespaces.
    /// </summary>
    private static XElement? GetFirstElementByLocalName(XElement? root, string name)
    {
        if (root is null)
            return null;

        if (root.Name.LocalName == name)
            return root;

        return root.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == name);
    }

    /// <summary>
    /// Filled by GetFileAttachment; a TotalLength of 0 means the size was missing or unparsable.
    /// </summary>
    public sealed class FileAttachmentInfo
    {
        public string Title { get; set; } = string.Empty;

        public long TotalLength { get; set; }

        public string? AttachmentId { get; set; }
    }

    /// <summary>
    /// Filled by GetReferQuote; QuotedType and QuoteCreateTime are 0 when they don't parse, and
    /// QuoteServerId is null when svrid is absent.
    /// </summary>
    public sealed class ReferQuoteInfo
    {
        public string DisplayName { get; set; } = string.Empty;

        public string Summary { get; set; } = string.Empty;

        public long QuotedType { get; set; }

        public long QuoteCreateTime { get; set; }

        public string? QuoteServerId { get; set; }
    }

    /// <summary>
    /// Holder filled only by ParseAppMessage and read by GetTitle and GetSubtitle. Title2 holds the
    /// kind label, and the getter/setter pairs carry the title, url and quote flag.
    /// </summary>
    private sealed class ParsedAppMessage
    {
        private string? _detail;
        private string? _subtitle;
        private bool _isReferQuote;

        public string Title2 { get; set; } = "[卡片消息]";

        public string? GetDetail2() => _detail;

        public void SetDetail(string? value) => _detail = value;

        public string? GetSubtitle2() => _subtitle;

        public void SetSubtitle(string? value) => _subtitle = value;

        public bool IsReferQuote() => _isReferQuote;

        public void SetReferQuote(bool value) => _isReferQuote = value;
    }
}
