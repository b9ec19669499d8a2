/*
 * Maps one live archive row onto the same candidate shape used for carved message records. Its
 * provenance marks the candidate as a high-confidence, successfully decoded SQLite table read for
 * the given session.
 */
using WeChatDecrypt.Recovery.Core.Models;
using WeChatDecrypt.Recovery.Core.Recovery;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>独立方案 §4.2 · Z 库唯一候选结构适配器 (零业务判断)。</summary>
public static class LiveArchiveCandidateAdapter
{
    public static CarvedMessageCandidate ToCandidate(
        OfflineDataStore.LiveArchiveRow row,
        string sessionUsername)
    {
        // Empty content becomes null, so ContentText is null and no fingerprint is computed for
        // it.
        var content = string.IsNullOrEmpty(row.Content) ? null : row.Content;

        // Timestamp and CreateTime both come from the row's CreateTime; the source file name is
        // derived from the session username.
        return new CarvedMessageCandidate
        {
            Provenance = new RecoveredRecord
            {
                SourceFile = AntiRecallArchiveService.ArchiveSourceFile(sessionUsername),
                Method = RecoveryMethod.SqliteTable,
                SessionId = sessionUsername,
                SenderId = row.SenderName,
                Timestamp = row.CreateTime,
                Decode = DecodeStatus.Ok,
                Confidence = ConfidenceLevel.High,
            },
            Source = MessageCarveSource.LiveArchive,
            LocalId = row.LocalId,
            ServerId = row.ServerId,
            LocalTypeRaw = row.LocalType,
            CreateTime = row.CreateTime,
            IsSender = row.IsSender,
            ContentText = content,
            ContentSha256 = content is null ? null : MessageRecordCarver.ComputeContentFingerprint(content),
        };
    }
}
