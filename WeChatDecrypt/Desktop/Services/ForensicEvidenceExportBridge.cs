/*
 * Turns loaded chat sessions and recovered evidence records into a forensic package request, then
 * hands that request to the package exporter on a background thread. BuildRequest flattens the
 * messages of every session into live records, filters recovered records by classification, and
 * copies the case metadata with empty-string and default-tool fallbacks. It also drops null
 * artifacts and blank notes. Callers build the request first and pass it to ExportAsync, which
 * only checks it for null before running the exporter; the private helpers are plain mappings with
 * no shared state.
 */
using System.Globalization;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Export;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 桥接媒体/会话对象与取证导出项目。
/// </summary>
public static class ForensicEvidenceExportBridge
{
    /// <summary>
    /// Fallback tool name and version that CloneCase uses when the caller leaves either value null,
    /// empty or whitespace.
    /// </summary>
    public const string DefaultToolName = "找回咩";
    public const string DefaultToolVersion = "2.5.3";

    /// <summary>
    /// 构建取证导出请求。
    /// </summary>
    /// <param name="metadata">案件与操作者元数据。</param>
    /// <param name="liveSessions">已加载的只读会话投影。</param>
    /// <param name="recoveredEvidence">当前恢复证据。</param>
    /// <param name="sourceArtifacts">输入文件来源清单。</param>
    /// <param name="integrityNotes">附加完整性说明。</param>
    /// <param name="includeRejectedEvidence">是否导出已拒绝证据。</param>
    public static ForensicEvidencePackageRequest BuildRequest(
        ForensicCaseMetadata metadata,
        IReadOnlyList<MediaExportSession> liveSessions,
        IReadOnlyList<RecoveredEvidenceRecord> recoveredEvidence,
        IReadOnlyList<ForensicSourceArtifact>? sourceArtifacts = null,
        IReadOnlyList<string>? integrityNotes = null,
        bool includeRejectedEvidence = false)
    {
        // Only the three required inputs throw; the optional lists are turned into empty arrays
        // below instead.
        if (metadata is null)
        {
            throw new ArgumentNullException(nameof(metadata));
        }

        if (liveSessions is null)
        {
            throw new ArgumentNullException(nameof(liveSessions));
        }

        if (recoveredEvidence is null)
        {
            throw new ArgumentNullException(nameof(recoveredEvidence));
        }

        // Null sessions, a null Messages list and null messages are skipped rather than failing
        // the export, so the live record count can be lower than the caller's total.
        var liveRecords = new List<ForensicLiveRecord>();
        foreach (var session in liveSessions)
        {
            if (session is null)
            {
                continue;
            }

            foreach (var message in session.Messages ?? Array.Empty<MessageInfo>())
            {
                if (message is null)
                {
                    continue;
                }

                liveRecords.Add(CreateLiveRecord(session, message));
            }
        }

        var recoveredRecords = new List<ForensicRecoveredEvidenceRecord>();
        foreach (var record in recoveredEvidence)
        {
            if (record is null)
            {
                continue;
            }

            // The comparison is ordinal and case sensitive, so a record classified "Rejected" or
            // "REJECTED" is still kept when includeRejectedEvidence is false.
            if (!includeRejectedEvidence &&
                string.Equals(record.Classification, "rejected", StringComparison.Ordinal))
            {
                continue;
            }

            recoveredRecords.Add(CreateRecoveredRecord(record));
        }

        // Metadata is a new object, and the artifact and note lists are copied with ToArray, so
        // later changes to those caller lists don't reach the request.
        return new ForensicEvidencePackageRequest
        {
            Metadata = CloneCase(metadata),
            SourceArtifacts = sourceArtifacts is null
                ? Array.Empty<ForensicSourceArtifact>()
                : sourceArtifacts.Where(static artifact => artifact is not null).ToArray(),
            LiveRecords = liveRecords,
            RecoveredEvidence = recoveredRecords,
            IntegrityNotes = integrityNotes is null
                ? Array.Empty<string>()
                : integrityNotes.Where(static note => !string.IsNullOrWhiteSpace(note)).ToArray()
        };
    }

