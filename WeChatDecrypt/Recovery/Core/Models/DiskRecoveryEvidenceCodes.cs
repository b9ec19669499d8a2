namespace WeChatDecrypt.Recovery.Core.Models;

public enum DiskRecoveryMaterializationIssueCode
{
    OutputIo,
    ArtifactValidationFailed,
    HashMismatch,
    VerificationFailed,
    CandidateChanged,
    InvalidProvenance,
    InputSource,
    ReportIo,
}

public enum DiskRecoveryRejectionReason
{
    UnsupportedContent,
    ContainerLengthMismatch,
    LengthAnchorMissing,
    RecoveryInProgress,
    DataIntegrityUnverified,
    ClusterNotFree,
    CandidateByteBudgetExceeded,
    ContainerTruncated,
    ContainerValidationFailed,
    CandidateBudgetExceeded,
    InspectionAttemptBudgetExceeded,
    ByteBudgetExceeded,
    ReservedRecord,
    ExtensionRecord,
    MetadataUnavailable,
    DuplicateDefaultData,
    InvalidMetadata,
    InUseRecord,
    DirectoryRecord,
    UnsupportedRecordFlags,
    MetadataExtensionPending,
    NamedData,
    ResidentIndexedData,
    CompressedData,
    EncryptedData,
    SparseData,
    EmptyData,
    MultipleDataRuns,
    ValidDataLengthUnsupported,
    RunOutOfBounds,
}

public enum DiskImageRecoveryIssueCode
{
    None,
    CandidateBudgetExceeded,
    InspectionAttemptBudgetExceeded,
    ByteBudgetExceeded,
    LayoutNotFound,
    LayoutPending,
    LayoutAmbiguous,
    LayoutRejected,
    NtfsMetadataPending,
    NtfsMetadataRejected,
}

public enum DiskImageRecoveryStatus
{
    Completed,
    PartialLimitReached,
    Unavailable,
    Incomplete,
}

public enum DiskContainerIntegrity
{
    LengthAnchoredRaw,
    Complete,
}

public enum DiskRecoverySourceTransform
{
    None,
    NtfsUsaRepair,
}

public enum DiskRecoveryMethod
{
    NtfsFreeClusterCarve,
    NtfsDeletedFile,
}

public enum DiskOwnershipConfidence
{
    Unlinked,
}

public enum DiskAllocationEvidence
{
    None,
    SingleFreeExtent,
    ResidentInDeletedMftRecord,
    DeletedRunAllClustersFree,
}

public enum DecodeStatus
{
    Unknown,
    NotApplicable,
    Ok,
}

public enum ConfidenceLevel
{
    Unknown,
    High,
    Confirmed,
    DeterministicParse,
    LooseValidation,
    Low,
}

public enum RecoveryMethod
{
    SqliteTable,
}

/// <summary>Where a recovered record came from and how far its decoding can be trusted.</summary>
public sealed record RecoveredRecord
{
    public required string SourceFile { get; init; }

    public RecoveryMethod Method { get; init; }

    public string? SessionId { get; init; }

    public string? SenderId { get; init; }

    public long? Timestamp { get; init; }

    public DecodeStatus Decode { get; init; }

    public ConfidenceLevel Confidence { get; init; }

    public bool IsDuplicateOfNormal { get; init; }
}

/// <summary>
/// Whether a recovered byte range verified as the media it claims to be: the format it checked as,
/// how completely its container was proven, the confidence given and, when refused, the reason.
/// </summary>
public sealed record DiskRecoveryResult(
    bool IsAccepted,
    string ContainerPath,
    DiskContainerIntegrity Integrity,
    ConfidenceLevel Confidence,
    DiskRecoveryRejectionReason RejectionReason);
