/*
 * Declares the failure codes, the kinds of byte budget a failure can cite, and an immutable record
 * that pairs a code and stage with optional details; every detail defaults to null, so a failure
 * carries only what is known.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

/// <summary>
/// Closed failure vocabulary for Android `adb backup`.
/// </summary>
public enum AndroidBackupIssueCode
{
    InvalidContract,
    AmbiguousTarget,
    InvalidPassphrase,
    PackageGateFailed,
    AccessUnavailable,
    TransportFailed,
    TransportTimeout,
    ByteBudgetExceeded,
    MalformedStream,
    DecryptFailed,
    ChecksumMismatch,
    ArchivePolicyBlocked,
    ArchiveStructureInvalid,
    ArchiveBudgetExceeded,
    TotalByteBudgetExceeded,
    ArchiveIOFailed,
    ArchiveCleanupIncomplete,
    CleanupPending
}

public enum AndroidBackupBudgetDimension
{
    CompressedBytes,
    DecompressedBytes,
    PerFileBytes,
    TotalBytes,
    PathBytes
}

/// <summary>
/// Being a record, it compares by value, so two issues with the same code, stage and details are
/// equal.
/// </summary>
public sealed record AndroidBackupIssue(
    AndroidBackupIssueCode Code,
    AndroidBackupStage Stage,
    long? SourceOffset = null,
    long? EntryOrdinal = null,
    AndroidBackupBudgetDimension? BudgetDimension = null,
    long? Observed = null,
    long? Limit = null,
    string? ArchivePathSha256 = null);
