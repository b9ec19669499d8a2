using System.Globalization;
using System.IO;
using System.Text;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Export;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Writes the chosen chats of one account store as a forensic evidence package, offline HTML
/// pages or one CSV file, and returns the path written.
/// </summary>
public static class ExportGenerator
{
    public const string StageLoadMessages = "读取消息";
    public const string StageWriteCsv = "写入表格";
    public const string StageCopyMedia = "复制媒体";

    private const int PageSize = 1000;

    public static string ExportSelectedSessions(
        IReadOnlyList<SessionInfo> sessions,
        WeChatAccountInfo account,
        IOfflineDataStore? store,
        int generation,
        ExportChatFormat format,
        string outputPath,
        MediaExportSession? mediaSession,
        IReadOnlyList<RecoveredEvidenceRecord> recoveredEvidence,
        Func<MediaExportResult, MediaExportSession, CancellationToken, Task<Dictionary<MessageInfo, string>>> exportVoice,
        IProgress<ExportProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var exportSessions = LoadSessions(sessions, store, progress, cancellationToken);
        switch (format)
        {
            case ExportChatFormat.Csv:
                WriteCsv(exportSessions, outputPath, progress, cancellationToken);
                return outputPath;
            case ExportChatFormat.Html:
                // Media goes along only when the dialog asked for it (a media session is handed in);
                // voice messages are made playable by the view model's voice export.
                var mediaRoot = ChatHtmlExportService.BuildMediaRootDirectory(outputPath);
                var exportedMedia = mediaSession is null
                    ? null
                    : CopyMedia(exportSessions, mediaRoot, progress, cancellationToken);
                if (exportedMedia is not null)
                {
                    var voiceResult = new MediaExportResult { MediaRootDirectory = mediaRoot };
                    foreach (var session in exportSessions)
                    {
                        foreach (var (message, playablePath) in exportVoice(voiceResult, session, cancellationToken).GetAwaiter().GetResult())
                            exportedMedia[message] = playablePath;
                    }
                }
                var html = ChatHtmlExportService.ExportHtmlAsync(
                    exportSessions, outputPath, account.DisplayName, exportedMedia, progress, cancellationToken)
                    .GetAwaiter().GetResult();
                return html.IndexPath;
            case ExportChatFormat.EvidencePackage:
                var request = ForensicEvidenceExportBridge.BuildRequest(
                    new ForensicCaseMetadata
                    {
                        CaseTitle = account.DisplayName,
                        AccountLabel = account.DisplayName,
                        SourcePlatform = account.AccountSource,
                        ExportedAtUtc = DateTime.UtcNow
                    },
                    exportSessions,
                    recoveredEvidence ?? Array.Empty<RecoveredEvidenceRecord>());
                var package = ForensicEvidenceExportBridge.ExportAsync(request, outputPath, cancellationToken)
                    .GetAwaiter().GetResult();
                return package.OutputDirectory;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Reads every message of each session, oldest first, page by page back in time.
    /// </summary>
    private static List<MediaExportSession> LoadSessions(
        IReadOnlyList<SessionInfo> sessions,
        IOfflineDataStore store,
        IProgress<ExportProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var result = new List<MediaExportSession>(sessions.Count);
        for (int index = 0; index < sessions.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var session = sessions[index];
            var messages = new List<MessageInfo>();
            long before = 0;
            while (true)
            {
                var page = store.GetOfflineMessagesAsync(session.Username, PageSize, before, cancellationToken)
                    .GetAwaiter().GetResult();
                messages.AddRange(page);
                if (page.Count < PageSize)
                    break;
                before = page.Min(static message => message.CreateTime);
                if (before <= 0)
                    break;
            }

            result.Add(new MediaExportSession
            {
                Username = session.Username,
                DisplayName = string.IsNullOrWhiteSpace(session.DisplayName) ? session.Username : session.DisplayName,
                Messages = messages
                    .GroupBy(static message => (message.Id, message.CreateTime, message.SourceLocalId))
                    .Select(static group => group.First())
                    .OrderBy(static message => message.CreateTime)
                    .ThenBy(static message => message.Id)
                    .ToList()
            });
            progress?.Report(new ExportProgressInfo(StageLoadMessages, index + 1, sessions.Count));
        }

        return result;
    }

    private static void WriteCsv(
        IReadOnlyList<MediaExportSession> sessions,
        string outputPath,
        IProgress<ExportProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        string full = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Written to a temporary file beside the target first, so a cancelled export leaves no
        // half-written CSV under the chosen name.
        string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(true)))
            {
                writer.WriteLine("Session,SessionName,Time,Sender,IsSender,Type,Content,MediaPath");
                long total = sessions.Sum(static session => (long)session.Messages.Count);
                long done = 0;
                foreach (var session in sessions)
                {
                    foreach (var message in session.Messages)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        writer.WriteLine(string.Join(",",
                            Csv(session.Username),
                            Csv(session.DisplayName),
                            Csv(message.CreateTime > 0
                                ? message.CreateDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                : string.Empty),
                            Csv(message.IsSender ? string.Empty : message.SenderName),
                            message.IsSender ? "1" : "0",
                            message.MessageType.ToString(CultureInfo.InvariantCulture),
                            Csv(message.Content),
                            Csv(message.FilePath)));
                        done++;
                    }

                    progress?.Report(new ExportProgressInfo(StageWriteCsv, done, total));
                }
            }

            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Copies each message's local media file, voice aside, into the export's media folder and maps
    /// the message to the copy; the pages link to it by a relative path.
    /// </summary>
    private static Dictionary<MessageInfo, string> CopyMedia(
        IReadOnlyList<MediaExportSession> sessions,
        string mediaRoot,
        IProgress<ExportProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var exported = new Dictionary<MessageInfo, string>();
        var withMedia = sessions
            .SelectMany(static session => session.Messages)
            .Where(static message => message.Kind != MessageKind.Voice && !string.IsNullOrWhiteSpace(message.FilePath) && File.Exists(message.FilePath))
            .ToList();
        for (int index = 0; index < withMedia.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var message = withMedia[index];
            Directory.CreateDirectory(mediaRoot);
            string target = Path.Combine(mediaRoot, index.ToString(CultureInfo.InvariantCulture) + "_" + Path.GetFileName(message.FilePath!));
            File.Copy(message.FilePath!, target, overwrite: true);
            exported[message] = target;
            progress?.Report(new ExportProgressInfo(StageCopyMedia, index + 1, withMedia.Count));
        }

        return exported;
    }

    private static string Csv(string? value)
    {
        value ??= string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
