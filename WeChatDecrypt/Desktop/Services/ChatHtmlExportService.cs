/*
 * Renders a list of chat sessions into a folder of static HTML pages plus one summary index page.
 * ExportHtmlAsync moves the work onto the thread pool. ExportHtml then handles each session in
 * input order: it sorts the messages by time, builds the page with BuildSessionHtml, writes it to
 * the pages subfolder and records an HtmlExportedSession. After the loop it writes the index from
 * those records. Each bubble comes from a per-type builder, which either links a file from the
 * caller's export map through a URL-escaped relative path, inlines the source file as a base64
 * data URI under a size cap, or shows a placeholder. Progress and cancellation are driven per
 * message through a callback.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using WeChatDecrypt.Desktop.Helpers;
using WeChatDecrypt.Desktop.Models;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// HTML 导出：把会话导出为可离线浏览的网页（一会话一个 html + index.html）。
/// 已导出的媒体以相对路径链接，未导出的图片 / 表情以 base64（data URI）内联。
/// </summary>
public static class ChatHtmlExportService
{
    /// <summary>
    /// Stage name placed in every ExportProgressInfo this export reports.
    /// </summary>
    public const string StageWriteHtml = "写入网页";

    /// <summary>单张图片内联上限（8MB，防止极端大图撑爆页面）。</summary>
    private const long ImageInlineLimit = 8 * 1024 * 1024;

    /// <summary>视频封面图内联上限（2MB）。</summary>
    private const long VideoThumbInlineLimit = 2 * 1024 * 1024;

    /// <summary>表情包内联上限（1MB）。</summary>
    private const long EmoticonInlineLimit = 1L * 1024 * 1024;

    /// <summary>
    /// Embedded verbatim into the style element of every session page. The .msg.me/.msg.other,
    /// .bubble.media and .media-* selectors only take effect if the UiStrings fragments appended
    /// below emit the same class names.
    /// </summary>
    private const string SessionCss = "\r\n:root { color-scheme: light; }\r\n* { box-sizing: border-box; }\r\nbody { margin: 0; background: #ebebeb; color: #181818;\r\n  font-family: 'Microsoft YaHei UI', 'PingFang SC', 'Segoe UI', sans-serif; }\r\n.chat { max-width: 860px; margin: 0 auto; padding: 24px 16px 72px; }\r\n.chat-header { text-align: center; margin-bottom: 20px; }\r\n.chat-header h1 { font-size: 20px; margin: 0 0 6px; }\r\n.meta { color: #8a8a8a; font-size: 12px; }\r\n.time-row { text-align: center; margin: 18px 0 10px; }\r\n.time-row span { background: rgba(0,0,0,.12); color: #fff; font-size: 12px;\r\n  padding: 3px 10px; border-radius: 10px; }\r\n.system-row { text-align: center; margin: 10px 0; color: #8a8a8a; font-size: 12.5px; }\r\n.system-row.recalled span { color: #b36b00; }\r\n.msg { display: flex; margin: 12px 0; }\r\n.msg.other { justify-content: flex-start; }\r\n.msg.me { justify-content: flex-end; }\r\n.msg-wrap { max-width: 72%; display: flex; flex-direction: column; }\r\n.msg.me .msg-wrap { align-items: flex-end; }\r\n.sender-name { font-size: 12px; color: #9a9a9a; margin: 0 0 4px 2px; }\r\n.bubble { padding: 9px 12px; border-radius: 8px; background: #fff; font-size: 15px;\r\n  line-height: 1.55; word-break: break-word;\r\n  box-shadow: 0 1px 1px rgba(0,0,0,.06); }\r\n.msg.me .bubble { background: #95ec69; }\r\n.bubble.media { padding: 6px; white-space: normal; }\r\nimg.msg-image { max-width: 280px; max-height: 360px; border-radius: 6px; display: block; }\r\nimg.msg-emoji { max-width: 120px; max-height: 120px; display: block; }\r\n.media-card { display: flex; gap: 10px; align-items: center; min-width: 220px;\r\n  padding: 6px; }\r\n.media-icon { width: 46px; height: 46px; flex: none; border-radius: 6px;\r\n  background: #f0f0f0; display: flex; align-items: center; justify-content: center;\r\n  font-size: 22px; overflow: hidden; }\r\n.media-icon img { width: 100%; height: 100%; object-fit: cover; }\r\n.media-title { font-size: 14px; }\r\n.media-meta { font-size: 12px; color: #8a8a8a; margin-top: 3px; }\r\n.app-subtitle { font-size: 12.5px; color: #8a8a8a; margin-top: 4px; }\r\na { color: #2b6cb0; text-decoration: none; }\r\n.msg.me a { color: #1d4e10; }\r\n.placeholder { color: #9a9a9a; }\r\n";

    private const string IndexCss = "\r\n.index { max-width: 960px; margin: 0 auto; padding: 32px 20px 72px; }\r\n.index-header { margin-bottom: 20px; }\r\n.index-header h1 { font-size: 22px; margin: 0 0 6px; }\r\n.session-table { width: 100%; border-collapse: collapse; background: #fff;\r\n  border-radius: 10px; overflow: hidden; box-shadow: 0 1px 2px rgba(0,0,0,.06); }\r\n.session-table th, .session-table td { text-align: left; padding: 10px 14px;\r\n  font-size: 13.5px; border-bottom: 1px solid #f0f0f0; }\r\n.session-table th { background: #fafafa; color: #666; font-weight: 600; }\r\n.session-table td.num, .session-table th.num { text-align: right; }\r\n.session-table td.dim { color: #8a8a8a; font-size: 12.5px; }\r\n.session-table tr:last-child td { border-bottom: none; }\r\n";

    /// <summary>聊天记录中超过该间隔才插入时间分隔行。</summary>
    private static readonly TimeSpan TimeSeparatorInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// 把多个会话导出为 HTML：每个会话一个 .html 文件 + 一个 index.html 总索引。
    /// 已导出的媒体以相对路径链接（需传入 exportedMedia 映射），未导出的图片 / 表情以 base64 内联。
    /// </summary>
    public static Task<HtmlExportResult> ExportHtmlAsync(
        IReadOnlyList<MediaExportSession> sessions,
        string indexFilePath,
        string? accountLabel = null,
        IReadOnlyDictionary<MessageInfo, string>? exportedMedia = null,
        IProgress<ExportProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Passing the token to Task.Run means an already-cancelled token ends the task as Canceled
        // without running it. Otherwise cancellation is observed inside ExportHtml through
        // ThrowIfCancellationRequested on the same token.
        return Task.Run(
            () => ExportHtml(sessions, indexFilePath, accountLabel, exportedMedia, progress, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// HTML 导出的资源目录：与 index 文件同名并带资源目录后缀。
    /// </summary>
    public static string BuildFilesDirectory(string indexFilePath)
    {
        // The resource folder sits beside the index file and is named after it. For an index path
        // "out\chat.html" the result is "out\chat" followed by UiStrings.FilesDirectorySuffix().
        // GetDirectoryName is null-forgiven, so the path must include a directory part.
        return Path.Combine(Path.GetDirectoryName(indexFilePath)!, Path.GetFileNameWithoutExtension(indexFilePath) + UiStrings.FilesDirectorySuffix());
    }

    /// <summary>
    /// HTML 导出时全部媒体的根目录（资源目录下的媒体子目录）。
    /// </summary>
    public static string BuildMediaRootDirectory(string indexFilePath)
    {
        // The media root is a subfolder of the resource folder, and session pages live in a
        // sibling pages subfolder. Links that ToRelativePath builds from a page to media stored
        // here therefore begin by stepping up one level.
        return Path.Combine(BuildFilesDirectory(indexFilePath), UiStrings.MediaDirectoryName());
    }

    /// <summary>
    /// Pages are written one at a time as each session finishes, and the index is written only
    /// after the loop. A cancellation or I/O failure part-way therefore leaves the earlier pages on
    /// disk with no index file. The returned Sessions list follows the input order.
    /// </summary>
    static HtmlExportResult ExportHtml(
        IReadOnlyList<MediaExportSession> sessions,
        string indexFilePath,
        string? accountLabel,
        IReadOnlyDictionary<MessageInfo, string>? exportedMedia,
        IProgress<ExportProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var filesDirectory = BuildFilesDirectory(indexFilePath);
        // 会话页面位于资源目录下的页面子目录中，页内媒体链接相对于该目录。
        var pagesDirectory = Path.Combine(filesDirectory, UiStrings.PagesDirectoryName());
        // CreateDirectory also creates the resource folder and any missing parents, and it does
        // nothing when they already exist. A page with the same name from an earlier run is
        // overwritten by WriteAllText.
        Directory.CreateDirectory(pagesDirectory);
        // Progress is measured in messages. The sum is taken as long so that a very large export
        // cannot overflow int. A list with no messages gives zero total units.
        var totalUnits = sessions.Sum(static session => (long)session.Messages.Count);
        long completedUnits = 0;
        var lastReportedPercent = -1;
        var result = new HtmlExportResult
        {
            IndexPath = indexFilePath,
            FilesDirectory = filesDirectory
        };

        // This local function captures completedUnits and lastReportedPercent. Unless force is
        // set, it reports only when the Percent computed by ExportProgressInfo changes, so a large
        // session does not send one report per message to the IProgress handler.
        void ReportHtmlProgress(bool force = false)
        {
            var phaseProgress = new ExportProgressInfo(StageWriteHtml, completedUnits, totalUnits);
            if (force || phaseProgress.Percent != lastReportedPercent)
            {
                lastReportedPercent = phaseProgress.Percent;
                progress?.Report(phaseProgress);
            }
        }
        // The forced first report lets listeners see the stage at zero before any message is
        // processed.
        ReportHtmlProgress(true);
        var index = 0;

        foreach (var session in sessions)
        {
            // Checked once per session as well as per message inside the callback, so cancellation
            // is also honoured between sessions that have no messages.
            cancellationToken.ThrowIfCancellationRequested();

            index++;
            // The name combines the 1-based running index formatted with
            // UiStrings.PageIndexFormat(), a separator, the sanitized display name and the page
            // extension.
            var pageName = $"{index.ToString(UiStrings.PageIndexFormat())}{UiStrings.PageNameSeparator()}{SanitizeFileName(session.DisplayName)}{UiStrings.PageExtension()}";
            var pagePath = Path.Combine(pagesDirectory, pageName);
            // OrderBy is stable, so messages with equal CreateTime keep their original relative
            // order. This sorted copy also supplies the count and the first and last times
            // recorded below.
            var sortedMessages = session.Messages.OrderBy(static message => message.CreateTime).ToList();
            var html = BuildSessionHtml(
                session,
                sortedMessages,
                pagesDirectory,
                exportedMedia,
                message =>
                {
                    // Runs once per message before that message is rendered. It advances progress
                    // and throws on cancellation, which aborts BuildSessionHtml before this
                    // session's page is written.
                    completedUnits++;
                    ReportHtmlProgress();
                    cancellationToken.ThrowIfCancellationRequested();
                });
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(pagePath, html, new UTF8Encoding(false));

            // The record keeps both the absolute page path and a URL-escaped path relative to the
            // index file's folder; BuildIndexHtml uses the relative path as the link target. The
            // first and last times stay null for a session with no messages.
            result.Sessions.Add(new HtmlExportedSession
            {
                DisplayName = session.DisplayName,
                Username = session.Username,
                MessageCount = sortedMessages.Count,
                PagePath = pagePath,
                RelativePagePath = ToRelativePath(Path.GetDirectoryName(indexFilePath)!, pagePath),
                FirstMessageTime = sortedMessages.Count > 0 ? sortedMessages[0].CreateDateTime : null,
                LastMessageTime = sortedMessages.Count > 0 ? sortedMessages[^1].CreateDateTime : null
            });
        }

        var indexHtml = BuildIndexHtml(result, accountLabel);
        File.WriteAllText(indexFilePath, indexHtml, new UTF8Encoding(false));
        // The final forced report lets listeners get the finished state even when its percent
        // equals the one already sent.
        ReportHtmlProgress(true);

        return result;
    }

    // ------------------------------------------------------------------
    //  会话页面
    // ------------------------------------------------------------------

    private static string BuildSessionHtml(
        MediaExportSession session,
        List<MessageInfo> messages,
        string htmlDirectory,
        IReadOnlyDictionary<MessageInfo, string>? exportedMedia,
        Action<MessageInfo> messageExported)
    {
        // A group chat is detected from the username suffix, compared case-insensitively. Only in
        // group chats are sender names shown above other people's bubbles.
        var isGroup = session.Username.EndsWith(UiStrings.ChatroomSuffix(), StringComparison.OrdinalIgnoreCase);
        // The initial capacity is a guess of 160 characters per message plus 4096 for the head and
        // stylesheet; the builder still grows if that is exceeded.
        var builder = new StringBuilder(messages.Count * 160 + 4096);

        // The display name and username are HTML-encoded, so characters such as < or & in them
        // cannot break the title or header markup.
        builder.Append(UiStrings.DocType())
               .Append(UiStrings.HtmlTag())
               .Append(UiStrings.HeadTag())
               .Append(UiStrings.TitleOpen())
               .Append(HtmlEncode(session.DisplayName))
               .Append(UiStrings.TitleClose())
               .Append(UiStrings.MetaViewportDevice())
               .Append(UiStrings.StyleOpen())
               .Append(SessionCss)
               .Append(UiStrings.StyleClose())
               .Append(UiStrings.ChatRootOpen())
               .Append(HtmlEncode(session.DisplayName))
               .Append(UiStrings.HeadingCloseMetaOpen())
               .Append(HtmlEncode(session.Username))
               .Append(UiStrings.MetaSeparator())
               .Append(messages.Count.ToString(UiStrings.CountFormat()))
               .Append(UiStrings.MessageCountHeaderClose());

        DateTime? lastMessageTime = null;
        string? lastSenderName = null;

        foreach (var message in messages)
        {
            // The callback runs first, so progress counting and the cancellation check also happen
            // for messages that render as system rows.
            messageExported(message);

            var createTime = message.CreateDateTime;
            // The gap is measured from the previous message, not from the last separator. Messages
            // at 10:00, 10:04 and 10:08 get only one separator, because each gap is 4 minutes.
            // Messages at 10:00 and 10:05 get two, because the check uses >=. The first message
            // always gets a separator.
            var needTimeSeparator = !lastMessageTime.HasValue || createTime - lastMessageTime.Value >= TimeSeparatorInterval;
            if (needTimeSeparator)
            {
                builder.Append(UiStrings.TimeRowOpen())
                       .Append(FormatChatTime(createTime))
                       .Append(UiStrings.SpanDivClose());
            }

            // Type 10000 is rendered as a centred system row with no bubble and no sender name.
            if (message.MessageType == 10000)
            {
                AppendSystemRow(builder, message);
            }
            else
            {
                var isSender = message.IsSender;
                // The name is shown only in group chats and never for the user's own messages. It
                // also needs a separator just inserted, or a SenderName that differs from the
                // previous message's. The comparison uses SenderName, while the text shown is
                // SenderDisplayName.
                var showSenderName = isGroup && !isSender && (needTimeSeparator || !string.Equals(message.SenderName, lastSenderName, StringComparison.Ordinal));
                builder.Append(UiStrings.MsgRowOpen())
                       .Append(isSender ? UiStrings.MsgMeClass() : UiStrings.MsgOtherClass())
                       .Append(UiStrings.MsgWrapOpen());

                if (showSenderName)
                {
                    builder.Append(UiStrings.SenderNameOpen())
                           .Append(HtmlEncode(message.SenderDisplayName))
                           .Append(UiStrings.SenderNameClose());
                }

                // The type-dependent class attribute is written before the opening tag is closed.
                // The inner HTML from GetMessageBubbleHtml follows, and the row close ends the
                // bubble, wrapper and row.
                builder.Append(UiStrings.BubbleOpen())
                       .Append(GetMessageBubbleClassAttribute(message))
                       .Append(UiStrings.BubbleOpenEnd())
                       .Append(GetMessageBubbleHtml(message, exportedMedia, htmlDirectory))
                       .Append(UiStrings.MsgRowClose());
            }

            // Both trackers are updated after system rows too, so a system message resets the gap
            // timer and the previous-sender comparison.
            lastMessageTime = createTime;
            lastSenderName = message.SenderName;
        }

        builder.Append(UiStrings.ChatRootClose());

        return builder.ToString();
    }

    /// <summary>
    /// Writes the formatted system text as one row. A second, recalled-style row follows only when
    /// the recovered recalled text is non-blank. Both texts are HTML-encoded.
    /// </summary>
    private static void AppendSystemRow(StringBuilder builder, MessageInfo message)
    {
        var systemText = MessageDisplayFormatter.GetSystemText(message);
        builder.Append(UiStrings.SystemRowOpen())
               .Append(HtmlEncode(systemText))
               .Append(UiStrings.SpanDivClose());

        if (!string.IsNullOrWhiteSpace(message.RecoveredRecalledText))
        {
            builder.Append(UiStrings.RecalledRowOpen())
                   .Append(HtmlEncode(message.RecoveredRecalledText))
                   .Append(UiStrings.SpanDivClose());
        }
    }

    /// <summary>
    /// Types 3, 43 and 47 get the media bubble class, which SessionCss gives smaller padding. Every
    /// other type, including 49, gets an empty attribute string.
    /// </summary>
    private static string GetMessageBubbleClassAttribute(MessageInfo message)
    {
        return message.MessageType switch
        {
            3 or 43 or 47 => UiStrings.BubbleMediaClass(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Type 1 content is encoded first and only then has its newlines replaced by the line-break
    /// tag, so the inserted tag is not escaped. Types without a case fall back to the encoded title
    /// from MessageDisplayFormatter.
    /// </summary>
    private static string GetMessageBubbleHtml(MessageInfo message, IReadOnlyDictionary<MessageInfo, string>? exportedMedia, string htmlDirectory)
    {
        return message.MessageType switch
        {
            1 => HtmlEncode(message.Content).Replace(UiStrings.Newline(), UiStrings.LineBreakTag()),
            3 => BuildImageMarkup(message, exportedMedia, htmlDirectory),
            43 => BuildVideoMarkup(message, exportedMedia, htmlDirectory),
            47 => BuildEmoticonMarkup(message),
            49 => BuildFileMarkup(message, exportedMedia, htmlDirectory),
            _ => HtmlEncode(MessageDisplayFormatter.GetTitle(message))
        };
    }

    // ------------------------------------------------------------------
    //  图片（优先链接已导出文件，否则内联 data URI）
    // ------------------------------------------------------------------

    private static string BuildImageMarkup(MessageInfo message, IReadOnlyDictionary<MessageInfo, string>? exportedMedia, string htmlDirectory)
    {
        // Fallback order: a mapped file that still exists is linked, with the same path used as
        // both href and img src. Otherwise the source image is inlined if it is 8MB or smaller.
        // Otherwise a placeholder is shown. The path needs no HTML encoding because ToRelativePath
        // percent-escapes every segment.
        var imageFile = ResolveExportedFile(message, exportedMedia, htmlDirectory);
        if (imageFile is not null)
        {
            return UiStrings.AnchorHrefOpen() + imageFile + UiStrings.ImageLinkImgSrc() + imageFile + UiStrings.ImageLinkClose();
        }

        var target = MessageDisplayFormatter.GetImagePath(message);
        var inlined = TryBuildFileDataUri(target, ImageInlineLimit);
        if (inlined is not null)
        {
            return UiStrings.InlineImageOpen() + inlined + UiStrings.InlineImageClose();
        }

        return UiStrings.ImagePlaceholder();
    }

    // ------------------------------------------------------------------
    //  视频（内联封面，点击打开视频文件）
    // ------------------------------------------------------------------

    private static string BuildVideoMarkup(MessageInfo message, IReadOnlyDictionary<MessageInfo, string>? exportedMedia, string htmlDirectory)
    {
        // The export map decides whether the icon and title become links. The thumbnail is looked
        // up separately, inlined up to 2MB, and replaced by a placeholder fragment when it is
        // missing or too large.
        var exported = ResolveExportedFile(message, exportedMedia, htmlDirectory);
        var thumb = TryBuildFileDataUri(MessageDisplayFormatter.GetVideoThumbnailPath(message), VideoThumbInlineLimit);
        var thumbHtml = thumb is not null ? UiStrings.VideoThumbOpen() + thumb + UiStrings.VideoThumbClose() : UiStrings.VideoThumbPlaceholder();
        var title = HtmlEncode(MessageDisplayFormatter.GetTitle(message));
        var detail = MessageDisplayFormatter.GetMediaDetailText(message);

        var builder = new StringBuilder(512);
        builder.Append(UiStrings.VideoCardOpen());
        if (exported is not null)
        {
            builder.Append(UiStrings.MediaIconLinkOpen()).Append(exported).Append(UiStrings.LinkAttributesEnd())
                   .Append(thumbHtml)
                   .Append(UiStrings.LinkClose()).Append(UiStrings.MediaTitleLinkOpen()).Append(exported).Append(UiStrings.LinkAttributesEnd()).Append(title).Append(UiStrings.MediaTitleLinkClose());
        }
        else
        {
            builder.Append(UiStrings.MediaIconOpen())
                   .Append(thumbHtml)
                   .Append(UiStrings.ElementClose()).Append(UiStrings.MediaTitleOpen()).Append(title).Append(UiStrings.DivClose());
        }

        // The meta line holds the detail text, if any, followed by a space. The not-exported note
        // is added only when no mapped file was found, so an exported video with no detail gets an
        // empty meta element.
        builder.Append(UiStrings.MediaMetaOpen());
        if (detail is not null)
        {
            builder.Append(HtmlEncode(detail)).Append(' ');
        }

        if (exported is null)
        {
            builder.Append(UiStrings.VideoNotExportedNote());
        }

        builder.Append(UiStrings.MediaCardClose());

        return builder.ToString();
    }

    // ------------------------------------------------------------------
    //  表情包（内联图片）
    // ------------------------------------------------------------------

    private static string BuildEmoticonMarkup(MessageInfo message)
    {
        // Emoticons never consult the export map: they are inlined from the image path when the
        // file is 1MB or smaller.
        var target = MessageDisplayFormatter.GetImagePath(message);
        var inlined = TryBuildFileDataUri(target, EmoticonInlineLimit);
        if (inlined is not null)
        {
            return UiStrings.EmojiImageOpen() + inlined + UiStrings.EmojiImageClose();
        }

        // 无图片时退化为文字提示
        var caption = message.EmoticonStatusNote;
        // The placeholder includes the separator and the encoded status note only when the note is
        // non-blank; otherwise the element is left empty.
        return UiStrings.EmojiPlaceholderOpen() + (string.IsNullOrWhiteSpace(caption) ? string.Empty : UiStrings.NoteSeparator() + HtmlEncode(caption)) + UiStrings.ElementClose();
    }

    // ------------------------------------------------------------------
    //  文件 / 应用消息
    // ------------------------------------------------------------------

    private static string BuildFileMarkup(MessageInfo message, IReadOnlyDictionary<MessageInfo, string>? exportedMedia, string htmlDirectory)
    {
        // A null attachment is treated as an app message and rendered as the encoded title plus an
        // optional subtitle block. Otherwise a file card is built below.
        var info = MessageDisplayFormatter.GetFileAttachment(message);
        if (info is null)
        {
            // 应用消息（链接/公众号）——简单文字呈现
            var builder = new StringBuilder(256);
            builder.Append(HtmlEncode(MessageDisplayFormatter.GetTitle(message)));
            var subtitle = MessageDisplayFormatter.GetSubtitle(message);
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                builder.Append(UiStrings.AppSubtitleOpen()).Append(HtmlEncode(subtitle)).Append(UiStrings.DivClose());
            }
            return builder.ToString();
        }

        // A blank attachment title falls back to UiStrings.FileFallbackName(), and the title is
        // HTML-encoded wherever it is written.
        var title = string.IsNullOrWhiteSpace(info.Title) ? UiStrings.FileFallbackName() : info.Title;
        var exported = ResolveExportedFile(message, exportedMedia, htmlDirectory);
        var detail = MessageDisplayFormatter.GetMediaDetailText(message);

        var builderMedia = new StringBuilder(512);
        builderMedia.Append(UiStrings.FileCardOpen()).Append(UiStrings.MediaTitleOpen());
        if (exported is not null)
        {
            builderMedia.Append(UiStrings.AnchorHrefOpen()).Append(exported).Append(UiStrings.LinkAttributesEnd()).Append(HtmlEncode(title)).Append(UiStrings.LinkClose());
        }
        else
        {
            builderMedia.Append(HtmlEncode(title));
        }

        // This meta line follows the same rule as the video card: the detail plus a space, then
        // the not-exported note only when no mapped file exists.
        builderMedia.Append(UiStrings.FileTitleCloseMetaOpen());
        if (detail is not null)
        {
            builderMedia.Append(HtmlEncode(detail)).Append(' ');
        }

        if (exported is null)
        {
            builderMedia.Append(UiStrings.FileNotExportedNote());
        }

        builderMedia.Append(UiStrings.MediaCardClose());

        return builderMedia.ToString();
    }

    // ------------------------------------------------------------------
    //  总索引页
    // ------------------------------------------------------------------

    private static string BuildIndexHtml(HtmlExportResult result, string? accountLabel)
    {
        // The capacity is a guess of 256 characters per session row plus 4096 for the head and
        // header.
        var builder = new StringBuilder(result.Sessions.Count * 256 + 4096);

        builder.Append(UiStrings.DocType())
               .Append(UiStrings.HtmlTag())
               .Append(UiStrings.HeadTag())
               .Append(UiStrings.IndexTitle())
               .Append(UiStrings.MetaViewportDevice())
               .Append(UiStrings.StyleOpen())
               .Append(UiStrings.IndexStyle())
               .Append(UiStrings.StyleClose())
               .Append(UiStrings.IndexRootOpen());

        if (!string.IsNullOrWhiteSpace(accountLabel))
        {
            builder.Append(UiStrings.AccountMetaOpen())
                   .Append(HtmlEncode(accountLabel))
                   .Append(UiStrings.AccountMetaClose());
        }

        // The export time is the local clock at the moment the index is built, after all pages
        // have been written. The message total is summed as long, like the progress total.
        builder.Append(UiStrings.ExportTimeLabel())
               .Append(DateTime.Now.ToString(UiStrings.DateTimeFormat()))
               .Append(UiStrings.MetaSeparator())
               .Append(result.Sessions.Count.ToString(UiStrings.CountFormat()))
               .Append(UiStrings.SessionCountSuffix())
               .Append(result.Sessions.Sum(static session => (long)session.MessageCount).ToString(UiStrings.CountFormat()))
               .Append(UiStrings.MessageCountSuffix())
               .Append(UiStrings.SessionTableOpen())
               .Append(UiStrings.SessionTableHeader());

        // Rows follow result.Sessions, which is the input session order. RelativePagePath is
        // inserted without HTML encoding because ToRelativePath has already percent-escaped each
        // segment.
        foreach (var session in result.Sessions)
        {
            builder.Append(UiStrings.SessionRowOpen())
                   .Append(HtmlEncode(session.DisplayName))
                   .Append(UiStrings.TableCellBreak())
                   .Append(HtmlEncode(session.Username))
                   .Append(UiStrings.NumberCellOpen())
                   .Append(session.MessageCount.ToString(UiStrings.CountFormat()))
                   .Append(UiStrings.TableCellBreak())
                   .Append(FormatTimeRange(session.FirstMessageTime, session.LastMessageTime))
                   .Append(UiStrings.OpenLinkCellOpen())
                   .Append(session.RelativePagePath)
                   .Append(UiStrings.SessionRowClose());
        }

        builder.Append(UiStrings.IndexDocumentEnd());

        return builder.ToString();
    }

    // ------------------------------------------------------------------
    //  共享工具
    // ------------------------------------------------------------------

    /// <summary>查导出映射：原始消息 → 已导出的本地文件，返回相对于页面目录的链接路径</summary>
    private static string? ResolveExportedFile(MessageInfo message, IReadOnlyDictionary<MessageInfo, string>? exportedMedia, string htmlDirectory)
    {
        // Returns null when no map is supplied, when the message is absent from the map, or when
        // the mapped file no longer exists. The map is keyed by the MessageInfo object, so the
        // lookup uses MessageInfo's equality, which is reference equality unless the type
        // overrides it.
        if (exportedMedia is null || !exportedMedia.TryGetValue(message, out var path) || !File.Exists(path))
        {
            return null;
        }

        return ToRelativePath(htmlDirectory, path);
    }

    /// <summary>
    /// Turns a file path into a URL-style link. From "out\x\pages" to "out\x\media\a b.jpg",
    /// GetRelativePath gives "..\media\a b.jpg". That splits into "..", "media" and "a b.jpg",
    /// which escape to "..", "media" and "a%20b.jpg" and are joined with UiStrings.UrlSeparator().
    /// Splitting on both separator characters handles mixed slashes.
    /// </summary>
    private static string ToRelativePath(string fromDirectory, string toFilePath)
    {
        var relative = Path.GetRelativePath(fromDirectory, toFilePath);
        return string.Join(UiStrings.UrlSeparator(), relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Returns null, which makes the caller use its placeholder, in three cases: the checker
    /// rejects the path, the file is over the cap, or any step throws. Exceptions are swallowed.
    /// Base64 grows the data by about a third, so an 8MB image adds roughly 10.7MB to the page.
    /// </summary>
    private static string? TryBuildFileDataUri(string? filePath, long maxSizeBytes)
    {
        if (!global::ComInterop.FileTypeChecker.IsExistingSupportedFile(filePath))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(filePath!);
            // The size is checked before reading, so an oversized file is never loaded into
            // memory. A file of exactly the limit is still inlined.
            if (info.Length > maxSizeBytes)
            {
                return null;
            }

            var bytes = File.ReadAllBytes(filePath!);
            return UiStrings.DataUriPrefix() + GetMimeType(filePath!) + UiStrings.Base64Marker() + Convert.ToBase64String(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The extension is lowercased and compared against the UiStrings extension constants in order,
    /// and the first match wins. Any other extension, or none at all, yields
    /// UiStrings.MimeOctetStream().
    /// </summary>
    private static string GetMimeType(string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == UiStrings.ExtJpg() || extension == UiStrings.ExtJpeg())
        {
            return UiStrings.MimeJpeg();
        }

        if (extension == UiStrings.ExtPng())
        {
            return UiStrings.MimePng();
        }

        if (extension == UiStrings.ExtGif())
        {
            return UiStrings.MimeGif();
        }

        if (extension == UiStrings.ExtBmp())
        {
            return UiStrings.MimeBmp();
        }

        if (extension == UiStrings.ExtWebp())
        {
            return UiStrings.MimeWebp();
        }

        if (extension == UiStrings.ExtTif() || extension == UiStrings.ExtTiff())
        {
            return UiStrings.MimeTiff();
        }

        return UiStrings.MimeOctetStream();
    }

    /// <summary>
    /// Returns the trimmed output of the shared sanitizer. When that output is empty or whitespace,
    /// UiStrings.FileNameFallback() is used, so the page name always has a name part.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        var sanitized = global::Records.FileNameSanitizer.SanitizeFileName(name).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? UiStrings.FileNameFallback() : sanitized;
    }

    /// <summary>
    /// A message from a year other than the current local year gets the full format, and any other
    /// message gets the short one. The choice therefore depends on the clock at export time.
    /// </summary>
    private static string FormatChatTime(DateTime time)
    {
        if (time.Year != DateTime.Now.Year)
        {
            return time.ToString(UiStrings.FullChatTimeFormat());
        }

        return time.ToString(UiStrings.ShortChatTimeFormat());
    }

    /// <summary>
    /// Returns an empty string when either end is missing; in ExportHtml that happens only for
    /// sessions with no messages. Otherwise both dates use the same format, joined by the range
    /// separator.
    /// </summary>
    private static string FormatTimeRange(DateTime? first, DateTime? last)
    {
        if (!first.HasValue || !last.HasValue)
        {
            return string.Empty;
        }

        return first.Value.ToString(UiStrings.DateFormat())
               + UiStrings.TimeRangeSeparator()
               + last.Value.ToString(UiStrings.DateFormat());
    }

    /// <summary>
    /// Null becomes an empty string, so optional fields can be passed directly.
    /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt;, &amp; and quotes.
    /// </summary>
    private static string HtmlEncode(string? value)
    {
        return WebUtility.HtmlEncode(value ?? string.Empty);
    }
}

/// <summary>HTML 导出后的单个会话页面记录</summary>
public sealed class HtmlExportedSession
{
    /// <summary>
    /// Copied from the source session; the index shows both DisplayName and Username HTML-encoded.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Number of messages written to this session's page, taken from the sorted list.
    /// </summary>
    public int MessageCount { get; set; }
    /// <summary>
    /// Absolute path of the written page inside the pages subfolder.
    /// </summary>
    public string PagePath { get; set; } = string.Empty;

    /// <summary>页面相对于 index.html 父目录的相对路径（跳转用）</summary>
    public string RelativePagePath { get; set; } = string.Empty;
    /// <summary>
    /// Times of the earliest and latest messages after sorting. They are both set or both null, and
    /// they are null only for a session with no messages.
    /// </summary>
    public DateTime? FirstMessageTime { get; set; }
    public DateTime? LastMessageTime { get; set; }
}

/// <summary>HTML 导出结果</summary>
public sealed class HtmlExportResult
{
    /// <summary>总索引页路径</summary>
    public string IndexPath { get; set; } = string.Empty;

    /// <summary>资源目录</summary>
    public string FilesDirectory { get; set; } = string.Empty;
    /// <summary>
    /// ExportHtml fills this list in input session order. It has only a getter, so callers add to
    /// the existing list instead of replacing it.
    /// </summary>
    public List<HtmlExportedSession> Sessions { get; } = [];
}
