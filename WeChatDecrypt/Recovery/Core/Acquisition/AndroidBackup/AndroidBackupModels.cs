/*
 * Three immutable positional records with value equality; none checks its inputs, so negative or
 * inconsistent counts pass through unchanged.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed record AndroidBackupProgress(
    long SourceBytesRead,
    long DecodedArchiveBytes,
    int ArchiveEntries,
    int TargetFiles,
    long TargetBytesWritten);

public sealed record AndroidBackupMetrics(
    long SourceBytesRead,
    int HeaderBytes,
    long CiphertextBytes,
    long CompressedMemberBytes,
    long DecodedArchiveBytes,
    int ArchiveEntries,
    int TargetFiles,
    int TargetDirectories,
    long AggregatePathBytes,
    long TargetPayloadBytes,
    long ManifestJournalBytes,
    long ArtifactManifestBytes,
    long TotalWrittenBytes);

/// <summary>
/// EntryOrdinal and ArchivePathSha256 default to null, so a diagnostic can be created without
/// naming any archive entry.
/// </summary>
public sealed record AndroidBackupDiagnostic(
    AndroidBackupDiagnosticCode Code,
    AndroidBackupStage Stage,
    long? EntryOrdinal = null,
    string? ArchivePathSha256 = null);