    /// <summary>
    /// 在后台任务中生成取证导出包。
    /// </summary>
    /// <param name="request">导出请求。</param>
    /// <param name="outputDirectory">输出目录。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    public static Task<ForensicPackageExportResult> ExportAsync(
        ForensicEvidencePackageRequest request,
        string outputDirectory,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The token goes to Task.Run, which doesn't start the work if it is already cancelled, and
        // also to the exporter, which receives it for the export itself; outputDirectory is passed
        // through unchecked.
        return Task.Run(() => ForensicEvidencePackageExporter.Export(request, outputDirectory, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Every string field comes out non-null, and ExportedAtUtc is copied unchanged.
    /// </summary>
    private static ForensicCaseMetadata CloneCase(ForensicCaseMetadata metadata)
    {
        return new ForensicCaseMetadata
        {
            CaseId = metadata.CaseId ?? string.Empty,
            CaseTitle = metadata.CaseTitle ?? string.Empty,
            AccountLabel = metadata.AccountLabel ?? string.Empty,
            SourcePlatform = metadata.SourcePlatform ?? string.Empty,
            ToolName = string.IsNullOrWhiteSpace(metadata.ToolName) ? DefaultToolName : metadata.ToolName,
            ToolVersion = string.IsNullOrWhiteSpace(metadata.ToolVersion) ? DefaultToolVersion : metadata.ToolVersion,
            ExportedAtUtc = metadata.ExportedAtUtc,
            OperatorNote = metadata.OperatorNote ?? string.Empty
        };
    }

    private static ForensicLiveRecord CreateLiveRecord(MediaExportSession session, MessageInfo message)
    {
        // Sender prefers SenderName and uses SenderDisplayName only when SenderName is blank. The
        // attachment fields stay null for live records, and an unset CreateTime becomes
        // DateTime.MinValue through ConvertUnixSecondsToUtc.
        return new ForensicLiveRecord
        {
            SessionId = session.Username ?? string.Empty,
            SessionTitle = session.DisplayName ?? string.Empty,
            RecordId = BuildRecordId(message),
            TimestampUtc = ConvertUnixSecondsToUtc(message.CreateTime),
            Sender = string.IsNullOrWhiteSpace(message.SenderName)
                ? message.SenderDisplayName ?? string.Empty
                : message.SenderName,
            IsSelf = message.IsSender,
            MessageType = message.MessageType,
            Content = message.Content ?? string.Empty,
            SourceFileName = message.SourceDatabasePath ?? string.Empty,
            SourceTable = message.SourceTable ?? string.Empty,
            AttachmentRelativePath = null,
            AttachmentSha256 = null
        };
    }

    private static ForensicRecoveredEvidenceRecord CreateRecoveredRecord(RecoveredEvidenceRecord record)
    {
        // Unlike live records, a missing, zero, negative or out-of-range CreateTime gives a null
        // timestamp, and a blank sender becomes null rather than an empty string. The upper bound
        // check keeps FromUnixTimeSeconds from throwing.
        return new ForensicRecoveredEvidenceRecord
        {
            EvidenceKey = record.EvidenceKey ?? string.Empty,
            Classification = record.Classification ?? string.Empty,
            RecoveryMethod = record.RecoveryMethod ?? string.Empty,
            ConfidenceLevel = record.ConfidenceLevel ?? string.Empty,
            TimestampUtc = record.CreateTime is > 0 && record.CreateTime.Value <= DateTimeOffset.MaxValue.ToUnixTimeSeconds()
                ? DateTimeOffset.FromUnixTimeSeconds(record.CreateTime.Value).UtcDateTime
                : null,
            Sender = string.IsNullOrWhiteSpace(record.SenderName) ? null : record.SenderName,
            Content = record.Content ?? string.Empty,
            SourceFileName = record.SourceFile ?? string.Empty,
            SourceFileSha256 = record.SourceFileSha256 ?? string.Empty,
            WalSlotNumber = record.WalSlotNumber,
            PageNumber = record.PageNumber,
            OffsetInPage = record.OffsetInPage,
            FileByteOffset = record.FileByteOffset,
            DecodeStatus = record.DecodeStatus ?? string.Empty
        };
    }

    private static string BuildRecordId(MessageInfo message)
    {
        // For example, table "MSG0" with local id 42 gives "MSG0#42". A blank table or a local id
        // of 0 falls back to the message Id, such as "1057". The invariant culture keeps the
        // digits free of culture-specific formatting.
        if (!string.IsNullOrWhiteSpace(message.SourceTable) && message.SourceLocalId != 0)
        {
            return message.SourceTable + "#" + message.SourceLocalId.ToString(CultureInfo.InvariantCulture);
        }

        return message.Id.ToString(CultureInfo.InvariantCulture);
    }

    private static DateTime ConvertUnixSecondsToUtc(long unixSeconds)
    {
        // Zero or negative means the time is unset. Values too large for FromUnixTimeSeconds land
        // in the catch, so both cases give DateTime.MinValue instead of an exception.
        if (unixSeconds <= 0)
        {
            return DateTime.MinValue;
        }

        try
        {
            var offset = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            return offset.UtcDateTime;
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.MinValue;
        }
    }
}
