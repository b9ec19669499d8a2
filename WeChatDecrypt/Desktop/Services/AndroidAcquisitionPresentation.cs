/*
 * Turns Android acquisition records into one synthetic offline chat session and its messages, so
 * the media inventory can be shown in the regular session and message views. The session summary
 * comes from per-category file counts. Each record becomes a message whose type and file paths
 * depend on its category and on whether the file is present on disk. A separate notice message
 * marks a truncated list. Every produced object uses the same inventory username, which is what
 * IsMediaInventorySession matches on.
 */
using System.IO;
using ComInterop;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class AndroidAcquisitionPresentation
{
    public const string MediaInventorySessionUsername = "android-media-inventory";
    public const string MediaInventorySessionDisplayName = "媒体清单";
    public const string MediaSourceRole = "android-acquisition-media";

    public static bool IsMediaInventorySession(string username) =>
        string.Equals(username, MediaInventorySessionUsername, StringComparison.Ordinal);

    public static SessionInfo CreateMediaInventorySession(
        IReadOnlyDictionary<string, long> categoryCounts)
    {
        var totalCount = categoryCounts.Values.Sum();
        // Categories are ordered by count descending, with ties broken by ordinal key. For
        // example, {b:2, a:2, c:5} renders as c:5, then a:2, then b:2.
        var categories = string.Join(
            "，",
            categoryCounts
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"{pair.Key}：{pair.Value}"));
        return new()
        {
            Username = MediaInventorySessionUsername,
            DisplayName = MediaInventorySessionDisplayName,
            LastMessage = totalCount == 0
                ? "未发现可接入的媒体清单"
                : $"{totalCount} 个文件 · {categories}",
            LastMessageTime = null,
            MessageCount = (int)Math.Min(totalCount, int.MaxValue),
            IsOffline = true
        };
    }

    public static IReadOnlyList<MessageInfo> CreateMediaMessages(
        IReadOnlyList<RecoveredEvidenceRecord> records,
        string acquisitionRoot)
    {
        // The root is made absolute and stripped of any trailing separator, so every record's path
        // is combined against the same normalized base.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(acquisitionRoot));
        return records.Select(record => Build(record, root)).ToList();
    }

    private static MessageInfo Build(RecoveredEvidenceRecord record, string root)
    {
        // A null reject reason means the record was accepted and is treated as an image. Any
        // non-null reason becomes the parse status as is.
        var parseStatus = record.RejectReason ?? AndroidAcquisitionImportService.Categories.Image;
        var absolutePath = Path.Combine(root, record.SourceFile);
        // A file path is attached only when the category matches and the file passes its check.
        // Otherwise the message falls back to type 1, with no FilePath or ThumbnailPath.
        var isAcceptedImage = parseStatus == AndroidAcquisitionImportService.Categories.Image &&
                              FileTypeChecker.IsExistingSupportedFile(absolutePath);
        var isAcceptedVoice = parseStatus == AndroidAcquisitionImportService.Categories.Voice &&
                              File.Exists(absolutePath);
        // A missing timestamp shows placeholder text here and becomes CreateTime 0 below.
        var createdAt = record.CreateTime.HasValue
            ? DateTimeOffset.FromUnixTimeSeconds(record.CreateTime.Value).UtcDateTime
                .ToString("yyyy-MM-dd HH:mm:ss") + " UTC"
            : "无明确时间";
        var content =
            $"{record.Content}，{record.SenderName}\n原始文件：{record.SourceFile}\n" +
            $"SHA-256：{record.SourceFileSha256}\n{createdAt}";
        // Each stored link adds one formatted line to the content.
        foreach (var link in MediaMessageLinkService.DeserializeLinks(record.LinkDetail))
            content += "\n" + MediaMessageLinkService.FormatLinkLine(link);
        return new()
        {
            Username = MediaInventorySessionUsername,
            Content = content,
            MessageType = isAcceptedImage ? 3 :
                isAcceptedVoice ? 34 :
                1,
            IsSender = false,
            SenderName = record.SenderName ?? string.Empty,
            CreateTime = record.CreateTime ?? 0,
            ParseStatus = parseStatus,
            SourceDatabaseRole = MediaSourceRole,
            SourceDatabasePath = record.SourceFile,
            SourceTable = string.Empty,
            SourceLocalId = 0,
            FilePath = isAcceptedImage || isAcceptedVoice ? absolutePath : null,
            ThumbnailPath = isAcceptedImage ? absolutePath : null
        };
    }

    /// <summary>
    /// The notice reports how many of the total entries were rendered. It carries CreateTime 0 and
    /// no source path.
    /// </summary>
    public static MessageInfo CreateTruncationNotice(int shown, long total) => new()
    {
        Username = MediaInventorySessionUsername,
        Content = $"⚠️ 列表仅渲染前 {shown} 条，共 {total} 条 — 已截断。",
        MessageType = 10000,
        IsSender = false,
        CreateTime = 0,
        SourceDatabaseRole = MediaSourceRole,
        SourceDatabasePath = string.Empty,
        SourceTable = string.Empty
    };
}
