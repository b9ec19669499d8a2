/*
 * Exposes a success flag, a failure reason and figures read on each access from an internal
 * BackupSession and its media area, falling back to zero, false or null when either is absent; the
 * progress record carries a stage name with done and total byte counts.
 */
using System;
using AdbBackup;

namespace WeChatDecrypt.Desktop.Services;

public sealed record AndroidWechatBackupProgress(string Stage, long DoneBytes, long TotalBytes);

public sealed class AndroidWechatBackupPrepareResult
{
    private readonly BackupSession? _session;

    internal AndroidWechatBackupPrepareResult(bool success, string? failureReason, BackupSession? session)
    {
        Success = success;
        FailureReason = failureReason;
        _session = session;
    }

    public bool Success { get; }
    public string? FailureReason { get; }
    internal BackupSession? Session => _session;
    public int MessageCount => Session?.MessageCount ?? 0;
    public int AddedMessageCount => Session?.AddedMessageCount ?? 0;
    public bool FirstEvidence => Session?.FirstEvidence ?? false;
    public string? MatchedKeySource => Session?.MatchedKeySource;
    public string? AccountId => Session?.AccountId;
    public string? SourceId => Session?.SourceId;
    public bool ReusedExistingSnapshot => Session?.ReusedExistingSnapshot ?? false;
    public int CopiedMediaFiles => Session?.Media?.GetFileCount() ?? 0;
    public long CopiedMediaBytes => Session?.Media?.GetTotalBytes() ?? 0;
    public int LinkedMediaReferences => Session?.Media?.GetImportedCount() ?? 0;
    public int MissingMediaReferences => Session?.Media?.GetNotFoundCount() ?? 0;
    public int RejectedMediaReferences => Session?.Media?.GetInvalidCount() ?? 0;
    public int UnsupportedMediaReferences => Session?.Media?.GetErrorCount() ?? 0;
    public int DecodedImageFiles => Session?.Media?.GetEntryCount() ?? 0;

    /// <summary>
    /// Goes straight to CollectFailures, not DiscardSession, so a finished session does not make it
    /// throw; it returns null without a session or once the session is Connected or Faulted.
    /// </summary>
    public Exception? Discard() => Session?.CollectFailures();
}
