/*
 * Immutable records that carry the search limits into a backup locate and bring back its outcome,
 * with each found file described by path, kind, timestamp folder, size and write time.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

/// <summary>
/// Default caps are 4096 timestamp folders, 8192 candidate files and 4194304 bytes (4 MiB) per
/// descriptor.
/// </summary>
public sealed record XiaomiBackupLocateOptions(
    int MaximumTimestampDirectories = 4096,
    int MaximumCandidateFiles = 8192,
    int MaximumDescriptorBytes = 4194304);

public sealed record XiaomiWechatBackupCandidate(
    string AbsolutePath,
    XiaomiBackupCandidateKind Kind,
    string TimestampDirectoryName,
    long Length,
    DateTimeOffset LastWriteTimeUtc);

/// <summary>
/// Diagnostics and Candidates are exposed as read-only lists.
/// </summary>
public sealed record XiaomiBackupLocateResult(
    XiaomiBackupLocateStatus Status,
    AndroidBackupIssue Issue,
    IReadOnlyList<AndroidBackupDiagnostic> Diagnostics,
    IReadOnlyList<XiaomiWechatBackupCandidate> Candidates);
