namespace WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

public enum NtfsMetadataIssueCode
{
    None,
    VcnDiscontinuity,
    RunlistMalformed,
    ArithmeticOverflow,
    RunOutsideVolume,
    ParseBudgetExceeded,
    MetadataExtensionPending,
    InvalidRecordLength,
    InvalidFileSignature,
    UsaCountMismatch,
    UsaArrayOutOfBounds,
    UsaMismatch,
    AttributeOutOfBounds,
    InvalidRecordFlags,
    RecordNumberMismatch,
    InvalidAttributeType,
    InvalidAttributeOrder,
    InvalidStreamMetadata,
    InvalidAttributeList,
    DuplicateDefaultData,
    MissingAttributeEnd,
}

public enum NtfsMetadataReadIssueCode
{
    None,
    MetadataExtensionPending,
    InvalidSystemMetadata,
    MftLocationMismatch,
    UnsupportedSystemMetadata,
    VolumeDirty,
    VolumeBitmapTooSmall,
    InvalidBadClusterMetadata,
    MftBitmapTooSmall,
    SystemRecordNotInUse,
    MetadataClusterNotAllocated,
    InvalidRequiredRecordFlags,
    InvalidMetadataRecord,
    RecordInUseDisagreement,
    MftRecordAllocationMismatch,
}

public enum NtfsClusterState
{
    OutOfVolume,
    Bad,
    Allocated,
    Free,
}

public enum NtfsRecordParseStatus
{
    Rejected,
    Success,
    Pending,
    Succeeded = Success,
    Ok = Success,
}

public enum NtfsMetadataReadStatus
{
    Success,
    Rejected,
    Pending,
    Complete = Success,
}

public enum NtfsMetadataRecordStatus
{
    Readable,
    Pending,
    Unreadable,
}

/// <summary>A run of free clusters in the volume bitmap.</summary>
public readonly record struct NtfsFreeExtent(long StartLcn, long ClusterCount);
