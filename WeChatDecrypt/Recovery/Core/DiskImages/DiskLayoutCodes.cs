namespace WeChatDecrypt.Recovery.Core.DiskImages;

public enum DiskLayoutIssueCode
{
    None,
    TruncatedImage,
    HybridMbrUnsupported,
    UnsupportedSectorSize,
    InvalidMbrSignature,
    InvalidMbrEntry,
    PartitionOverlap,
    InvalidGptLbaRange,
    RangeOutsideImage,
    InvalidGptSignature,
    UnsupportedGptRevision,
    InvalidGptHeaderSize,
    InvalidGptReservedField,
    GptHeaderCrcMismatch,
    InvalidGptIdentifier,
    GptEntryLimitExceeded,
    ArithmeticOverflow,
    GptEntryArrayCrcMismatch,
    GptBackupUnchecked,
    ExtendedPartitionPending,
    AmbiguousLogicalSectorSize,
    NoNtfsVolume,
    InvalidBootSignature,
    InvalidNtfsOemId,
    InvalidClusterGeometry,
    VolumeExceedsPartition,
    InvalidRecordSizeEncoding,
}

public enum DetectedFileSystem
{
    Unknown,
    Ntfs,
    ExFat,
    Fat,
    Ext4,
    Fat32,
}

public enum DiskLayoutProbeStatus
{
    Ambiguous,
    Success,
    Rejected,
    Pending,
    NotFound,
}

public enum DiskLayoutKind
{
    RawNtfs,
    ExplicitOffset,
    GptPartition,
    MbrPrimary,
}
