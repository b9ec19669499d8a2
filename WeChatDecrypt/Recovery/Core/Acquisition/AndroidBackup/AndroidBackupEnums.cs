/*
 * The closed vocabularies of Android backup extraction: the stage a failure or diagnostic belongs
 * to, the diagnostic codes, result and cleanup states, the container kind and the integrity level
 * an extracted artifact reached.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public enum AndroidBackupStage
{
    Preflight,
    Locator,
    MiuiEnvelope,
    AndroidHeader,
    Kdf,
    KeyEnvelope,
    Ciphertext,
    Zlib,
    Tar,
    Pax,
    Path,
    Manifest,
    AcquireOrValidateEnvelope,
    Lease,
    Materialization,
    TargetVerification,
    Commit,
    PostCommit,
}

public enum AndroidBackupDiagnosticCode
{
    Version1Low8FallbackUsed,
    WindowsNameEscaped,
    UnknownTargetDomain,
    MiuiPackageHintMismatch,
    CancellationObservedAfterCommit,
}

public enum AndroidBackupExtractStatus
{
    Pending,
    Success,
    Succeeded = Success,
    NotFound,
    Rejected,
}

public enum AndroidBackupCleanupStatus
{
    NotStarted,
    Pending,
}

public enum AndroidBackupOperationFailureKind
{
    RootChanged,
}

public enum AndroidBackupContainerKind
{
    AndroidBackup,
    XiaomiAllBackup,
}

public enum AndroidBackupIntegrityLevel
{
    Structural,
    LegacyKeyChecksumAndStructural,
}

public enum XiaomiBackupCandidateKind
{
    AndroidBackup,
    XiaomiAllBackup,
    MainWechat,
    DoubleOpenWechat0,
    XiaomiSegmentedBackupPending,
    XiaomiCloudOrMigrationPending,
}

public enum XiaomiBackupLocateStatus
{
    Success,
    NotFound,
    Pending,
    Rejected,
}

/// <summary>
/// The issue a host creates for a cleanup that is still owed: code CleanupPending at the
/// PostCommit stage, with no other detail.
/// </summary>
internal static class AndroidBackupIssueDefaults
{
    internal static AndroidBackupIssue CreateDefault()
        => new(AndroidBackupIssueCode.CleanupPending, AndroidBackupStage.PostCommit);

    internal static bool IsDefault(AndroidBackupIssue issue)
        => issue == CreateDefault();
}

/// <summary>Value copies of the immutable backup records, taken where a result keeps them.</summary>
internal static class AndroidBackupRecordCopies
{
    internal static AndroidBackupIssue Clone(this AndroidBackupIssue issue) => issue with { };

    internal static AndroidBackupDiagnostic Copy(this AndroidBackupDiagnostic diagnostic) => diagnostic with { };

    internal static AndroidBackupMetrics Copy(this AndroidBackupMetrics metrics) => metrics with { };

    internal static AndroidBackupBudget Clone(this AndroidBackupBudget budget) => budget with { };
}
